/*
 * Starts Cocoa, makes AppDelegate the application's delegate, and hands control to the run loop.
 */
using AppKit;

namespace Proxy.Mono.Mac.Master
{
	public static class MainClass
	{
		public static void Main(string[] args)
		{
			NSApplication.Init();
			NSApplication.SharedApplication.Delegate = new AppDelegate();
			NSApplication.Main(args);
		}
	}
}
