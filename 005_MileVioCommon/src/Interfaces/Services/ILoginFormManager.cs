using System.Diagnostics.CodeAnalysis;
using ZentaNor.Login.Contracts.Models;

namespace ZentaNor.MileVio.Common;

/// <summary>
/// Manages the interactive sign-in procedure.
/// </summary>
public interface ILoginFormManager
{
    /// <summary>
    /// Execute the login attempt in the login window or browser form.
    /// </summary>
    /// <param name="oAuthService">The oauth service to obtain tokens.</param>
    /// <param name="hostInfo">Target host information.</param>
    /// <param name="allowLoginFormSuspending">The special value that contains <see langword="true"/> to allow perform silent login on app run or otherwise <see langword="false"/>.</param>
    /// <returns><see langword="true"/> if login attempt completed successfully.</returns>
    Task<bool> TryLogin([NotNull] IOAuthService oAuthService, [NotNull] HostInfo hostInfo,
        bool allowLoginFormSuspending);
}
