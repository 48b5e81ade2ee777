/*
 * Empty message type that carries no data.
 */
namespace ZentaNor.Login.Contracts.Models.Messages
{
    public class SettingMessage
    {
        public SettingMessage()
        {
        }
    }
}
