/*
 * Lets the user pick the server host from stored options in a popup, and closes the popup with the
 * chosen host only when it differs from the active one.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaNor.MileVio.Common;

namespace ZentaNor.MileVio.Client.UI.ViewModels;

public partial class ServerSettingsViewModel : PopupBaseViewModel
{
    private readonly string activeHost;

    [ObservableProperty] private IList<HostDropDownItem> availableHosts;
    [ObservableProperty] private HostDropDownItem selectedHost;

    public ServerSettingsViewModel([NotNull] ISettingsManager settingsManager)
    {
        ArgumentNullException.ThrowIfNull(settingsManager, nameof(settingsManager));

        // Keys become HostUrl and values HostShortName; the display text is "value (key)".
        AvailableHosts = settingsManager.GetAvailableHosts()
            .Select(i => new HostDropDownItem
                {HostShortName = i.Value, HostUrl = i.Key, HostDisplayName = i.Value + " (" + i.Key + ")"})
            .ToList();
        activeHost = settingsManager.GetActiveHost();
        // Single throws unless exactly one host's URL matches the active host exactly.
        SelectedHost = AvailableHosts.Single(i => string.Equals(i.HostUrl, activeHost));
    }

    [RelayCommand]
    private async Task AcceptHostChanges()
        => ClosePopupCommand.Execute(
            !string.Equals(activeHost, SelectedHost.HostUrl, StringComparison.OrdinalIgnoreCase) ? SelectedHost : null);

    [RelayCommand]
    private async Task CancelHostChanges() => ClosePopupCommand.Execute(null);

    public class HostDropDownItem
    {
        public required string HostShortName { get; set; }
        public required string HostUrl { get; set; }
        public required string HostDisplayName { get; set; }
    }
}
