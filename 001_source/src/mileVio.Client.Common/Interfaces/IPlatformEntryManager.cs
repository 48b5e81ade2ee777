using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace ZentaNor.MileVio.Client.Common.Interfaces
{
    /// <summary>
    /// The platform manager to handle events of entry control.
    /// </summary>
    public interface IPlatformEntryManager : IDisposable
    {
        /// <summary>
        /// Initializes the entry manager with the provided native implementation.
        /// </summary>
        void InitializePlatformManager(Entry entryControl);

        /// <summary>
        /// Sets color to entry border.
        /// </summary>
        void SetBorderColor(Color borderColor);

        /// <summary>
        /// Activates focus on entry control and selects all entry text.
        /// </summary>
        void SelectAllText();
    }
}
