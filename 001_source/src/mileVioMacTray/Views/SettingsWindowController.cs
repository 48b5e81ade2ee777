/*
 * Drives the settings dialog: proxy mode, HTTP proxy host and port, support logging, and an
 * account line with a server-change button. The main constructor shows the user name and active
 * host, then ConfigureUI loads the stored values from UserDefaultsManager into the controls and
 * validates them. While the user types, text-change notifications from the host and port fields
 * run validation, which shows red hints and disables OK while either field is invalid. OK writes
 * the controls back to user defaults and passes the new logging level to the tray program; Cancel
 * closes without saving.
 */
using System;
using System.Text.RegularExpressions;
using AppKit;
using Foundation;
using ZentaNor.Login.Contracts.Interfaces;
using ZentaNor.Login.Contracts.Models.Messages;
using mileVioMacTray.Login.ConcreteClasses;
using Serilog;
using Serilog.Events;

namespace mileVioMacTray.Views {
    [Register ("SettingsWindowController")]
    public class SettingsWindowController : NSWindowController, INSTextFieldDelegate {
        mileVioTrayIcon program;
        IEventStream globalEvents;
        /// <summary>
        /// Account label prefix, already ending in " - " or holding the not-logged-in text;
        /// updateAccountInfo reuses it.
        /// </summary>
        string userName;
        /// <summary>
        /// One or more dot-separated labels of 1 to 63 letters, digits or hyphens, none starting or
        /// ending with a hyphen: proxy.local and my-proxy match, while -proxy, proxy. and the empty
        /// string do not.
        /// </summary>
        private static string HOST_REX = @"^([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])(\.([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\-]{0,61}[a-zA-Z0-9]))*$";
        /// <summary>
        /// At least one digit and nothing else, so 8080 matches while 80a and the empty string do
        /// not.
        /// </summary>
        private static string NUMBER_REX = @"^\d+$";

        /// <summary>
        /// Values equal the row indexes of ProxySettingsMatrix, which is how rows are stored and
        /// compared.
        /// </summary>
        public enum ProxySettings : int {
            None = 0,
            AutoProxy = 1,
            HTTPProxy = 2,
        }

        public SettingsWindowController (IntPtr handle) : base (handle) {
        }

        [Export ("initWithCoder:")]
        public SettingsWindowController (NSCoder coder) : base (coder) {
        }

        public SettingsWindowController () : base ("SettingsWindow") {
        }

        /// <summary>
        /// The window is loaded by the base constructor, so Window can be centered before the
        /// outlets are used.
        /// </summary>
        public SettingsWindowController (mileVioTrayIcon program, IEventStream globaleEvents, string userName) : base ("SettingsWindow") {
            Window.Center();
            this.program = program;
            globalEvents = globaleEvents;

            // A user name u1 gives "u1 - " followed by the active host's short name; a null or
            // empty name gives the not-logged-in text.
            if (String.IsNullOrEmpty(userName)) {
                userName = "You are not logged in! - ";
            } else {
                userName += " - ";
            }

            AccountInfo.StringValue = userName + UserDefaultsManager.GetInstance().ActiveHostShortName();
            this.userName = userName;
            ConfigureUI();
        }

        public override void AwakeFromNib() {
            base.AwakeFromNib();
        }

        //strongly typed window accessor
        public new SettingsWindow Window {
            get {
                return (SettingsWindow)base.Window;
            }
        }


        /// <summary>
        /// Fills the controls from user defaults, then validates them and styles the hint fields;
        /// it needs the nib loaded, because every outlet is dereferenced here.
        /// </summary>
        private void ConfigureUI() {
            var proxySettings = UserDefaultsManager.GetInstance().ProxySettings();
            // The stored proxy mode is used as the row index, in column 0.
            ProxySettingsMatrix.SelectCell(proxySettings, 0);

            var portString = UserDefaultsManager.GetInstance().Port().ToString();
            var hostString = UserDefaultsManager.GetInstance().HTTPProxy();
            var supportLogging = UserDefaultsManager.GetInstance().SupportLogging();

            if (!String.IsNullOrEmpty(portString)) {
                PortTextField.StringValue = UserDefaultsManager.GetInstance().Port().ToString();
            }

            if (!String.IsNullOrEmpty(hostString)) {
                HostTextField.StringValue = UserDefaultsManager.GetInstance().HTTPProxy();
            }

            // Called directly so that editability and the hints match the loaded mode and values
            // before the user changes anything.
            ProxySettingsChanged(ProxySettingsMatrix);

            // Column 0 means support logging on and column 1 means off, the same mapping SaveState
            // reads back.
            if (supportLogging == true) {
                SupportLoggingMatrix.SelectCell(0, 0);
            } else {
                SupportLoggingMatrix.SelectCell(0, 1);
            }

            Window.Title = "Settings";

            // Makes this controller the delegate, so edits in these two fields reach
            // ControlTextDidChange.
            PortTextField.Delegate = this;
            HostTextField.Delegate = this;

            // Restricts port keystrokes to digits as they are typed.
            var formatter = new DecimalNumbersFormatter();
            PortTextField.Formatter = formatter;
            PortTextField.FocusRingType = NSFocusRingType.None;
            HostTextField.FocusRingType = NSFocusRingType.None;
            // The views need WantsLayer set so that Layer exists before its border is styled
            // below.
            HostIsNotValidHint.WantsLayer = true;
            PortIsNotValidHint.WantsLayer = true;

            HostIsNotValidHint.Layer.BorderColor = NSColor.Red.CGColor;
            HostIsNotValidHint.Layer.BorderWidth = 1;
            PortIsNotValidHint.Layer.BorderColor = NSColor.Red.CGColor;
            PortIsNotValidHint.Layer.BorderWidth = 1;
        }

        /// <summary>
        /// Formatter that accepts only all-digit or empty text while the user edits the port field.
        /// </summary>
        public class DecimalNumbersFormatter : NSNumberFormatter {

            public override bool IsPartialStringValid(string partialString, out string newString, out NSString error) {
                error = null;

                var regex = new Regex(NUMBER_REX, RegexOptions.Compiled | RegexOptions.IgnoreCase);

                if (regex.IsMatch(partialString)) {
                    newString = partialString;
                    return true;
                }

                // Emptying the field is allowed; ValidatePort then puts 0 in it.
                if (string.IsNullOrEmpty(partialString)) {
                    newString = partialString;
                    return true;
                }

                // Any other input is rejected with the text minus its last character, so typing
                // 80a proposes 80.
                newString = partialString.Remove(partialString.Length - 1);

                return false;
            }
        }

        /// <summary>
        /// Shows or hides the port hint and the red border on the field; OK is enabled only when
        /// this hint and the host hint are both hidden.
        /// </summary>
        private void UpdatePortHint(bool hidden) {
            PortIsNotValidHint.Hidden = hidden;
            PortTextField.WantsLayer = true;
            PortTextField.Layer.BorderColor = hidden ? NSColor.Clear.CGColor : NSColor.Red.CGColor;
            PortTextField.Layer.BorderWidth = 1;
            // For example, a valid port with an invalid host still leaves OK disabled.
            OkButton.Enabled = hidden && HostIsNotValidHint.Hidden;
        }

        /// <summary>
        /// Mirror of UpdatePortHint for the host field, also gating OK on both hints.
        /// </summary>
        private void UpdateHostHint(bool hidden) {
            HostIsNotValidHint.Hidden = hidden;
            HostTextField.WantsLayer = true;
            HostTextField.Layer.BorderColor = hidden ? NSColor.Clear.CGColor : NSColor.Red.CGColor;
            HostTextField.Layer.BorderWidth = 1;
            OkButton.Enabled = hidden && PortIsNotValidHint.Hidden;
        }

        /// <summary>
        /// Writes the proxy row, port, host and logging choice to user defaults and applies the
        /// logging level to the running program.
        /// </summary>
        private void SaveState() {
            var selectedProxyType = (int)ProxySettingsMatrix.SelectedRow;
            UserDefaultsManager.GetInstance().SetProxySettings(selectedProxyType);
            var portString = PortTextField.StringValue;
            var hostString = HostTextField.StringValue;
            var logginLevel = (int)SupportLoggingMatrix.SelectedColumn;

            if (!String.IsNullOrEmpty(portString)) {
                // Parsed as Int64 and narrowed to int; an empty field removes the stored port
                // instead.
                int  port = (int)Int64.Parse(portString);
                UserDefaultsManager.GetInstance().SetPort(port);
            } else {
                UserDefaultsManager.GetInstance().RemovePortFromDefaults();
            }

            if (!String.IsNullOrEmpty(hostString)) {
                UserDefaultsManager.GetInstance().SetHTTPProxy(hostString);
            } else {
                UserDefaultsManager.GetInstance().RemoveHTTPProxyPortFromDefaults();
            }

            // Column 1 (off) maps to Error level; any other column turns support logging on at
            // Debug level.
            if (logginLevel == 1) {
                UserDefaultsManager.GetInstance().SetSupportLogging(false);
                program.LoggingLevelChanged(LogEventLevel.Error);
            } else {
                UserDefaultsManager.GetInstance().SetSupportLogging(true);
                program.LoggingLevelChanged(LogEventLevel.Debug);
            }
        }

        /// <summary>
        /// Shows the new host after the stored prefix, then publishes a logout with a null argument
        /// and a request to show login, and closes settings.
        /// </summary>
        public void updateAccountInfo(string newHost) {
            AccountInfo.StringValue = userName + newHost;
            globalEvents.Push(new LogoutMessage((string)null));
            globalEvents.Push(new ShowLoginMessage());
            Window.Close();
        }

        private void HandleClosedServersPopup(nint value) {
            //intentionally blank for now
        }

        /// <summary>
        /// An empty string fails the pattern, so an empty host shows the hint; length is also
        /// capped at 254 characters.
        /// </summary>
        private void ValidateHost(string hostString) {
            var regex = new Regex(HOST_REX, RegexOptions.IgnoreCase);

            if(regex.IsMatch(hostString) && hostString.Length < 255) {
                UpdateHostHint(true);
            } else {
                UpdateHostHint(false);
            }
        }

        /// <summary>
        /// Parses the field's current text; above 65535 or unparseable shows the hint, anything
        /// else hides it.
        /// </summary>
        private void ValidatePort(string portNumber) {
            if (String.IsNullOrEmpty(portNumber)) {
                // An emptied field is refilled with 0, and the function returns without touching
                // the hints.
                PortTextField.StringValue = "0"; 
                return;
            }

            try {
                var port = Int64.Parse(PortTextField.StringValue);

                // 65535 passes and 65536 shows the hint.
                if (port > 65535) {
                    UpdatePortHint(false);
                } else {
                    UpdatePortHint(true);
                }
            }
            catch (Exception ex) {
                Log.Debug("Filed to parse pot number ex: " + ex);
                UpdatePortHint(false);
            }
        }

        /// <summary>
        /// Tags come from the nib: 1 routes to host validation and 2 to port validation; other tags
        /// are ignored.
        /// </summary>
        [Export("controlTextDidChange:")]
        public virtual void ControlTextDidChange(Foundation.NSNotification obj) {
            var textField = (NSTextField)obj.Object;
            if (textField.Tag == 1) {
                ValidateHost(textField.StringValue);
            } else if (textField.Tag == 2) {
                ValidatePort(textField.StringValue);
            }
        }

        [Outlet]
        NSTextField AccountInfo { get; set; }

        [Outlet]
        NSTextField HostIsNotValidHint { get; set; }

        [Outlet]
        NSTextField HostTextField { get; set; }

        [Outlet]
        NSButton OkButton { get; set; }

        [Outlet]
        NSTextField PortIsNotValidHint { get; set; }

        [Outlet]
        NSTextField PortTextField { get; set; }

        [Outlet]
        NSMatrix ProxySettingsMatrix { get; set; }

        [Outlet]
        NSMatrix SupportLoggingMatrix { get; set; }

        [Action("CancelPressed:")]
        void CancelPressed(AppKit.NSButton sender) {
            Window.Close();
        }

        [Action("ChangeServerPressed:")]
        void ChangeServerPressed(AppKit.NSButton sender) {
            // The chooser gets this controller and is shown as a sheet on the settings window at
            // pop-up menu level; its end code goes to HandleClosedServersPopup.
            var chooseServerController = new mileVioMacTray.Views.Settings.ChooseServer.ChooseServerWindowController(this);
            var action = new Action<nint>(HandleClosedServersPopup);
            chooseServerController.NSWindow.Level = NSWindowLevel.PopUpMenu;
            Window.BeginSheet(chooseServerController.NSWindow, action);
        }

        [Action("OkPressed:")]
        void OkPressed(AppKit.NSButton sender) {
            // Saves before closing, so the values read come from the still-loaded controls.
            SaveState();
            Window.Close();
        }

        [Action("ProxySettingsChanged:")]
        void ProxySettingsChanged(AppKit.NSMatrix sender) {
            var proxyType = (int)sender.SelectedRow;

            if(proxyType == (int)ProxySettings.HTTPProxy) {
                HostTextField.Editable = true;
                PortTextField.Editable = true;
                HostTextField.Enabled = true;
                PortTextField.Enabled = true;

                ValidatePort(PortTextField.StringValue);
                ValidateHost(HostTextField.StringValue);
            } else {
                HostTextField.Editable = false;
                PortTextField.Editable = false;
                HostTextField.Enabled = false;
                PortTextField.Enabled = false;
                UpdatePortHint(true);
                UpdateHostHint(true);
            }
        }

        /// <summary>
        /// Disposes each outlet and clears its reference; the null checks let it run more than
        /// once.
        /// </summary>
        void ReleaseDesignerOutlets() {
            if (AccountInfo != null) {
                AccountInfo.Dispose();
                AccountInfo = null;
            }

            if (HostIsNotValidHint != null) {
                HostIsNotValidHint.Dispose();
                HostIsNotValidHint = null;
            }

            if (HostTextField != null) {
                HostTextField.Dispose();
                HostTextField = null;
            }

            if (PortIsNotValidHint != null) {
                PortIsNotValidHint.Dispose();
                PortIsNotValidHint = null;
            }

            if (PortTextField != null) {
                PortTextField.Dispose();
                PortTextField = null;
            }

            if (ProxySettingsMatrix != null) {
                ProxySettingsMatrix.Dispose();
                ProxySettingsMatrix = null;
            }

            if (SupportLoggingMatrix != null) {
                SupportLoggingMatrix.Dispose();
                SupportLoggingMatrix = null;
            }

            if (OkButton != null) {
                OkButton.Dispose();
                OkButton = null;
            }
        }
        
    }
}
