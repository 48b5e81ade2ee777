/*
 * Exposes the running app's version string, read once at construction from AppInfo, as a bindable
 * property for the about window.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.ApplicationModel;

namespace ZentaNor.MileVio.Client.UI.ViewModels;

[SuppressMessage("ReSharper", "ClassCanBeSealed.Global", Justification = "Used by MAUI.")]
public partial class AboutViewModel : WindowBaseViewModel
{
    [ObservableProperty] private string applicatioVersion;

    public AboutViewModel() => applicatioVersion = AppInfo.Current.VersionString;
}
