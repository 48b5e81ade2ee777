/*
 * Managed subclass registered as SettingsWindow so its nib can create it; SettingsWindowController
 * handles the form, the validation and the saving, and reaches it through a typed Window property.
 */
using Foundation;
using AppKit;
using System;
using ZentaNor.Login.Contracts.Interfaces;
using ZentaNor.Login.Contracts.Models.Messages;
using mileVioMacTray.Login.ConcreteClasses;

namespace mileVioMacTray.Views {
    [Register("SettingsWindow")]
    public class SettingsWindow : NSWindow {
        public SettingsWindow (IntPtr handle) : base (handle) {
        }

    [Export ("initWithCoder:")]
    public SettingsWindow(NSCoder coder) : base(coder) {
    }

        public override void AwakeFromNib() {
            base.AwakeFromNib();
        }
    }
}
