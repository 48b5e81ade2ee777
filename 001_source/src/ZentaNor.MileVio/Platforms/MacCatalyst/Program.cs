using UIKit;

namespace ZentaNor.MileVio.Client;

/// <summary>
/// Mac Catalyst app entry point
/// </summary>
public static class Program
{
    /// <summary>
    /// Runs the application with <see cref="AppDelegate"/>
    /// </summary>
    /// <param name="args">Command line arguments</param>
    private static void Main(string[] args) => UIApplication.Main(args, null, typeof(AppDelegate));
}
