using System;
using System.Collections.Generic;
using System.Linq;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Common.Enums;

namespace ZentaNor.MileVio.Client
{
    /// <summary>
    /// Stands in for the message box window: a line on the console. No button is pressed.
    /// </summary>
    public class ConsoleMessageBoxManager : IMessageBoxManager
    {
        /// <summary>
        /// Button names are printed, but no button action ever runs. A null dictionary throws when
        /// its Keys are read.
        /// </summary>
        public void ShowMessageBox(string title, string messageText, IDictionary<string, Action> messageButtons)
        {
            Console.WriteLine($"{title}: {messageText} [{string.Join("/", messageButtons.Keys)}]");
        }

        public void ShowMessageBox(string title, string messageText, MessageBoxType messageBoxType)
        {
            Console.WriteLine($"{messageBoxType}: {title}: {messageText}");
        }
    }
}
