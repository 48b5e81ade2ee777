/*
 * Base for login-related messages, carrying an optional client id.
 */
namespace ZentaNor.Login.Contracts.Models.Messages
{
    public class LoginMessageBase
    {
        public string ClientId { get; set; }

        public bool IsNdOfficeMessage()
        {
            // A null or empty ClientId gives true: new LogoutMessage() yields true, while
            // LogoutMessage("x") yields false.
            return string.IsNullOrEmpty(this.ClientId);
        }
    }
}
