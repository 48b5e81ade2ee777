/*
 * Supplies the application's version string for display.
 */
namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IAppDisplayVersionProvider
    {
        string GetAppDisplayVersion();
    }
}
