/*
 * Code-behind for a XAML page that adds nothing beyond construction.
 */
using ZentaNor.MileVio.Client.Common.Interfaces;

namespace ZentaNor.MileVio.Client.UI.Views;

public partial class LoginWithDefaultBrowserView : WindowContentPage
{
    public LoginWithDefaultBrowserView(IPlatformWindowWrapper platformWindowWrapper) : base(platformWindowWrapper)
    {
        // Builds the paired XAML markup after the base constructor receives the window wrapper.
        InitializeComponent();
    }
}
