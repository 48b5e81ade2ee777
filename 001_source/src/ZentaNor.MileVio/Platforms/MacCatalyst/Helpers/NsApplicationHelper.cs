using System;
using ObjCRuntime;
using ZentaNor.MileVio.Common.Platforms.MacCatalyst;

namespace ZentaNor.MileVio.Client.Platforms.MacCatalyst.Helpers
{
    /// <summary>
    /// Reaches the AppKit application of the MacCatalyst app through the Objective-C runtime.
    /// </summary>
    public static class NsApplicationHelper
    {
        /// <summary>
        /// Gets the shared NSApplication ([NSApplication sharedApplication]).
        /// </summary>
        /// <returns>Handle of the shared application.</returns>
        public static IntPtr GetSharedApplicationHandle() =>
            NativeMethods.IntPtrObjcMsgSend(Class.GetHandle("NSApplication"), Selector.GetHandle("sharedApplication"));

        /// <summary>
        /// Gets the AppKit delegate of the shared NSApplication, which hosts each UIWindow in an NSWindow (_hostWindowForUIWindow:).
        /// </summary>
        /// <returns>Handle of the application delegate.</returns>
        public static IntPtr GetSharedApplicationDelegateHandle() =>
            NativeMethods.IntPtrObjcMsgSend(GetSharedApplicationHandle(), Selector.GetHandle("delegate"));
    }
}
