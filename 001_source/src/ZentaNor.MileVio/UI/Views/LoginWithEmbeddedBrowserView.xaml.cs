/*
 * Code-behind for a XAML page that passes its platform window wrapper to the WindowContentPage
 * base, then loads its markup-defined controls.
 */
using System.Diagnostics.CodeAnalysis;
using ZentaNor.MileVio.Client.Common.Interfaces;

namespace ZentaNor.MileVio.Client.UI.Views;

public partial class LoginWithEmbeddedBrowserView : WindowContentPage
{
    public LoginWithEmbeddedBrowserView([NotNull] IPlatformWindowWrapper platformWindowWrapper) :
        base(platformWindowWrapper)
    {
        InitializeComponent();
    }
}
