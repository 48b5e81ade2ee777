/*
 * Window controller that loads the About nib through its parameterless constructor and exposes the
 * loaded window typed as About.
 */
using System;
using AppKit;
using Foundation;

namespace mileVioMacTray.Views {
    [Register ("AboutController")]
    public class AboutController : NSWindowController {
        public AboutController (IntPtr handle) : base (handle) {
        }

        [Export ("initWithCoder:")]
        public AboutController (NSCoder coder) : base (coder) {
        }

        public AboutController () : base ("About")
        {
        }

        public override void AwakeFromNib () {
            base.AwakeFromNib ();
        }

        //strongly typed window accessor
        public new About Window {
            get {
                // The cast throws InvalidCastException if the nib's window is not of the About
                // class, and yields null if there is no window.
                return (About)base.Window ;
            }
        }
    }
}
