/*
 * Runs a sheet where the user picks a server from a pop-up list built from the hosts array in user
 * defaults. On OK it saves the chosen host and its short name as active and tells the parent
 * settings controller. Each host entry is a dictionary whose first key is the host name and whose
 * value under that key is the short name. HostsDictionary maps pop-up positions to these entries,
 * and every lookup depends on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using Foundation;
using mileVioMacTray.Login.ConcreteClasses;

namespace mileVioMacTray.Views.Settings.ChooseServer
{
    [Register("ChooseServerWindowController")]
    public class ChooseServerWindowController : NSWindowController
    {
        private SettingsWindowController ParentController;
        
                public ChooseServerWindowController(IntPtr handle) : base(handle)
        {
        }
        
                [Export("initWithCoder:")]
        public ChooseServerWindowController(NSCoder coder) : base(coder)
        {
        }
        
                /// <summary>
                /// GetFinalHostNamesList fills HostsDictionary, so it must run before
                /// GetIndexOfCurrentHost. AddItems must also run before SelectItem so the chosen
                /// index exists.
                /// </summary>
                public ChooseServerWindowController(SettingsWindowController parentController) : base ("ChooseServerWindow")
        {
            Window.Center();
            
            ParentController = parentController;

            HostPopUp.AddItems(GetFinalHostNamesList());
            HostPopUp.SelectItem(HostPopUp.ItemAtIndex(GetIndexOfCurrentHost()));
        }
        
                
        public override void AwakeFromNib ()
        {
            base.AwakeFromNib ();
        }
        
                /// <summary>
                /// Typed view of the inherited window, cast to ChooseServerWindow.
                /// </summary>
                public ChooseServerWindow NSWindow { get {return (ChooseServerWindow)base.Window; } }
        /// <summary>
        /// Keyed by pop-up position. It is filled once, because Dictionary.Add throws on a repeated
        /// key if the list is built twice.
        /// </summary>
        private Dictionary<int, NSDictionary> HostsDictionary = new Dictionary<int, NSDictionary>();

        [Outlet]
        NSPopUpButton HostPopUp { get; set; }
        
        #region private functions

        /// <summary>
        /// Returns the first key of the entry at that position. A position missing from the
        /// dictionary, such as -1 when nothing is selected, falls back to the active host.
        /// </summary>
        string GetCurrentHostbyIndex(int index)
        {
            NSDictionary nsDictionary = null;
            bool isHostSelectCorrect = HostsDictionary.TryGetValue(index, out nsDictionary);
            if (!isHostSelectCorrect)
            {
                //use current 
                return UserDefaultsManager.GetInstance().ActiveHost();
            }
            return nsDictionary.Keys[0].ToString();
        }
        /// <summary>
        /// Reads the short name stored under the entry's first key, which is the host name.
        /// </summary>
        string GetCurrentHostShortNameByIndex(int index)
        {
            NSDictionary nsDictionary = null;
            bool isHostSelectCorrect = HostsDictionary.TryGetValue(index, out nsDictionary);
            if (!isHostSelectCorrect)
            {
                //use current 
                UserDefaultsManager.GetInstance().ActiveHost();
            }
            var abrev = nsDictionary.ValueForKey((NSString)nsDictionary.Keys[0]);
            return abrev.ToString();
        }
        
                /// <summary>
                /// If no entry's keys contain the active host, FirstOrDefault yields a default pair
                /// whose Key is 0, so the first item gets selected.
                /// </summary>
                int GetIndexOfCurrentHost()
        {
            string currentHost = UserDefaultsManager.GetInstance().ActiveHost();
            return HostsDictionary.Where( k => k.Value.Keys.Any( v => (string)(NSString)v == currentHost ) ).FirstOrDefault().Key;
        }
        
                /// <summary>
                /// Each label reads "short (host)"; for example, an entry {"hostA": "A"} becomes "A
                /// (hostA)".
                /// </summary>
                string[] GetFinalHostNamesList()
        {
            var hostsArray = UserDefaultsManager.GetInstance().HostsArray();
            
            for (int index = 0; index < hostsArray.Length; index++)
             {
                 NSDictionary item = (NSDictionary)hostsArray.GetValue(index);
                 HostsDictionary.Add(index, item);
             }
            
                        List<string> hostsList = new List<string>();
            foreach (var item in HostsDictionary)
            {
                NSString key = (NSString)item.Value.Keys[0];
                NSString value = (NSString)item.Value.ValueForKey(key);
                
                hostsList.Add((String)value+ " ("+(String)key+")");
            }
            
            return hostsList.ToArray();
        }
        #endregion

        /// <summary>
        /// Ends the sheet, hides the window and closes it. OkPressed also calls this to finish.
        /// </summary>
        [Action("CancellPressed:")]
        void CancellPressed (NSButton sender)
        {
            Window.EndSheet(this.Window);
            Window.OrderOut(this);
            Window.Close();
        }

        [Action("OkPressed:")]
        void OkPressed (NSButton sender)
        {
            int indexOfSelectedHost = (int)HostPopUp.IndexOfSelectedItem;
            var currentHostName = GetCurrentHostbyIndex(indexOfSelectedHost);
            
            var currnetDefaultsHost = UserDefaultsManager.GetInstance().ActiveHost();
            // Defaults change and the parent refreshes only when a different host was picked.
            // Otherwise the sheet just closes.
            if (currentHostName != currnetDefaultsHost)
            {
                var hostShortName = GetCurrentHostShortNameByIndex(indexOfSelectedHost);
                UserDefaultsManager.GetInstance().SetActiveHost(currentHostName);
                UserDefaultsManager.GetInstance().SetActiveHostShortName(hostShortName);
                
                ParentController.updateAccountInfo(hostShortName);
            }
            CancellPressed(sender);
        }

        /// <summary>
        /// Disposes the pop-up outlet and nulls it so the released native object is not reached
        /// again.
        /// </summary>
        void ReleaseDesignerOutlets ()
        {
            if (HostPopUp != null)
            {
                HostPopUp.Dispose();
                HostPopUp = null;
            }
        }
    }
}
