// Stand-in for the gateway and the remote Windows computer behind it, in process, with no network.
// Opening it plays a remote desktop through the display; the input it receives changes its state
// and is kept, one line per event, for runs and tests to read. A wheel over the first monitor
// scrolls that monitor's content, as a remote window would.
using System;
using System.Collections.Generic;
using System.Drawing;
using Proxy.Mono.ClientSDK.PrxRC;
using Proxy.Mono.ClientSDK.PrxRC.DOSProtocol;
using SkiaSharp;
using static Proxy.Mono.ClientSDK.PrxRC.SSP2007Protocol;

namespace RemoteHost
{
	public class RemoteHostConnection : IOutboundChannel
	{
		const int ArrowCursorId = 1;
		const int ArrowSize = 32;

		// Two monitors of different heights side by side: the desktop's lower right lies on neither.
		public static readonly RECT DesktopBounds = new RECT(0, 0, 2304, 1024);
		public static readonly RECT[] Monitors = { new RECT(0, 0, 1280, 1024), new RECT(1280, 0, 2304, 768) };
		// A picture on the first monitor, sent as a JPEG tile.
		public static readonly RECT PictureArea = new RECT(80, 80, 400, 320);

		PrxGraphicsDisplay display;
		// The content row shown at the first monitor's top; the wheel scrolls it.
		int firstMonitorContentTop;

		RemoteHostConnection(string GatewayAddress, int GatewayPort, string Hostname, string Username, PrxGraphicsDisplay Display)
		{
			this.GatewayAddress = GatewayAddress;
			this.GatewayPort = GatewayPort;
			this.Hostname = Hostname;
			this.Username = Username;
			display = Display;
		}

		public string GatewayAddress { get; }
		public int GatewayPort { get; }
		public string Hostname { get; }
		public string Username { get; }
		public Point PointerPosition { get; private set; } = new Point(640, 512);
		public HashSet<uint> ButtonsHeld { get; } = new HashSet<uint>();
		public HashSet<byte> KeysHeld { get; } = new HashSet<byte>();

		/// <summary>One readable line per input event received, in order.</summary>
		public List<string> ReceivedInput { get; } = new List<string>();

		/// <summary>Connects to the host and plays its desktop through the display.</summary>
		public static RemoteHostConnection Open(string GatewayAddress, int GatewayPort, string Hostname, string Username, PrxGraphicsDisplay Display)
		{
			RemoteHostConnection connection = new RemoteHostConnection(GatewayAddress, GatewayPort, Hostname, Username, Display);
			connection.PlayDesktop();
			return connection;
		}

		void PlayDesktop()
		{
			// The first full screen is drawn in one pass: rendering resumes before the Render that
			// ends it, and resuming puts the pointer back.
			display.DisableRender();
			display.SetGraphicsMode(DesktopBounds.Width, DesktopBounds.Height, 4);
			display.SetDesktopClipRegion(DesktopBounds, new List<RECT>(Monitors));
			BitmapFormatEnum format = display.GetBitmapFormat(4);
			foreach (RECT monitor in Monitors)
				display.SetDisplayBitmap(MonitorPixels(monitor, monitor, 0), monitor, format);
			display.SetDisplayJPEG(PictureJPEG(), PictureArea);
			display.DefineCursor(ArrowCursorId, ArrowCursor(), false, 1);
			display.SetCurrentCursor(ArrowCursorId);
			display.MoveCursor(PointerPosition.X, PointerPosition.Y, false);
			display.EnableRender();
			display.Render();
			display.ScreenComplete();
		}

		// A blue gradient over a monitor's content, whose row ContentTop is at the monitor's top;
		// the pixels of Area, 4 bytes a pixel with the first unused.
		static byte[] MonitorPixels(RECT Monitor, RECT Area, int ContentTop)
		{
			byte[] pixels = new byte[Area.Width * Area.Height * 4];
			for (int y = 0; y < Area.Height; y++)
				for (int x = 0; x < Area.Width; x++)
				{
					int i = (y * Area.Width + x) * 4;
					pixels[i + 1] = (byte)((Area.Left - Monitor.Left + x) * 255 / Monitor.Width);
					pixels[i + 2] = (byte)((Area.Top - Monitor.Top + ContentTop + y) * 255 / Monitor.Height);
					pixels[i + 3] = 0xC0;
				}
			return pixels;
		}

		// Rings around the picture's centre, encoded as a JPEG.
		static byte[] PictureJPEG()
		{
			int width = PictureArea.Width, height = PictureArea.Height;
			SKColor[] pixels = new SKColor[width * height];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					double distance = Math.Sqrt((x - width / 2) * (x - width / 2) + (y - height / 2) * (y - height / 2));
					byte shade = (byte)(distance * 6);
					pixels[y * width + x] = new SKColor(shade, 0x60, (byte)(255 - shade));
				}
			using (SKBitmap picture = new SKBitmap(width, height))
			{
				picture.Pixels = pixels;
				using (SKData jpeg = picture.Encode(SKEncodedImageFormat.Jpeg, 90))
					return jpeg.ToArray();
			}
		}

		// An arrow with its hotspot at the tip: AND mask (0 where the arrow is) then 32-bit colour,
		// black edge and white inside.
		static CURSORSHAPE16 ArrowCursor()
		{
			const int maskWidthBytes = ArrowSize / 8;
			const int maskLength = maskWidthBytes * ArrowSize;
			byte[] bits = new byte[maskLength + ArrowSize * ArrowSize * 4];
			for (int y = 0; y < ArrowSize; y++)
				for (int x = 0; x < ArrowSize; x++)
				{
					bool inArrow = y < 20 && x <= y / 2;
					if (!inArrow)
					{
						bits[y * maskWidthBytes + x / 8] |= (byte)(0x80 >> (x % 8));
						continue;
					}
					bool edge = x == 0 || x == y / 2 || y == 19;
					byte shade = edge ? (byte)0 : (byte)0xFF;
					int i = maskLength + (y * ArrowSize + x) * 4;
					bits[i] = bits[i + 1] = bits[i + 2] = shade;
				}
			return new CURSORSHAPE16 { csHotX = 0, csHotY = 0, csWidth = ArrowSize, csHeight = ArrowSize, csMaskWidthBytes = maskWidthBytes, csBitsPixel = 32, csBits = bits };
		}

		/// <summary>
		/// Switches the host to a text console of 25 rows of 80 columns showing Lines.
		/// </summary>
		public void ShowTextConsole(params string[] Lines)
		{
			if (display == null)
				return;
			const int rows = 25, columns = 80;
			CHARATTR[] screen = new CHARATTR[rows * columns];
			for (int i = 0; i < screen.Length; i++)
			{
				int row = i / columns, column = i % columns;
				char ch = row < Lines.Length && column < Lines[row].Length ? Lines[row][column] : ' ';
				// Light grey on black.
				screen[i] = new CHARATTR { ch = (byte)ch, attr = 0x07 };
			}
			display.SetTextMode(rows, columns);
			display.SetTextScreenData(screen);
			display.Render();
		}

		public void SendMouseInput(uint Message, int Flags, int X, int Y, int WheelDelta)
		{
			PointerPosition = new Point(X, Y);
			string name;
			switch (Message)
			{
				case OutboundManager.WM_MOUSEMOVE: name = "WM_MOUSEMOVE"; break;
				case OutboundManager.WM_LBUTTONDOWN: name = "WM_LBUTTONDOWN"; break;
				case OutboundManager.WM_LBUTTONUP: name = "WM_LBUTTONUP"; break;
				case OutboundManager.WM_RBUTTONDOWN: name = "WM_RBUTTONDOWN"; break;
				case OutboundManager.WM_RBUTTONUP: name = "WM_RBUTTONUP"; break;
				case OutboundManager.WM_MBUTTONDOWN: name = "WM_MBUTTONDOWN"; break;
				case OutboundManager.WM_MBUTTONUP: name = "WM_MBUTTONUP"; break;
				case OutboundManager.WM_MOUSEWHEEL: name = "WM_MOUSEWHEEL"; break;
				default: throw new ArgumentException(string.Format("Not a mouse message: 0x{0:X4}", Message));
			}
			// A button's up message is its down message plus one.
			if (name.EndsWith("DOWN"))
				ButtonsHeld.Add(Message);
			else if (name.EndsWith("UP"))
				ButtonsHeld.Remove(Message - 1);
			ReceivedInput.Add(Message == OutboundManager.WM_MOUSEWHEEL
				? string.Format("{0} flags={1} at {2},{3} delta={4}", name, Flags, X, Y, WheelDelta)
				: string.Format("{0} flags={1} at {2},{3}", name, Flags, X, Y));
			RECT first = Monitors[0];
			if (Message == OutboundManager.WM_MOUSEWHEEL && display != null && X >= first.Left && X < first.Right && Y >= first.Top && Y < first.Bottom)
				ScrollFirstMonitor(WheelDelta);
		}

		// 40 rows for each 120 of delta, at most the monitor's height; a positive delta (the wheel
		// turned away from the user) moves the content down and uncovers a strip at the top.
		void ScrollFirstMonitor(int WheelDelta)
		{
			RECT monitor = Monitors[0];
			int distance = Math.Clamp(WheelDelta * 40 / 120, -monitor.Height, monitor.Height);
			if (distance == 0)
				return;
			firstMonitorContentTop -= distance;
			int kept = monitor.Height - Math.Abs(distance);
			if (kept > 0)
			{
				int toTop = monitor.Top + Math.Max(distance, 0);
				display.MoveRect(new POINT { X = monitor.Left, Y = monitor.Top + Math.Max(-distance, 0) }, new RECT(monitor.Left, toTop, monitor.Right, toTop + kept));
			}
			RECT strip = distance > 0 ? new RECT(monitor.Left, monitor.Top, monitor.Right, monitor.Top + distance) : new RECT(monitor.Left, monitor.Top + kept, monitor.Right, monitor.Bottom);
			display.SetDisplayBitmap(MonitorPixels(monitor, strip, firstMonitorContentTop), strip, display.GetBitmapFormat(4));
			display.Render();
		}

		public void SendKeyInput(uint Message, byte VirtualKey, int RepeatCount, ushort ScanCode)
		{
			string name;
			if (Message == OutboundManager.WM_KEYDOWN)
			{
				name = "WM_KEYDOWN";
				KeysHeld.Add(VirtualKey);
			}
			else if (Message == OutboundManager.WM_KEYUP)
			{
				name = "WM_KEYUP";
				KeysHeld.Remove(VirtualKey);
			}
			else
				throw new ArgumentException(string.Format("Not a key message: 0x{0:X4}", Message));
			ReceivedInput.Add(string.Format("{0} vk=0x{1:X2} repeat={2} scan=0x{3:X4}", name, VirtualKey, RepeatCount, ScanCode));
		}

		/// <summary>Disconnects: the display is fed no more.</summary>
		public void Close()
		{
			display = null;
		}
	}
}
