/*
 * Supplies an IMileVioStorage instance to callers that need persisted login data.
 */
namespace mileVioMacTray.Login.Interfaces
{
    public interface IMileVioStorageProvider
    {
        IMileVioStorage GetMileVioStorage();
    }
}
