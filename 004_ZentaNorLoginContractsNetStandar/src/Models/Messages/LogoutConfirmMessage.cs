/*
 * Logout confirmation; the client id defaults to null, which IsNdOfficeMessage treats as true.
 */
namespace ZentaNor.Login.Contracts.Models.Messages
{
    /// <inheritdoc />
    public class LogoutConfirmMessage : LoginMessageBase
    {
        public LogoutConfirmMessage(string clientId = null)
        {
            ClientId = clientId;
        }
    }

}
