/*
 * Settings contract that adds a settable Host to the base settings.
 */
namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IHostSettings : IBaseSettings
    {
        string Host { get; set; }
    }
}
