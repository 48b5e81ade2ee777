using ZentaNor.Login.Contracts.Models;

namespace ZentaNor.MileVio.ServerHost.Login.Interfaces
{
    /// <summary>
    /// Provides host information collection depending on the operating system.
    /// </summary>
    public interface IHostInfoCollectionProvider
    {
        /// <summary>
        /// Method takes host info for the server depending on what operating system it is running on.
        /// </summary>
        /// <returns>Host info collection</returns>
        HostInfoCollection CurrentHostInfoCollection();
        /// <summary>
        /// Applies background-color in base-64 format, if provided encoded data is not null.
        /// </summary>
        /// <param name="base64EncodedData">Base-64 encoded data if image might be an empty string.</param>
        /// <returns>Passed image data as it is if operating system platform is not Windows, Base-64 encoded background-color otherwise.</returns>
        string ApplyBackgroundColor(string base64EncodedData);
    }
}
