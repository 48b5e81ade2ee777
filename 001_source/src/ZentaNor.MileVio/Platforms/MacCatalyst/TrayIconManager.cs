using Microsoft.Maui.ApplicationModel;
using ZentaNor.MileVio.Client.Common.Interfaces;
using ZentaNor.MileVio.Common.Platforms.MacCatalyst;
using ObjCRuntime;
using System;
using System.Collections.Generic;
using System.IO;
using CoreGraphics;
using Foundation;
using TextResources = ZentaNor.MileVio.Client.Resources.Texts.Resources;

#pragma warning disable CA1416

namespace ZentaNor.MileVio.Client.Platforms.MacCatalyst
{
    /// <summary>
    /// MacCatalyst tray icon manager: an item of the macOS status bar (NSStatusItem) with the application menu.
    /// </summary>
    /// <seealso cref="ZentaNor.MileVio.Client.Common.Interfaces.ITrayIconManager" />
    public class TrayIconManager : ITrayIconManager
    {
        private const int SquareStatusItemLength = -2;
        private const int StatusItemIconSize = 18;

        private readonly List<MenuItemTarget> menuItemTargets = new();
        private readonly List<IntPtr> menuItems = new();
        private NSObject statusItem;
        private IntPtr loginMenuItem;
        private IntPtr logoutMenuItem;

        /// <summary>
        /// Occurs when the Settings menu item is clicked.
        /// </summary>
        public event EventHandler? OnSettingsMenuItemClicked;

        /// <summary>
        /// Occurs when the Help menu item is clicked.
        /// </summary>
        public event EventHandler? OnHelpMenuItemClicked;

        /// <summary>
        /// Occurs when the About menu item is clicked.
        /// </summary>
        public event EventHandler? OnAboutMenuItemClicked;

        /// <summary>
        /// Occurs when the Login menu item is clicked.
        /// </summary>
        public event EventHandler? OnLoginMenuItemClicked;

        /// <summary>
        /// Occurs when the Logout menu item is clicked.
        /// </summary>
        public event EventHandler? OnLogoutMenuItemClicked;

        /// <summary>
        /// Occurs when the Exit menu item is clicked.
        /// </summary>
        public event EventHandler? OnExitMenuItemClicked;

        /// <summary>
        /// Adds the application icon to the status bar, with the menu of the application.
        /// </summary>
        public void InitializeTrayIcon()
        {
            // All AppKit work here is posted to the main thread, and so are the later calls of
            // this class. The menu item handles stay zero until this block has run.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // AppKit reads the length -2 (SquareStatusItemLength) as a square item whose width
                // follows the bar's thickness. The returned item is wrapped so its handle can be
                // used for setMenu: and removeStatusItem:.
                statusItem = Runtime.GetNSObject<NSObject>(NativeMethods.IntPtrObjcMsgSendNfloat(GetSystemStatusBar(), Selector.GetHandle("statusItemWithLength:"), SquareStatusItemLength));

                var hImageAlloc = NativeMethods.IntPtrObjcMsgSend(Class.GetHandle("NSImage"), Selector.GetHandle("alloc"));
                // The icon is read from the Resources folder of the app bundle. If the file is
                // missing, initWithContentsOfFile: returns nil and the button gets no image.
                var imagePath = Path.Combine(NSBundle.MainBundle.BundlePath, "Contents", "Resources", "milevio_application_icon.png");
                var hImage = NativeMethods.IntPtrObjcMsgSendIntPtr(hImageAlloc, Selector.GetHandle("initWithContentsOfFile:"), CoreFoundation.CFString.CreateNative(imagePath));
                // The image is scaled to 18x18 points so it fits the bar whatever the pixel size
                // of the PNG.
                NativeMethods.VoidObjcMsgSendCGSize(hImage, Selector.GetHandle("setSize:"), new CGSize(StatusItemIconSize, StatusItemIconSize));
                var hButton = NativeMethods.IntPtrObjcMsgSend(statusItem.Handle, Selector.GetHandle("button"));
                NativeMethods.VoidObjcMsgSendIntPtr(hButton, Selector.GetHandle("setImage:"), hImage);

                var hMenu = NativeMethods.IntPtrObjcMsgSend(NativeMethods.IntPtrObjcMsgSend(Class.GetHandle("NSMenu"), Selector.GetHandle("alloc")), Selector.GetHandle("init"));
                // With autoenabling off, an item's enabled state changes only through setEnabled:
                // in SetMenuItemsEnabledState. Otherwise AppKit would re-validate the items and
                // override those calls.
                NativeMethods.VoidObjcMsgSendBool(hMenu, Selector.GetHandle("setAutoenablesItems:"), false);
                AddMenuItem(hMenu, TextResources.SettingsMenuItemCaption, () => OnSettingsMenuItemClicked?.Invoke(this, EventArgs.Empty));
                AddMenuItem(hMenu, TextResources.HelpMenuItemCaption, () => OnHelpMenuItemClicked?.Invoke(this, EventArgs.Empty));
                AddMenuItem(hMenu, TextResources.AboutMenuItemCaption, () => OnAboutMenuItemClicked?.Invoke(this, EventArgs.Empty));
                // The Login and Logout handles are kept so UpdateIsApplicationAuthenticatedState
                // can hide one of them.
                loginMenuItem = AddMenuItem(hMenu, TextResources.LoginMenuItemCaption, () => OnLoginMenuItemClicked?.Invoke(this, EventArgs.Empty));
                logoutMenuItem = AddMenuItem(hMenu, TextResources.LogoutMenuItemCaption, () => OnLogoutMenuItemClicked?.Invoke(this, EventArgs.Empty));
                AddMenuItem(hMenu, TextResources.ExitMenuItemCaption, () => OnExitMenuItemClicked?.Invoke(this, EventArgs.Empty));
                // Once the menu is attached, a click on the status bar icon opens it.
                NativeMethods.VoidObjcMsgSendIntPtr(statusItem.Handle, Selector.GetHandle("setMenu:"), hMenu);
            });
        }

        /// <summary>
        /// Shows the Login menu item when the application is not authenticated, and the Logout one when it is.
        /// </summary>
        /// <param name="isApplicationAuthenticated">Whether the application is authenticated.</param>
        public void UpdateIsApplicationAuthenticatedState(bool isApplicationAuthenticated)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // The two flags are opposite, so exactly one of Login and Logout is visible.
                NativeMethods.VoidObjcMsgSendBool(loginMenuItem, Selector.GetHandle("setHidden:"), isApplicationAuthenticated);
                NativeMethods.VoidObjcMsgSendBool(logoutMenuItem, Selector.GetHandle("setHidden:"), !isApplicationAuthenticated);
            });
        }

        /// <summary>
        /// Disables the menu items (while a window of the application is open).
        /// </summary>
        public void DisabeTrayIconMenu() => SetMenuItemsEnabledState(false);

        /// <summary>
        /// Enables the menu items.
        /// </summary>
        public void EnableTrayIconMenu() => SetMenuItemsEnabledState(true);

        /// <summary>
        /// Removes the icon from the status bar.
        /// </summary>
        public void Dispose()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // The item is removed from the bar before the managed wrapper is released.
                NativeMethods.VoidObjcMsgSendIntPtr(GetSystemStatusBar(), Selector.GetHandle("removeStatusItem:"), statusItem.Handle);
                statusItem.Dispose();
            });
        }

        private static IntPtr GetSystemStatusBar() =>
            NativeMethods.IntPtrObjcMsgSend(Class.GetHandle("NSStatusBar"), Selector.GetHandle("systemStatusBar"));

        /// <summary>
        /// Appends one item to hMenu and returns its handle. Every item uses the same action
        /// selector; its own target object decides which action runs.
        /// </summary>
        private IntPtr AddMenuItem(IntPtr hMenu, string title, Action clickAction)
        {
            var target = new MenuItemTarget(clickAction);
            // The target is stored for the manager's lifetime, because the menu item does not keep
            // it alive.
            menuItemTargets.Add(target);

            // An empty key equivalent gives the item no keyboard shortcut.
            var hMenuItem = NativeMethods.IntPtrObjcMsgSendIntPtrIntPtrIntPtr(hMenu, Selector.GetHandle("addItemWithTitle:action:keyEquivalent:"),
                CoreFoundation.CFString.CreateNative(title), Selector.GetHandle(MenuItemTarget.ClickSelector), CoreFoundation.CFString.CreateNative(string.Empty));
            NativeMethods.VoidObjcMsgSendIntPtr(hMenuItem, Selector.GetHandle("setTarget:"), target.Handle);
            menuItems.Add(hMenuItem);

            return hMenuItem;
        }

        /// <summary>
        /// This applies to every item, including a hidden Login or Logout item.
        /// </summary>
        private void SetMenuItemsEnabledState(bool isEnabled)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                foreach (var hMenuItem in menuItems)
                {
                    NativeMethods.VoidObjcMsgSendBool(hMenuItem, Selector.GetHandle("setEnabled:"), isEnabled);
                }
            });
        }

        /// <summary>
        /// Target of a menu item (NSMenuItem keeps its target weakly: the manager keeps it alive).
        /// </summary>
        private sealed class MenuItemTarget : NSObject
        {
            /// <summary>
            /// This one constant names both the Export and the action passed to addItemWithTitle:.
            /// If the two differ, the click finds no method.
            /// </summary>
            public const string ClickSelector = "menuItemClicked:";

            private readonly Action clickAction;

            public MenuItemTarget(Action clickAction)
            {
                this.clickAction = clickAction;
            }

            [Export(ClickSelector)]
            public void MenuItemClicked(NSObject sender) => clickAction();
        }
    }
}

#pragma warning restore CA1416
