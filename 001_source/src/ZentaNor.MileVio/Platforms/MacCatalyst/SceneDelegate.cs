using Foundation;
using Microsoft.Maui;

namespace ZentaNor.MileVio.Client;

/// <summary>
/// Mac Catalyst scene delegate: each window that the app opens (Application.OpenWindow) is a scene of its own
/// (Info.plist: UIApplicationSceneManifest)
/// </summary>
[Register("SceneDelegate")]
public class SceneDelegate : MauiUISceneDelegate
{
}
