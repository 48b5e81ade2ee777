/*
 * Code-behind for a window page whose layout comes from its XAML markup.
 */
using ZentaNor.MileVio.Client.Common.Interfaces;

namespace ZentaNor.MileVio.Client.UI.Views;

public partial class SuspendLoginConfirmationView : WindowContentPage
{
    public SuspendLoginConfirmationView(IPlatformWindowWrapper platformWindowWrapper) : base(platformWindowWrapper)
    {
        // Builds the XAML-defined controls after the base constructor has stored the window
        // wrapper.
        InitializeComponent();
    }
}
