/*
 * Sets up file loggers under a folder, then switches trace output on or off.
 */
namespace ZentaNor.MileVio.Client.Common.Interfaces
{
    public interface ILoggingConfigurationManager
    {
        void InitializeLoggers(string fileStorageLocation);

        void UpdateTracingEnabledState(bool isTracingEnabled);
    }
}
