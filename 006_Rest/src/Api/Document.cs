/*
 * Wraps a REST document service. It downloads document versions and attachments to local files,
 * reads document and version info, uploads new or replacement content, updates creation and
 * modification info, and checks documents in and out. Each call gets a new client from GetClient
 * in the base class, then chains query arguments or a body onto the request. The two download
 * methods block until the request finishes, and both pass the response stream to SaveContentToFile
 * to write the file. Most routes turn '/' in identifiers into ':'.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Contracts.Interfaces.Api;
using ZentaNor.MileVio.Rest.Contracts;
using ZentaNor.MileVio.Rest.Extensions;
using ZentaNor.Rest.Contracts;
using ZentaNor.Rest.Contracts.Enums.V2;
using ZentaNor.Rest.Contracts.Models;
using ZentaNor.Rest.Contracts.Models.V1;
using ZentaNor.Rest.Contracts.Models.V2;
using ZentaNor.Rest.ContentServerHandler;
using Newtonsoft.Json;
using Pathoschild.Http.Client;

namespace ZentaNor.MileVio.Rest.Api;

public class Document : RestApiBase, IDocument
{
    private readonly ISettingsManager settingsManager;
    private readonly IFileSystemHelper fileSystemHelper;
    /// <summary>
    /// Used only by PutCreModInfo: null properties are left out of the JSON, and dates are written
    /// in the Microsoft "\/Date(...)\/" form.
    /// </summary>
    private readonly JsonSerializerSettings dataModelJsonSerializerSettings;

    public Document([NotNull] ISettingsManager settingsManager, [NotNull] IHostSettingsProvider hostSettingsProvider,
        [NotNull] IAuthorizedFluentClientFactory fluentClientFactory,
        [NotNull] IFileSystemHelper fileSystemHelper)
        : base(fluentClientFactory, hostSettingsProvider)
    {
        this.settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
        this.fileSystemHelper = fileSystemHelper ?? throw new ArgumentNullException(nameof(fileSystemHelper));
        this.dataModelJsonSerializerSettings = new() { NullValueHandling = NullValueHandling.Ignore, DateFormatHandling = DateFormatHandling.MicrosoftDateFormat };
    }

    public void Download(string file, string envId, int version, int? docNum = null, string attachmentId = null,
        bool? addToRecent = null, bool? chunkedTransfer = null, NameValueCollection additional = null)
    {
        // A local factory, so that the content-server attempt and its fallback each build a new
        // request with the same route and arguments.
        IRequest RequestFactory()
        {
            // With envId "abc" and docNum 3 this gives "abc|3"; with no docNum it is just "abc".
            string documentEnvId = !docNum.HasValue ? envId : $"{envId}|{docNum}";
            string requestString = $"/v1/Document/{documentEnvId}/{version}";
            IRequest request = GetClient().GetAsync(requestString)
                .WithArgumentIfNotNull("addtorecent", addToRecent)
                .WithArgumentsIfAny(additional);

            // Only an explicit true adds the chunked argument and transfer setting; false and null
            // send neither.
            if (chunkedTransfer == true)
            {
                request.WithArgumentIfNotNull("chunkedTransfer", chunkedTransfer)
                    .WithTransferEncodingChunkedParameter(true);
            }
            return request;
        }

        // Resets attributes such as read-only on an existing file so that the later write can open
        // it.
        if (fileSystemHelper.CheckFileExists(file))
        {
            fileSystemHelper.SetAttributes(file, FileAttributes.Normal);
        }

        Stream content;
        // With no attachment, the request first carries the content-server parameter; a
        // ContentServerRedirectException makes it retry without that parameter.
        if (string.IsNullOrWhiteSpace(attachmentId))
        {
            try
            {
                content = RequestFactory()
                    .WithContentServerParameter(settingsManager.GetContentServerSupported(),
                        string.IsNullOrWhiteSpace(attachmentId),
                        () => true, out _)
                    .AsStream()
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();
            }
            catch (ContentServerRedirectException)
            {
                // Fallback: the same request without the content-server parameter.
                content = RequestFactory()
                    .AsStream()
                    .GetAwaiter()
                    .GetResult();
            }
        }
        else
        {
            content = RequestFactory()
                .AsStream()
                .GetAwaiter()
                .GetResult();
        }
        // The finally block disposes the response stream even when writing the file throws.
        try
        {
            SaveContentToFile(content, file).ConfigureAwait(false).GetAwaiter().GetResult();
        }
        finally
        {
            content.Dispose();
        }
    }

    public void DownloadAttachment(string file, string envId, string attachmentId, int? docNum = null,
        int? version = null, bool? addToRecent = null, bool? chunkedTransfer = null, NameValueCollection additional = null)
    {
        // Throws when attachmentId is null, empty or whitespace.
        ArgumentException.ThrowIfNullOrWhiteSpace(attachmentId, nameof(attachmentId));

        // A null or 0 version leaves envId unchanged. Otherwise envId "abc", docNum 2 and version
        // 5 become "abc|2|5", and a null docNum gives "abc||5".
        if (version.GetValueOrDefault() != 0)
        {
            envId = $"{envId}|{docNum}|{version}";
        }

        IRequest request = GetClient()
            .GetAsync($"/v2/document/{envId.Replace('/', ':')}/attachment/{attachmentId.Replace('/', ':')}")
            .WithBoolArgument("addtorecent", addToRecent, true);

        // Unlike Download, an explicit false is also passed on here.
        if (chunkedTransfer.HasValue)
        {
            request
                .WithTransferEncodingChunkedParameter(chunkedTransfer.Value)
                .WithBoolArgument("chunkedTransfer", chunkedTransfer.Value, true);
        }
            
        using Stream content = request
            .WithArgumentsIfAny(additional)
            .AsStream()
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult();

        // The using declaration disposes the response stream when the method returns, after the
        // copy is done.
        SaveContentToFile(content, file).ConfigureAwait(false).GetAwaiter().GetResult();
    }

    public async Task<DocumentModel> GetDocumentInfo(string documentId,
        List<OptionalAttributes> requestedAttributes = null, NameValueCollection extraQueryArguments = null)
    {
        // The select argument is left out when AttributesToArgument returns null.
        return await GetClient().GetAsync($"/v2/document/{documentId.Replace('/', ':')}/info")
            .WithArgumentIfNotNull("select", AttributesToArgument(requestedAttributes))
            .WithArgumentsIfAny(extraQueryArguments)
            .As<DocumentModel>().ConfigureAwait(false);
    }

    public async Task<OperationResult<NdDocumentStat>> PutDocument(bool newVersion, string documentId, bool addToRecent,
        int version, string docLocation, string repositoryId, string description = null, string extension = null,
        bool contentServerSupported = false, bool isSubVersion = false, string verName = null, bool isOfficial = false, DateTime? modified = null)
    {
        // newVersion uses the "new" route; otherwise the version number is used, so version 4
        // gives "/v1/document/{id}/4".
        string action = newVersion ? "new" : $"{version}";
        var request = GetClient().PutAsync($"/v1/document/{documentId.Replace('/', ':')}/{action}")
            .WithArgumentIfNotNullOrWhiteSpace("version_description", description)
                .WithArgument("official", isOfficial ? "Y" : "N")
            .WithBoolArgument("addToRecent", addToRecent, true)
            .WithArgumentIfNotNullOrWhiteSpace("verName", verName)
            .WithBoolArgument("allocatesubversion", isSubVersion, isSubVersion)
            .WithContentServerParameter(settingsManager.GetContentServerSupported(), contentServerSupported, () => true, out _);

        if (modified.HasValue)
        {
            // The "o" format writes a round-trip ISO 8601 timestamp.
            request.WithArgument("modified", modified.Value.ToString("o"));
        }

        // The file at docLocation is uploaded as the body, and the returned stat is wrapped in an
        // OperationResult.
        return (await request.WithBody(x => x.FileUpload(docLocation))
            .As<NdDocumentStat>().ConfigureAwait(false)).ToOperationResult();
    }

    public Task PutCreModInfo(string documentId, NdDocumentInformation data,
        ICollection<string> requestedAttributes = null, NameValueCollection extraQueryArguments = null)
    {
        // The body is data serialized with dataModelJsonSerializerSettings. AsResponse only waits
        // for the response and parses no model.
        return GetClient().PutAsync($"/v1/document/{documentId.Replace('/', ':')}/creModInfo")
            .WithBody<StringContent>(new StringContent(JsonConvert.SerializeObject(data, dataModelJsonSerializerSettings)))
            .AsResponse();
    }

    public Task<NdVersionInformation> VersionInfo(string documentId, string version)
    {
        return GetClient().GetAsync($"/v1/document/{documentId.Replace('/', ':')}/{version}/info")
            .As<NdVersionInformation>();
    }

    public Task<object> CheckInDocument(string documentId)
    {
        // Sends form fields action=checkin and id; the reply is read as an untyped object.
        return GetClient().PostAsync("/v1/document")
            .WithBody(i => i.FormUrlEncoded(new Dictionary<string, string>
            {
                { "action", "checkin" }, { "id", documentId }
            }))
            .As<object>();
    }

    public async Task<OperationResult<NdDocumentStat>> Checkout(string id, bool addToRecent, int? version = null, string comment = null)
    {
        // Form fields for a checkout; the optional fields are added only when given.
        var bodyArguments = new Dictionary<string, string>
        {
            { "action", "checkout" },
            { "id", id }
        };
        if (version.HasValue)
            bodyArguments.Add("version", version.Value.ToString());

        // Added only when true, and sent as "True" because that is what bool.ToString returns.
        if (addToRecent)
            bodyArguments.Add("addToRecent", addToRecent.ToString());

        if (!string.IsNullOrWhiteSpace(comment))
            bodyArguments.Add("comment", comment);

        return (await GetClient().PostAsync("/v1/document")
            .WithBody(i =>
                i.FormUrlEncoded(bodyArguments))
            .As<NdDocumentStat>().ConfigureAwait(false)).ToOperationResult();
    }

    /// <summary>
    /// The using declaration disposes the writer once the copy is finished; disposing the source
    /// stream is left to the caller.
    /// </summary>
    private async Task SaveContentToFile(Stream contentStream, string filePath)
    {
        using Stream writer = fileSystemHelper.FileOpenWrite(filePath);
        await contentStream.CopyToAsync(writer).ConfigureAwait(false);
    }

    private static string AttributesToArgument(List<OptionalAttributes> requestedAttributes)
    {
        // A null or empty list returns null so that the caller leaves out select. Otherwise the
        // enum names are joined, so [A, B] gives "A,B".
        if (requestedAttributes == null || !requestedAttributes.Any())
            return null;

        return string.Join(",", requestedAttributes);
    }
}
