/*
 * Managed subclass registered as LoginWithDefaultBrowserWindow so the nib can create it; its
 * level, close handling and controls are driven by its controller.
 */
using Foundation;
using AppKit;
using System;

namespace mileVioMacTray.Views.LoginWithDefaultBrowserWindow
{
    [Register("LoginWithDefaultBrowserWindow")]
    public class LoginWithDefaultBrowserWindow : NSWindow 
    {
        public LoginWithDefaultBrowserWindow (IntPtr handle) : base (handle) {}
    
        [Export("initWithCoder:")]
        public LoginWithDefaultBrowserWindow(NSCoder coder) : base(coder) {}

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
            
        }
    }
}
