/*
 * Styles the native UITextField behind a MAUI Entry with a rounded, 1-point border, then sets its
 * border color and selects all its text. InitializePlatformManager must run first; the other two
 * methods throw ArgumentNullException until it has.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;
using ZentaNor.MileVio.Client.Common.Interfaces;
using UIKit;
using Foundation;
using ObjCRuntime;

#pragma warning disable CA1416

namespace ZentaNor.MileVio.Client.Platforms.MacCatalyst
{
	public class PlatformEntryManager : IPlatformEntryManager, IDisposable
    {
	    private UITextField? platformEntryControl;

	    public void InitializePlatformManager(Entry entryControl)
	    {
		    // The handler must already exist, and its platform view is cast to UITextField.
		    platformEntryControl = (UITextField) entryControl.Handler!.PlatformView!;
		    
		    platformEntryControl.Layer.CornerRadius = 5;
		    platformEntryControl.Layer.BorderWidth = 1;
	    }

	    public void SetBorderColor(Color borderColor)
	    {
		    if (platformEntryControl == null)
		    {
			    throw new ArgumentNullException(nameof(platformEntryControl));
		    }

		    platformEntryControl.Layer.BorderColor = borderColor.ToCGColor();
	    }

	    public void SelectAllText()
	    {
		    if (platformEntryControl == null)
		    {
			    throw new ArgumentNullException(nameof(platformEntryControl));
		    }

		    // Sends selectAll through performSelector with zero delay, so it runs on a later pass
		    // of the run loop rather than immediately.
		    platformEntryControl.PerformSelector(new Selector("selectAll"), null, 0.0);
	    }
	    
	    public void Dispose()
	    {
		    platformEntryControl = null;
	    }
    }
}

#pragma warning restore CA1416
