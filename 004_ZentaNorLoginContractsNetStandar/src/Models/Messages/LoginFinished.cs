/*
 * Empty message type; only its type is meaningful.
 */
namespace ZentaNor.Login.Contracts.Models.Messages
{
    public class LoginFinished
    {
        public LoginFinished()
        {
        }
    }
}
