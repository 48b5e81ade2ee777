/*
 * Supplies the application name and the operating system name.
 */
namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IAppInfoProvider
    {
        string GetAppName();

        string GetOsName();
    }
}
