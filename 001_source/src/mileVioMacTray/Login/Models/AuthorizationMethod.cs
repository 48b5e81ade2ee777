/*
 * Lists the two browser choices available for authorization.
 */
namespace mileVioMacTray.Login.Models
{
    public enum AuthorizationMethod
    {
        DefaultBrowser,
        BuiltInBrowser
    }
}
