/*
 * Receives URLs that the system opens with the application and feeds the first one that contains
 * the order marker into the same argument path used at launch. The constructor registers
 * HandleGetURLEvent for get-URL Apple events. The handler replaces WelteDexShared.args and calls
 * the view controller's initArgs. DidFinishLaunching creates a fresh Config, replacing the one
 * made in Main.
 */
using System;
using AppKit;
using Foundation;
using WelteDex;

namespace WelteDex.osx
{
	[Register("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		public AppDelegate()
		{
			NSAppleEventManager.SharedAppleEventManager.SetEventHandler(this, new ObjCRuntime.Selector("handleGetURLEvent:withReplyEvent:"), AEEventClass.Internet, AEEventID.GetUrl);
		}

		[Export("applicationShouldTerminateAfterLastWindowClosed:")]
		public override bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender)
		{
			return true;
		}

		[Export("handleGetURLEvent:withReplyEvent:")]
        private void HandleGetURLEvent(NSAppleEventDescriptor evt, NSAppleEventDescriptor replyEvent)
        {
            // Apple event descriptor items are indexed from 1, so the loop runs from 1 to
            // NumberOfItems inclusive.
            for (nint i = 1; i <= evt.NumberOfItems; i++)
            {
                NSAppleEventDescriptor descriptor = evt.DescriptorAtIndex(i);
                string link = descriptor.StringValue;
                if (!string.IsNullOrEmpty(link))
                {
                    if (link.Contains("rtudownload"))
                    {
                        try
                        {
                            //process the hash as an argument!
                            WelteDexShared.args = new string[] { link };
                            WelteDexShared.uiWindow.initArgs();
                        }
                        catch (Exception ex)
                        {
                            WelteDexShared.AddMessage(ex.ToString());
                        }
                        // Stops after the first matching link, so each event starts at most one
                        // order.
                        break;
                    }
                }
            }
        }

		public override void DidFinishLaunching(NSNotification notification)
		{
            WelteDexShared.appConfig = new Config();
		}

		public override void WillTerminate(NSNotification notification)
		{
		}
    }
}
