using Microsoft.Maui.Controls.Xaml;
using ZentaNor.MileVio.Client.Common.Interfaces;
using ZentaNor.MileVio.Client.Resources.Texts;
using ZentaNor.MileVio.Client.UI.Views;

namespace ZentaNor.MileVio.Client.UI
{
    /// <summary>
    /// Represents the about dialog.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutView : WindowContentPage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AboutView"/> class.
        /// </summary>
        /// <param name="platformWindowWrapper">The platform window wrapper.</param>
        public AboutView(IPlatformWindowWrapper platformWindowWrapper) : base(platformWindowWrapper)
        {
            // Runs after the base constructor has taken the window wrapper; it builds the compiled
            // XAML controls, so named elements are null until it returns.
            InitializeComponent();
        }
    }
}
