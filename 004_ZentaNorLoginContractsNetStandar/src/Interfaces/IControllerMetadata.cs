/*
 * Exposes the API version and base URL part of a controller.
 */
using ZentaNor.Login.Contracts.Enums;

namespace ZentaNor.Login.Contracts.Interfaces
{
    public interface IControllerMetadata
    {
        ApiVersion ApiVersion { get; }

        string BaseUrlPart { get; }
    }
}
