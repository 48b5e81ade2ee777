using Microsoft.Maui.Controls.Xaml;

namespace ZentaNor.MileVio.Client.UI
{
    /// <summary>
    /// Defines the <see cref="MainView" />.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MainView"/> class.
        /// </summary>
        public MainView()
        {
            // Builds the controls from compiled XAML; code using named elements must come after
            // this call.
            InitializeComponent();
        }
    }
}
