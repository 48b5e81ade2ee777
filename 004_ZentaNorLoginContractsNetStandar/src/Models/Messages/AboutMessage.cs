/*
 * Empty message; only its type carries meaning.
 */
namespace ZentaNor.Login.Contracts.Models.Messages
{
    public class AboutMessage
    {
        public AboutMessage()
        {
        }
    }

}
