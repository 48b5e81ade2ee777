/*
 * Code-behind for a Community Toolkit popup that only builds its XAML-defined content.
 */
using CommunityToolkit.Maui.Views;

using ZentaNor.MileVio.Client.Resources.Texts;

namespace ZentaNor.MileVio.Client.UI.Views;

public partial class ServerSettingsView : Popup
{
	public ServerSettingsView()
	{
		InitializeComponent();
	}
}
