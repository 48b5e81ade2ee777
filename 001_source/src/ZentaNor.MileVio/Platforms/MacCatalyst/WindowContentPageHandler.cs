using Microsoft.Maui.Handlers;
using ZentaNor.MileVio.Client.UI.Views;
using System;

namespace ZentaNor.MileVio.Client.Platforms.MacCatalyst
{
    /// <summary>
    /// MacCatalyst handler of <see cref="WindowContentPage"/>: once the page is loaded in its window, sets up the
    /// platform window (size, limits, title, place) and brings it to the front.
    /// </summary>
    /// <seealso cref="Microsoft.Maui.Handlers.PageHandler" />
    public class WindowContentPageHandler : PageHandler
    {
        /// <summary>
        /// Connects the handler to the page.
        /// </summary>
        /// <param name="platformView">The platform view of the page.</param>
        protected override void ConnectHandler(Microsoft.Maui.Platform.ContentView platformView)
        {
            // The base handler is connected first, then the page subscribes to Loaded.
            base.ConnectHandler(platformView);

            ((WindowContentPage)VirtualView).Loaded += PageLoaded;
        }

        /// <summary>
        /// This runs once per page. It unsubscribes at once, so a later Loaded does not resize or
        /// move the window again.
        /// </summary>
        private static void PageLoaded(object? sender, EventArgs e)
        {
            var page = (WindowContentPage)sender!;
            page.Loaded -= PageLoaded;

            var platformWindowWrapper = page.PlatformWindowWrapper;
            platformWindowWrapper.Initialize(page.Window);
            platformWindowWrapper.TryAttachToPlatformWindow();
            // The window is configured (size, limits, title) before centering, so centering uses
            // the final size. Activation comes last.
            platformWindowWrapper.ConfigurePlatformWindowForShowing();
            platformWindowWrapper.MoveWindowToCenterOfScreen();
            platformWindowWrapper.ActivateWindow();
        }
    }
}
