/*
 * Declares a UI contract for showing a window, an error, or a message with an OK callback.
 */
using System;

namespace mileVioMacTray
{

    public interface IShowMessage 
    {
        void ShowWindow(string title);

        void DisplayError(string title, string message);

        void DisplayMessage(string title, string message, Action methodOnOk);
    }


}
