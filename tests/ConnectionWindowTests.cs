using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;
using Proxy.Mono.ClientSDK.PrxRC;
using Proxy.Mono.Mac.Master;
using RemoteHost;
using Xunit;

namespace Master.Tests
{
	/// <summary>
	/// A session opened from the main window: the remote host stand-in plays a 2304x1024 desktop,
	/// monitors 1280x1024 and 1024x768 side by side, and the window shows its lower 768 rows.
	/// </summary>
	public class ConnectionWindowTests
	{
		RemoteControlConnectionWindowController session = TestProgram.OpenSession();

		RCLayer Layer => (RCLayer)session.View.Layer;
		List<string> Received => session.Connection.ReceivedInput;

		void Send(NSEventType Type, CGPoint Point) => session.Window.SendEvent(TestProgram.Mouse(Type, Point));

		[Fact]
		public void RemoteDesktopAndPointerReachTheView()
		{
			Assert.Equal("recording-2026-12-05", session.Window.Title);
			Assert.Equal(new CGSize(2304, 1024), session.View.Frame.Size);
			Assert.Equal(new[] { new CGRect(0, 0, 1280, 1024), new CGRect(1280, 0, 1024, 768) }, session.Desktop);
			// The second monitor's bitmap, flipped to the layer's bottom-up space.
			Assert.Contains(new CGRect(1280, 256, 1024, 768), Layer.NeedsDisplayRects);
			// The 320x240 JPEG tile at (80,80), sized from the JPEG itself.
			Assert.Contains(new CGRect(80, 704, 320, 240), Layer.NeedsDisplayRects);
			// The 32x32 arrow's tip at the pointer (640,512): the frame's Y counts up from the bottom.
			Assert.Contains(new CGRect(640, 480, 32, 32), Layer.NeedsDisplayRects);
			Assert.Contains(Layer.LastDisplayCalls, c => c.StartsWith("DrawImage {X=640,Y=480,Width=32,Height=32}"));

			// A new monitor layout replaces the clip rather than narrowing the last one.
			PrxGraphicsDisplayMac display = session.View.Display;
			display.SetDesktopClipRegion(RemoteHostConnection.DesktopBounds, new List<SSP2007Protocol.RECT> { RemoteHostConnection.Monitors[0] });
			display.SetDesktopClipRegion(RemoteHostConnection.DesktopBounds, RemoteHostConnection.Monitors.ToList());
			Assert.Equal(new CGRect(0, 0, 2304, 1024), display.OffscreenContext.GetClipBoundingBox());
		}

		[Fact]
		public void ClicksReachTheRemoteOnlyOnAMonitor()
		{
			Received.Clear();
			TestProgram.Click(session.Window, new CGPoint(100, 700));
			Assert.Equal(new[] { "WM_LBUTTONDOWN flags=0 at 100,324", "WM_LBUTTONUP flags=0 at 100,324" }, Received);
			Assert.Equal(new Point(100, 324), session.Connection.PointerPosition);

			// Scrolled right, window x 500 is desktop x 1500; desktop y 900 lies below the second monitor.
			((NSScrollView)session.Window.ContentView).ContentView.ScrollToPoint(new CGPoint(1000, 0));
			Received.Clear();
			Send(NSEventType.MouseMoved, new CGPoint(500, 124));
			Assert.Same(NSCursor.OperationNotAllowedCursor, NSCursor.CurrentCursor);
			TestProgram.Click(session.Window, new CGPoint(500, 124));
			Assert.Empty(Received);

			Send(NSEventType.MouseMoved, new CGPoint(500, 500));
			Assert.NotSame(NSCursor.OperationNotAllowedCursor, NSCursor.CurrentCursor);
			Assert.Equal(new[] { "WM_MOUSEMOVE flags=0 at 1500,524" }, Received);
		}

		[Fact]
		public void MiddleButtonAndWheelAreForwarded()
		{
			Received.Clear();
			Send(NSEventType.OtherMouseDown, new CGPoint(10, 10));
			Send(NSEventType.OtherMouseUp, new CGPoint(10, 10));
			session.Window.SendEvent(NSEvent.ScrollWheelEvent(new CGPoint(10, 10), session.Window.WindowNumber, 0.1f, false));
			Assert.Equal(new[] { "WM_MBUTTONDOWN flags=0 at 10,1014", "WM_MBUTTONUP flags=0 at 10,1014", "WM_MOUSEWHEEL flags=0 at 10,1014 delta=120" }, Received);
			// The first monitor scrolls 40 rows: its top 984 rows move down and the top strip is sent anew.
			Assert.Equal(new[] { new CGRect(0, 0, 1280, 984), new CGRect(0, 984, 1280, 40) }, Layer.NeedsDisplayRects.TakeLast(2));

			// With no outbound manager the wheel has nowhere to go.
			session.View.OutboundManager = null;
			session.Window.SendEvent(NSEvent.ScrollWheelEvent(new CGPoint(10, 10), session.Window.WindowNumber, 0.1f, false));
			Assert.Equal(3, Received.Count);
		}

		[Fact]
		public void ViewOnlySendsNothing()
		{
			TestProgram.Menu("Connection", "View Only");
			Received.Clear();
			TestProgram.Click(session.Window, new CGPoint(100, 700));
			session.Window.SendEvent(NSEvent.KeyEvent(NSEventType.KeyDown, new CGPoint(0, 0), 0, 0, 0, null, "a", "a", false, 0));
			Assert.Empty(Received);
			Assert.Same(NSCursor.OperationNotAllowedCursor, session.View.CursorRects.Single().Cursor);
		}

		[Fact]
		public void FitToWindowSizesTheViewToTheWindow()
		{
			TestProgram.Menu("Connection", "Fit to Window");
			Assert.Equal(new CGRect(0, 0, 1024, 768), session.View.Frame);
		}

		[Fact]
		public void ShiftDragPastTheEdgeScrollsUntilShiftIsReleased()
		{
			NSClipView clip = ((NSScrollView)session.Window.ContentView).ContentView;
			Send(NSEventType.LeftMouseDown, new CGPoint(1000, 700));
			session.Window.SendEvent(TestProgram.Mouse(NSEventType.LeftMouseDragged, new CGPoint(1100, 700), 1, NSEventModifierMask.ShiftKeyMask));
			Assert.Equal(76, (int)clip.Bounds.X);

			// The timer goes on scrolling while the pointer rests past the edge.
			NSRunLoop.Current.RunUntil(NSDate.Now.AddSeconds(0.25));
			int scrolled = (int)clip.Bounds.X;
			Assert.True(scrolled > 76);
			session.Window.SendEvent(NSEvent.KeyEvent(NSEventType.FlagsChanged, new CGPoint(0, 0), 0, 0, 0, null, "", "", false, 0x38));
			NSRunLoop.Current.RunUntil(NSDate.Now.AddSeconds(0.25));
			Assert.Equal(scrolled, (int)clip.Bounds.X);
		}

		[Fact]
		public void ShapeChangeKeepsTheHotspotOnItsScreenSpot()
		{
			CGImage mask = CGImage.CreateMask(32, 32, 1, 1, 4, new CGDataProvider(new byte[128], 0, 128), null, false);
			CGImage image = new CGImage(32, 32, 8, 32, 128, CGColorSpace.CreateDeviceRGB(), CGBitmapFlags.NoneSkipLast,
				new CGDataProvider(new byte[4096], 0, 4096), null, false, CGColorRenderingIntent.Default);
			// The tip was at (640, 512) from the top; a hotspot of (10, 8) moves the frame left 10 and up 8.
			Layer.SetPointer(new CGPoint(640, 512), true, mask, image, 10, 8);
			Assert.Equal(new CGRect(630, 488, 32, 32), Layer.NeedsDisplayRects.Last());
		}

		[Fact]
		public void TextConsoleSizesTheContentFromTheFont()
		{
			session.Connection.ShowTextConsole("C:\\>dir");
			// 80 columns of Courier 12 (7.2 wide) by 25 rows of 12 + 1 points.
			Assert.Equal(new CGSize(576, 325), session.View.Frame.Size);
			Assert.Equal(new CGRect(0, 0, 576, 325), Layer.NeedsDisplayRects.Last());
			Assert.Contains("DrawText \"C:\\>dir", session.View.Display.OffscreenContext.Calls.Last(c => c.StartsWith("DrawText \"C:")));
		}

		[Fact]
		public void DisplayRejectsBitmapsAndCursorsThatDoNotFitTheirData()
		{
			PrxGraphicsDisplayMac display = session.View.Display;
			SSP2007Protocol.RECT rect = new SSP2007Protocol.RECT(0, 0, 10, 10);
			// A 16-bit session is sent 4-byte pixels, as a 32-bit one is; a buffer a byte short is rejected.
			display.SetDisplayBitmap(new byte[400], rect, display.GetBitmapFormat(2));
			Assert.StartsWith("DrawImage {X=0,Y=0,Width=10,Height=10}", display.OffscreenContext.Calls.Last());
			Assert.ThrowsAny<Exception>(() => display.SetDisplayBitmap(new byte[399], rect, display.GetBitmapFormat(4)));

			// A 16-pixel row needs 2 mask bytes: the shape is dropped and the arrow stays in use.
			display.DefineCursor(1, new SSP2007Protocol.CURSORSHAPE16 { csWidth = 16, csHeight = 16, csHotX = 8, csMaskWidthBytes = 1, csBitsPixel = 32, csBits = new byte[2048] }, false, 2);
			display.SetCurrentCursor(1);
			Assert.Equal(new CGRect(640, 480, 32, 32), Layer.NeedsDisplayRects.Last());
		}

		[Fact]
		public void ClosingTheWindowStopsTheSession()
		{
			session.Window.Close();
			Assert.Null(session.View.Display);
			// With no display there is no monitor to click or scroll on.
			Received.Clear();
			session.View.MouseDown(TestProgram.Mouse(NSEventType.LeftMouseDown, new CGPoint(100, 700)));
			session.View.ScrollWheel(NSEvent.ScrollWheelEvent(new CGPoint(100, 700), session.Window.WindowNumber, 0.1f, false));
			Assert.Empty(Received);
			Assert.Empty(session.View.TrackingAreas());
			session.Connection.ShowTextConsole("ignored");
			Assert.NotEqual(new CGSize(576, 325), session.View.Frame.Size);
		}

		[Fact]
		public void OutboundManagerSendsWindowsInputMessages()
		{
			OutboundManager outbound = session.View.OutboundManager;
			Received.Clear();
			outbound.OnRButtonDown(0, new Point(5, 6));
			outbound.OnMouseWheel(0, new Point(5, 6), -120);
			outbound.OnKeyDown(0x41, 1, 0x1E);
			Assert.Equal(new[] { "WM_RBUTTONDOWN flags=0 at 5,6", "WM_MOUSEWHEEL flags=0 at 5,6 delta=-120", "WM_KEYDOWN vk=0x41 repeat=1 scan=0x001E" }, Received);
			Assert.Contains(OutboundManager.WM_RBUTTONDOWN, session.Connection.ButtonsHeld);
			Assert.Contains((byte)0x41, session.Connection.KeysHeld);
		}
	}
}
