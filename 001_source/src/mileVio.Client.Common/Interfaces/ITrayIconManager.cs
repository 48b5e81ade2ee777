/*
 * Wraps the system tray icon: its menu reports settings, help, about, login, logout and exit
 * clicks as events, tracks whether the application is authenticated, and can be disabled and
 * re-enabled as a whole.
 */
using System;

namespace ZentaNor.MileVio.Client.Common.Interfaces
{
    public interface ITrayIconManager : IDisposable
    {
        event EventHandler OnSettingsMenuItemClicked;
        event EventHandler OnHelpMenuItemClicked;
        event EventHandler OnAboutMenuItemClicked;
        event EventHandler OnLoginMenuItemClicked;
        event EventHandler OnLogoutMenuItemClicked;
        event EventHandler OnExitMenuItemClicked;

        void InitializeTrayIcon();

        void UpdateIsApplicationAuthenticatedState(bool isApplicationAuthenticated);

        void DisabeTrayIconMenu();

        void EnableTrayIconMenu();
    }
}
