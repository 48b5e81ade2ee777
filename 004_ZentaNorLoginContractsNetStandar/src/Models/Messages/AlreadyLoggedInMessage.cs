/*
 * Empty message type with no data of its own.
 */
namespace ZentaNor.Login.Contracts.Models.Messages
{
    public class AlreadyLoggedInMessage
    {
        public AlreadyLoggedInMessage()
        {
        }
    }
}
