using ZentaNor.MileVio.Contracts.Attributes;
using ZentaNor.MileVio.Contracts.Interfaces;

namespace ZentaNor.MileVio.ServerHost.ServerImplementations
{
    /// <inheritdoc cref="IOfflineModeManager" />
    public class OfflineModeManager : IOfflineModeManager
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OfflineModeManager"/> class.
        /// </summary>
        public OfflineModeManager()
        {
        }

        /// <inheritdoc />
        public bool IsOffline()
        {
            // Always reports online, so callers never take an offline path.
            return false;
        }
    }
}
