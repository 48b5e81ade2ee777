/*
 * Holds the state of the login suspend confirmation: fixed suspend intervals in hours, the chosen
 * one, and whether the user asked to restart login instead.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TextResources = ZentaNor.MileVio.Client.Resources.Texts.Resources;

namespace ZentaNor.MileVio.Client.UI.ViewModels;

public partial class SuspendLoginConfirmationViewModel : WindowBaseViewModel
{
    [ObservableProperty] private bool isSuspendLoginChecked;
    [ObservableProperty] private KeyValuePair<int, string> selectedSuspendLoginTimeInterval;

    public SuspendLoginConfirmationViewModel()
    {
        SuspendLoginTimeIntervals = new List<KeyValuePair<int, string>>
        {
            new(1, TextResources.SuspendLoginOneHourCaption),
            new(4, TextResources.SuspendLoginFourHoursCaption),
            new(8, TextResources.SuspendLoginEightHoursCaption),
            new(24, TextResources.SuspendLoginOneDayCaption),
        };
        // The first entry is preselected, so a selection always exists.
        SelectedSuspendLoginTimeInterval = SuspendLoginTimeIntervals[0];
    }

    public IList<KeyValuePair<int, string>> SuspendLoginTimeIntervals { get; }

    public bool ShouldRestartLoginProcess { get; private set; }

    /// <summary>
    /// Example: checked with the 8 entry selected gives 8; unchecked gives 0 whatever is selected.
    /// </summary>
    public int GetSuspendLoginTime() => IsSuspendLoginChecked ? SelectedSuspendLoginTimeInterval.Key : 0;

    [RelayCommand]
    private void RestartLoginProcess()
    {
        // The flag is set before closing, so it can be read once the window is gone.
        ShouldRestartLoginProcess = true;
        CloseWindowCommand?.Execute(null);
    }
}
