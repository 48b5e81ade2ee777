/*
 * Managed subclass registered as ChooseServerWindow so its nib can create it; it adds nothing
 * beyond calling the base AwakeFromNib.
 */
using System;
using AppKit;
using Foundation;

namespace mileVioMacTray.Views.Settings.ChooseServer {
    [Register("ChooseServerWindow")]
    public class ChooseServerWindow : NSWindow {
        public ChooseServerWindow (IntPtr handle) : base (handle) {
        }

    [Export ("initWithCoder:")]
    public ChooseServerWindow(NSCoder coder) : base(coder) {
    }

        public override void AwakeFromNib() {
            base.AwakeFromNib();
        }
    }
}
