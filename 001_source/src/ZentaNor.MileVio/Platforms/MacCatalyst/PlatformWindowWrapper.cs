using Microsoft.Maui.Controls;
using ZentaNor.MileVio.Client.Common.Interfaces;
using ZentaNor.MileVio.Client.Platforms.MacCatalyst.Helpers;
using ZentaNor.MileVio.Common.Platforms.MacCatalyst;
using ObjCRuntime;
using System;
using System.Runtime.InteropServices;
using CoreGraphics;
using UIKit;
using Window = Microsoft.Maui.Controls.Window;

#pragma warning disable CA1416

namespace ZentaNor.MileVio.Client.Platforms.MacCatalyst
{
    /// <summary>
    /// MacCatalyst window of a window page: the UIWindow of its MAUI window and the NSWindow that hosts it.
    /// </summary>
    /// <seealso cref="ZentaNor.MileVio.Client.Common.Interfaces.IPlatformWindowWrapper" />
    public class PlatformWindowWrapper : IPlatformWindowWrapper
    {
        /// <summary>
        /// Bits of the NSWindow styleMask that enable minimizing and resizing.
        /// </summary>
        private const nint MiniaturizableWindowStyleMask = 1 << 2;
        private const nint ResizableWindowStyleMask = 1 << 3;

        private Window window;
        private IntPtr nsWindowHandle;

        /// <summary>
        /// Occurs when the window is shown (first activated).
        /// </summary>
        public event EventHandler? WindowShown;

        /// <summary>
        /// Occurs when the window is closed.
        /// </summary>
        public event EventHandler? WindowClosed;

        public bool WindowAllowResizing { get; set; } = true;

        public bool WindowAllowMinimization { get; set; } = true;

        public double WindowWidth { get; set; }

        public double WindowHeight { get; set; }

        public double WindowMinimumWidth { get; set; }

        public double WindowMinimumHeight { get; set; }

        /// <summary>
        /// MaxValue leaves the size unbounded. The minimum defaults to 0.
        /// </summary>
        public double WindowMaximumWidth { get; set; } = double.MaxValue;

        public double WindowMaximumHeight { get; set; } = double.MaxValue;

        public string WindowTitle { get; set; } = string.Empty;

        /// <summary>
        /// Remembers the MAUI window of the page and follows its activation and closing.
        /// </summary>
        /// <param name="window">The MAUI window.</param>
        public void Initialize(Window window)
        {
            // Initialize must run before every other member, since they all use this window.
            this.window = window;
            window.Activated += WindowActivated;
            window.Destroying += WindowDestroying;
        }

        /// <summary>
        /// Finds the UIWindow and the NSWindow of the MAUI window and applies the size limits, resizing and minimization
        /// (the NSWindow of a new window may be there only once it is shown: messages to a missing one do nothing).
        /// </summary>
        public void TryAttachToPlatformWindow()
        {
            var uiWindow = (UIWindow)window.Handler!.PlatformView!;

            var sizeRestrictions = uiWindow.WindowScene!.SizeRestrictions!;
            // Without resizing, minimum and maximum are both Width×Height, which pins the size.
            // For example, 400×300 gives minimum = maximum = 400×300.
            sizeRestrictions.MinimumSize = WindowAllowResizing ? GetSize(WindowMinimumWidth, WindowMinimumHeight) : GetSize(WindowWidth, WindowHeight);
            sizeRestrictions.MaximumSize = WindowAllowResizing ? GetSize(WindowMaximumWidth, WindowMaximumHeight) : GetSize(WindowWidth, WindowHeight);

            nsWindowHandle = NativeMethods.IntPtrObjcMsgSendIntPtr(NsApplicationHelper.GetSharedApplicationDelegateHandle(), Selector.GetHandle("_hostWindowForUIWindow:"), uiWindow.Handle);
            var styleMask = NativeMethods.IntObjcMsgSend(nsWindowHandle, Selector.GetHandle("styleMask"));
            if (!WindowAllowResizing)
            {
                // Clears the bit and keeps the others. For example, 15 (0b1111) becomes 7
                // (0b0111).
                styleMask &= ~ResizableWindowStyleMask;
            }

            if (!WindowAllowMinimization)
            {
                styleMask &= ~MiniaturizableWindowStyleMask;
            }

            NativeMethods.VoidObjcMsgSendIntPtr(nsWindowHandle, Selector.GetHandle("setStyleMask:"), styleMask);
        }

        /// <summary>
        /// Sets the size and the title of the window.
        /// </summary>
        public void ConfigurePlatformWindowForShowing()
        {
            window.Width = WindowWidth;
            window.Height = WindowHeight;
            window.Title = WindowTitle;
        }

        /// <summary>
        /// Moves the window to the center of the screen.
        /// </summary>
        public void MoveWindowToCenterOfScreen()
        {
            NativeMethods.IntPtrObjcMsgSend(nsWindowHandle, Selector.GetHandle("center"));
        }

        /// <summary>
        /// Brings the window to the front and activates the application.
        /// </summary>
        public void ActivateWindow()
        {
            NativeMethods.VoidObjcMsgSendIntPtr(nsWindowHandle, Selector.GetHandle("makeKeyAndOrderFront:"), IntPtr.Zero);
            // Brings the whole application to the front even while another app is active.
            NativeMethods.VoidObjcMsgSendBool(NsApplicationHelper.GetSharedApplicationHandle(), Selector.GetHandle("activateIgnoringOtherApps:"), true);
        }

        /// <summary>
        /// Closes the window.
        /// </summary>
        public void CloseWindow()
        {
            // Closing leads to Destroying, which raises WindowClosed.
            Application.Current!.CloseWindow(window);
        }

        private static CGSize GetSize(double width, double height) => new CGSize((NFloat)width, (NFloat)height);

        private void WindowActivated(object? sender, EventArgs e)
        {
            // Unsubscribing makes WindowShown fire once, so the window is registered once.
            window.Activated -= WindowActivated;

            // A window already attached keeps its position and is not re-centered.
            if (nsWindowHandle == IntPtr.Zero)
            {
                TryAttachToPlatformWindow();
                MoveWindowToCenterOfScreen();
            }

            WindowShown?.Invoke(this, EventArgs.Empty);
        }

        private void WindowDestroying(object? sender, EventArgs e)
        {
            // Also removes Activated, in case the window closes before its first activation;
            // WindowShown is then never raised.
            window.Activated -= WindowActivated;
            window.Destroying -= WindowDestroying;

            WindowClosed?.Invoke(this, EventArgs.Empty);
        }
    }
}

#pragma warning restore CA1416
