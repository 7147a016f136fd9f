using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using CoreGraphics;
using Proxy.Mono.ClientSDK.PrxRC;
using Proxy.Mono.Master.CommonMaster;
using RemoteHost;

namespace Proxy.Mono.Mac.Master
{
	/// <summary>
	/// A session's window: the remote screen in a scroll view, fed by the session's connection,
	/// and the master's input sent back through it.
	/// </summary>
	public class RemoteControlConnectionWindowController : NSWindowController, IProxyGraphicsContainer
	{
		PrxGraphicsDisplayMac display;
		bool fitToWindow;

		public RemoteControlConnectionWindowController(RemoteControlSessionInfo Session)
			: base(new NSWindow(new CGRect(0, 0, 1024, 768), NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable | NSWindowStyle.Resizable, NSBackingStore.Buffered, false))
		{
			Window.Title = Session.Hostname;
			View = new RemoteControlConnectionView(new CGRect(0, 0, 1024, 768));
			NSScrollView scrollView = new NSScrollView(new CGRect(0, 0, 1024, 768));
			scrollView.DocumentView = View;
			Window.ContentView = scrollView;
			Window.MakeFirstResponder(View);
			Window.WillClose += OnWillClose;

			// The view hands its layer to the display before the connection starts drawing.
			display = new PrxGraphicsDisplayMac(this);
			View.Display = display;
			Connection = RemoteHostConnection.Open(Session.GatewayAddress, Session.GatewayPort, Session.Hostname, Session.Username, display);
			View.OutboundManager = new OutboundManager(Connection);
		}

		public RemoteControlConnectionView View { get; }

		public RemoteHostConnection Connection { get; }

		/// <summary>
		/// The remote monitors, in desktop coordinates.
		/// </summary>
		public List<CGRect> Desktop { get; private set; }

		public void SetContentSize(int Width, int Height)
		{
			View.Frame = new CGRect(0, 0, Width, Height);
			View.SetDesktopSize(new CGSize(Width, Height));
		}

		public void SetMonitorRects(List<CGRect> MonitorRects)
		{
			// The first rect is the whole desktop, which is not a monitor.
			Desktop = MonitorRects.Skip(1).ToList();
		}

		public void ToggleFitToWindow()
		{
			fitToWindow = !fitToWindow;
			View.FitToWindow = fitToWindow;
		}

		void OnWillClose(object sender, EventArgs e)
		{
			View.Cleanup();
			View.Display = null;
			display.Dispose();
			Connection.Close();
		}
	}
}
