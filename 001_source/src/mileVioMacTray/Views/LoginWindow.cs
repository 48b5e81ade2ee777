/*
 * Empty managed subclass registered as LoginWindow so the nib can create it; LoginWindowController
 * adds the web view, the title and the centering.
 */
using Foundation;
using AppKit;
using WebKit;
using AuthenticationServices;
using CoreFoundation;
using System;
using Nancy.Helpers;

namespace mileVioMacTray.Views
{
    [Register("LoginWindow")]
    public class LoginWindow : NSWindow 
    {
        public LoginWindow (IntPtr handle) : base (handle) {}
    
        [Export("initWithCoder:")]
        public LoginWindow(NSCoder coder) : base(coder) {}

        public override void AwakeFromNib()
        {
        }
    }
}
