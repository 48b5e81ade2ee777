using System;
using AppKit;
using Foundation;

namespace mileVioMacTray.Views {
    [Register ("About")]
    public class About : NSWindow {
        public About (IntPtr handle) : base (handle) {
            
        }

        [Export ("initWithCoder:")]
        public About (NSCoder coder) : base (coder) {
            
        }

        public override void AwakeFromNib() {
            // A short version of 2.1 becomes "Version 2.1"; if the key is absent the label reads
            // "Version ", because string concatenation treats a null value as empty.
            VersionLabel.StringValue = "Version " + NSBundle.MainBundle.InfoDictionary["CFBundleShortVersionString"];
            CopyrightLabel.StringValue = NSBundle.MainBundle.InfoDictionary["CopyrightText"] + "";

            base.AwakeFromNib();

            //set cointainer colors, light mode only
            BackgroundColor = NSColor.White;

            // Text is pinned to black so it stays readable on the forced white background when the
            // system appearance is dark.
            CopyrightLabel.TextColor = NSColor.Black;
            VersionLabel.TextColor = NSColor.Black;
        }

        [Outlet]
        NSTextField CopyrightLabel { get; set; }

        [Outlet]
        NSTextField VersionLabel { get; set; }

        /// <summary>
        /// Disposes each outlet label and clears its reference; the null checks let it run more
        /// than once.
        /// </summary>
        void ReleaseDesignerOutlets() {
            if (VersionLabel != null) {
                VersionLabel.Dispose();
                VersionLabel = null;
            }

            if (CopyrightLabel != null) {
                CopyrightLabel.Dispose();
                CopyrightLabel = null;
            }
        }

    }
}
