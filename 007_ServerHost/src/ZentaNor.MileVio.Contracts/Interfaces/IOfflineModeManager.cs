/*
 * Declares one query telling whether mileVio is offline.
 */
namespace ZentaNor.MileVio.Contracts.Interfaces
{
    public interface IOfflineModeManager
    {
        bool IsOffline();
    }
}
