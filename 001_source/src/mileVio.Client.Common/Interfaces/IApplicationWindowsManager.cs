/*
 * Declares the window services the client uses: hiding the MAUI main window, opening a page with
 * its view model either as a window or as an awaited modal, and showing a popup over a host view
 * model. Both window methods take an optional view-model initializer and an optional close
 * callback.
 */
using ZentaNor.MileVio.Client.UI.ViewModels;
using ZentaNor.MileVio.Client.UI.Views;
using System;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;

namespace ZentaNor.MileVio.Client.Common.Interfaces
{
    public interface IApplicationWindowsManager
    {
        void HideMauiAppMainWindow(Microsoft.Maui.Controls.Window mainWindow);

        void ShowWindow<TView, TViewModel>(Action<TViewModel> onViewClosed = null, Action<TViewModel> initializeViewModelAction = null)
            where TView : WindowContentPage
            where TViewModel : WindowBaseViewModel;

        Task<TViewModel> ShowModal<TView, TViewModel>(Action<TViewModel> onViewClosed = null, Action<TViewModel> initializeViewModelAction = null)
            where TView : WindowContentPage
            where TViewModel : WindowBaseViewModel;

        Task<object> ShowPopup<TPopup, TPopupViewModel>(WindowBaseViewModel hostViewModel)
            where TPopup : Popup
            where TPopupViewModel : PopupBaseViewModel;
    }
}
