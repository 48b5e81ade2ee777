/*
 * Settings page that hands the platform window wrapper to its base, then builds its XAML-declared
 * controls.
 */
using ZentaNor.MileVio.Client.Common.Interfaces;

namespace ZentaNor.MileVio.Client.UI.Views;

public partial class SettingsView : WindowContentPage
{
    public SettingsView(IPlatformWindowWrapper platformWindowWrapper) : base(platformWindowWrapper)
    {
        InitializeComponent();
    }
}
