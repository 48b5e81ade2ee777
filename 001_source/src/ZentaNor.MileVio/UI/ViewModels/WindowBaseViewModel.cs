/*
 * Base view model holding optional close and activate commands that callers must null-check.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZentaNor.MileVio.Client.UI.ViewModels;

public class WindowBaseViewModel : ObservableObject
{
    public RelayCommand? CloseWindowCommand { get; set; }

    public RelayCommand? ActivateWindowCommand { get; set; }
}
