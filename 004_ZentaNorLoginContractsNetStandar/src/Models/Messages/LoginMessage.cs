/*
 * Login message; its only data is the ClientId inherited from the base class.
 */
namespace ZentaNor.Login.Contracts.Models.Messages
{
    /// <inheritdoc />
    public class LoginMessage : LoginMessageBase
    {
        public LoginMessage()
        {
        }
    }
}
