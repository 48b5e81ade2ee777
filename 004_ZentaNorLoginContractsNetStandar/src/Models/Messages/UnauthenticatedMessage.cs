/*
 * Empty message type; its type alone is the signal.
 */
namespace ZentaNor.Login.Contracts.Models.Messages
{
    public class UnauthenticatedMessage
    {
        public UnauthenticatedMessage()
        {
        }
    }
}
