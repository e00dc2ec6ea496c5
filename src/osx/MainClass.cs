/*
 * Sets the shared config and arguments before starting the Cocoa run loop, so the view controller
 * finds them.
 */
using AppKit;
using Foundation;
using WelteDex;

namespace WelteDex.osx
{
	static class MainClass
	{
		//main entry
		static void Main(string[] args)
		{
			NSApplication.Init();
            WelteDexShared.appConfig = new Config();
            WelteDexShared.args = args;
            NSApplication.Main(args);
		}
	}
}
