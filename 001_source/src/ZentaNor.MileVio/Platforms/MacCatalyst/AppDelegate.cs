using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;

namespace ZentaNor.MileVio.Client;

/// <summary>
/// Mac Catalyst application delegate
/// </summary>
[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    /// <summary>
    /// Creates the Maui app
    /// </summary>
    /// <returns>Maui app instance</returns>
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
