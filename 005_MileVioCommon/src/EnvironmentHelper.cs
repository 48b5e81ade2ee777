using System.Reflection;

namespace ZentaNor.MileVio.Common;

/// <summary>
/// provides methods and/or functions to retrieve information about the current environment.
/// </summary>
public static class EnvironmentHelper
{
    /// <summary>
    /// Lazy initialization of instance. Gets expensive information once per application run.
    /// </summary>
    private static readonly Lazy<string> OSInfoInstance = new Lazy<string>(GetOsInfo);

    /// <summary>
    /// Lazy&lt;T&gt; in its default mode computes the value once, even when several threads ask at
    /// the same time.
    /// </summary>
    private static readonly Lazy<string> AppVersionInstance = new(() =>
    {
        var version = Assembly.GetEntryAssembly()!.GetName().Version;
        return $"{version}";
    });

    private static readonly Lazy<string> executableDir = new(() =>
    {
        return Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location)!;
    });

    private static readonly Lazy<string> applicationName = new(() =>
    {
        return AppDomain.CurrentDomain.FriendlyName;
    });

    private static readonly Lazy<string> userAgent = new(() =>
    {
        return $"{AppName}/{AppVersion} {OsInfo}";
    });

    /// <summary>
    /// Returns the OS version and information.
    /// </summary>
    private static string GetOsInfo()
    {
        var bit64Info = Environment.Is64BitOperatingSystem ? "x64" : "x32";
        return $"MacOS{Environment.OSVersion.Version} ({bit64Info})";
    }

    /// <summary>
    /// Gets OS information.
    /// </summary>
    public static string OsInfo => OSInfoInstance.Value;

    /// <summary>
    /// Gets App version information.
    /// </summary>
    public static string AppVersion => AppVersionInstance.Value;

    /// <summary>
    /// Gets the application name.
    /// </summary>
    public static string AppName => applicationName.Value;

    /// <summary>
    /// Gets the application executable directory.
    /// </summary>
    public static string ExecutableDir => executableDir.Value;

    /// <summary>
    /// Gets the application user agent value.
    /// </summary>
    public static string UserAgent => userAgent.Value;
}
