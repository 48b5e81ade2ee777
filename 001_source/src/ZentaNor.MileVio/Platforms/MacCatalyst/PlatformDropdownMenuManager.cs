/*
 * Shows a native pop-up menu over a MAUI ContentView by pinning a UIButton to all four edges of
 * the view's platform UIView. The button shows its menu as its primary action, so a click opens
 * it. InitializeMenu must run first, once the handler exists; UpdateDropdownItems and
 * ChangeEnabledState throw ArgumentNullException until it has. Each item becomes a UIAction, and
 * choosing one raises OnItemSelected with the original item object.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Platform;
using ZentaNor.MileVio.Client.Common.Interfaces;
using ZentaNor.MileVio.Client.UI.Views.Controls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Font = Microsoft.Maui.Font;
using UIFont = UIKit.UIFont;
using UIApp = UIKit.UIApplication;
using UIKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

#pragma warning disable CA1416

namespace ZentaNor.MileVio.Client.Platforms.MacCatalyst
{
    /// <summary>
    /// MacCatalyst platform-specific dropdwon menu manager.
    /// </summary>
    /// <seealso cref="ZentaNor.MileVio.Client.Common.Interfaces.IPlatformDropdownMenuManager" />
    public class PlatformDropdownMenuManager : IPlatformDropdownMenuManager, IDisposable
    {
        private UIButton? menuUiButton;
        private UIView? platformTargetUiElement;

        /// <summary>
        /// Occurs when dropdown item is selected.
        /// </summary>
        public event EventHandler<object?>? OnItemSelected;

        /// <summary>
        /// Initializes current instance
        /// </summary>
        /// <param name="contentView">Target content view.</param>
        public void InitializeMenu(ContentView contentView)
        {
            platformTargetUiElement = (UIView) contentView.Handler!.PlatformView!;
            // The button starts disabled, so the menu cannot open until ChangeEnabledState(true)
            // is called.
            menuUiButton = new UIButton
            {
                ShowsMenuAsPrimaryAction = true,
                TranslatesAutoresizingMaskIntoConstraints = false,
                Enabled = false
            };
            
            platformTargetUiElement.AddSubview(menuUiButton);
            // Pinning every edge makes the button cover the whole target view, so any click on the
            // view reaches the menu.
            menuUiButton.LeadingAnchor.ConstraintEqualTo(platformTargetUiElement.LeadingAnchor).Active = true;
            menuUiButton.TopAnchor.ConstraintEqualTo(platformTargetUiElement.TopAnchor).Active = true;
            menuUiButton.TrailingAnchor.ConstraintEqualTo(platformTargetUiElement.TrailingAnchor).Active = true;
            menuUiButton.BottomAnchor.ConstraintEqualTo(platformTargetUiElement.BottomAnchor).Active = true;
        }

        /// <summary>
        /// Updates the dropdown items.
        /// </summary>
        /// <param name="dropdownItems">The dropdown items.</param>
        /// <param name="displayMember">Display member.</param>
        public void UpdateDropdownItems(IList dropdownItems, string? displayMember)
        {
            if (menuUiButton == null)
            {
                throw new ArgumentNullException(nameof(menuUiButton));
            }

            List<UIMenuElement> menuItems = new();
            foreach (object? dropdownItem in dropdownItems)
            {
                // Each action captures its own loop item, so selection reports that exact object.
                // A null text gives an empty title.
                menuItems.Add(UIAction.Create(GetDropdownItemText(dropdownItem, displayMember) ?? String.Empty, null,
                    null, _ => OnItemSelected?.Invoke(this, dropdownItem)));
            }
            
            // The whole menu is replaced on every call; nothing is kept from earlier items.
            menuUiButton.Menu = UIMenu.Create(menuItems.ToArray());
        }

        public void ChangeEnabledState(bool isEnabled)
        {
            if (menuUiButton == null)
            {
                throw new ArgumentNullException(nameof(menuUiButton));
            }

            menuUiButton.Enabled = isEnabled;
        }
        
        public void Dispose()
        {
            menuUiButton?.Dispose();
            platformTargetUiElement = null;
        }

        /// <summary>
        /// Example: with displayMember "Name" and an item whose Name property is "Alpha", the
        /// result is "Alpha". A missing property or null value yields null. A blank displayMember
        /// falls back to ToString.
        /// </summary>
        private string? GetDropdownItemText(object? dropdownItem, string? displayMember)
        {
            if (!String.IsNullOrWhiteSpace(displayMember))
            {
                return dropdownItem?.GetType()?.GetProperty(displayMember!)?.GetValue(dropdownItem)?.ToString();
            }

            return dropdownItem?.ToString();
        }
    }
}

#pragma warning restore CA1416
