/*
 * Wraps a native dropdown for a content view: items come with a display member name, selections
 * arrive as events, and the dropdown can be disabled.
 */
using System;
using System.Collections;
using Microsoft.Maui.Controls;

namespace ZentaNor.MileVio.Client.Common.Interfaces
{
    public interface IPlatformDropdownMenuManager : IDisposable
    {
        event EventHandler<object> OnItemSelected;

        void InitializeMenu(ContentView contentView);
        void UpdateDropdownItems(IList dropdownItems, string displayMember);
        void ChangeEnabledState(bool isEnabled);
    }
}
