/*
 * Groups the Document, Cabinet, Dlp and User services behind one IApiClient instance. All four are
 * required at construction and stay fixed for the object's lifetime.
 */
using ZentaNor.MileVio.Contracts.Classes.Api;
using ZentaNor.MileVio.Contracts.Interfaces.Api;

namespace ZentaNor.MileVio.Rest;

public class ApiClient : IApiClient
{
    private readonly IDocument document;
    private readonly ICabinet cabinet;
    private readonly IDlp dlp;
    private readonly IUser user;

    public ApiClient(IDocument document, ICabinet cabinet, IDlp dlp, IUser user)
    {
        // Each null argument throws ArgumentNullException naming that parameter, so the getters
        // below never return null.
        this.document = document ?? throw new ArgumentNullException(nameof(document));
        this.cabinet = cabinet ?? throw new ArgumentNullException(nameof(cabinet));
        this.dlp = dlp ?? throw new ArgumentNullException(nameof(dlp));
        this.user = user ?? throw new ArgumentNullException(nameof(user));
    }

    public IDocument Document
    {
        get => document;
        // The setters exist but throw NotSupportedException, so assigning any of the four
        // properties fails at run time instead of replacing the service.
        set => throw new NotSupportedException();
    }

    public ICabinet Cabinet
    {
        get => cabinet;
        set => throw new NotSupportedException();
    }

    public IDlp Dlp
    {
        get => dlp;
        set => throw new NotSupportedException();
    }

    public IUser User
    {
        get => user;
        set => throw new NotSupportedException();
    }
}
