/*
 * Abstracts a native window behind a MAUI Window. Its title, size, size limits and whether it may
 * be resized or minimized are settable properties. Shown and closed events report its lifecycle,
 * and the methods attach to the platform window, center it on screen, prepare it for showing,
 * bring it forward and close it.
 */
using Microsoft.Maui.Controls;
using ZentaNor.MileVio.Client.UI.ViewModels;
using ZentaNor.MileVio.Client.UI.Views;
using System;

namespace ZentaNor.MileVio.Client.Common.Interfaces
{
    public interface IPlatformWindowWrapper
    {
        event EventHandler WindowShown;

        event EventHandler WindowClosed;

        bool WindowAllowResizing { get; set; }

        bool WindowAllowMinimization { get; set; }

        double WindowWidth { get; set; }

        double WindowHeight { get; set; }

        double WindowMinimumWidth { get; set; }

        double WindowMinimumHeight { get; set; }

        double WindowMaximumWidth { get; set; }

        double WindowMaximumHeight { get; set; }

        string WindowTitle { get; set; }

        void Initialize(Window window);

        void TryAttachToPlatformWindow();

        void MoveWindowToCenterOfScreen();

        void ConfigurePlatformWindowForShowing();

        void ActivateWindow();

        void CloseWindow();
    }
}
