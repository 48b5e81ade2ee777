/*
 * Empty message; no data besides its type.
 */
namespace ZentaNor.Login.Contracts.Models.Messages
{
    public class ShowLoginMessage
    {
        public ShowLoginMessage()
        {
        }
    }

}
