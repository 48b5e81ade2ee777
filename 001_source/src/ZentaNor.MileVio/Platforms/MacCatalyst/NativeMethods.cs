using System;
using System.Runtime.InteropServices;
using CoreGraphics;

namespace ZentaNor.MileVio.Common.Platforms.MacCatalyst
{
    /// <summary>
    /// Objective-C runtime calls (objc_msgSend) through which the MacCatalyst app reaches AppKit objects.
    /// Handles of .NET for Mac Catalyst (NativeHandle) convert to <see cref="IntPtr"/> implicitly.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Every declaration below binds the same objc_msgSend. The declared C# signature alone
        /// decides how arguments and the result are marshalled, so it must match the real signature
        /// of the selector sent.
        /// </summary>
        private const string ObjectiveCLibrary = "/usr/lib/libobjc.dylib";

        /// <summary>
        /// NFloat matches CGFloat and nint matches NSInteger. Objective-C BOOL is one byte, hence
        /// the I1 marshalling. A new argument shape needs its own declaration.
        /// </summary>
        private const string MessageSendFunction = "objc_msgSend";

        /// <summary>
        /// Sends a message without arguments that answers an object.
        /// </summary>
        [DllImport(ObjectiveCLibrary, EntryPoint = MessageSendFunction)]
        public static extern IntPtr IntPtrObjcMsgSend(IntPtr receiver, IntPtr selector);

        /// <summary>
        /// Sends a message with an object argument that answers an object.
        /// </summary>
        [DllImport(ObjectiveCLibrary, EntryPoint = MessageSendFunction)]
        public static extern IntPtr IntPtrObjcMsgSendIntPtr(IntPtr receiver, IntPtr selector, IntPtr argument);

        /// <summary>
        /// Sends a message with three object arguments that answers an object.
        /// </summary>
        [DllImport(ObjectiveCLibrary, EntryPoint = MessageSendFunction)]
        public static extern IntPtr IntPtrObjcMsgSendIntPtrIntPtrIntPtr(IntPtr receiver, IntPtr selector, IntPtr argument1, IntPtr argument2, IntPtr argument3);

        /// <summary>
        /// Sends a message with a CGFloat argument that answers an object.
        /// </summary>
        [DllImport(ObjectiveCLibrary, EntryPoint = MessageSendFunction)]
        public static extern IntPtr IntPtrObjcMsgSendNfloat(IntPtr receiver, IntPtr selector, NFloat argument);

        /// <summary>
        /// Sends a message without arguments that answers an NSInteger.
        /// </summary>
        [DllImport(ObjectiveCLibrary, EntryPoint = MessageSendFunction)]
        public static extern nint IntObjcMsgSend(IntPtr receiver, IntPtr selector);

        /// <summary>
        /// Sends a message with a BOOL argument.
        /// </summary>
        [DllImport(ObjectiveCLibrary, EntryPoint = MessageSendFunction)]
        public static extern void VoidObjcMsgSendBool(IntPtr receiver, IntPtr selector, [MarshalAs(UnmanagedType.I1)] bool argument);

        /// <summary>
        /// Sends a message with an object (or NSInteger) argument.
        /// </summary>
        [DllImport(ObjectiveCLibrary, EntryPoint = MessageSendFunction)]
        public static extern void VoidObjcMsgSendIntPtr(IntPtr receiver, IntPtr selector, IntPtr argument);

        /// <summary>
        /// Sends a message with a size argument.
        /// </summary>
        [DllImport(ObjectiveCLibrary, EntryPoint = MessageSendFunction)]
        public static extern void VoidObjcMsgSendCGSize(IntPtr receiver, IntPtr selector, CGSize argument);
    }
}
