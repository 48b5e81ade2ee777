/*
 * Logout message with an optional client id and host name; ResetAddInsOfflineState starts as true
 * unless a caller clears it.
 */
namespace ZentaNor.Login.Contracts.Models.Messages
{
    /// <inheritdoc />
    public class LogoutMessage : LoginMessageBase
    {
        public LogoutMessage(string clientId = null)
        {
            ClientId = clientId;
            ResetAddInsOfflineState = true;
        }

        public bool ResetAddInsOfflineState { get; set; }

        public string HostName { get; set; }
    }

}
