/*
 * Base for popup view models, which close themselves through a required, externally supplied
 * ClosePopupCommand.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZentaNor.MileVio.Client.UI.ViewModels;

public class PopupBaseViewModel : ObservableObject
{
    public required RelayCommand<object?> ClosePopupCommand { get; set; }
}
