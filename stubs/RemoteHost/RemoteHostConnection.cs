// Stand-in for the gateway and the remote Windows computer behind it, in process, with no network.
// Opening it plays a remote desktop through the display; the input it receives changes its state
// and is kept, one line per event, for runs and tests to read.
using System;
using System.Collections.Generic;
using System.Drawing;
using Proxy.Mono.ClientSDK.PrxRC;
using Proxy.Mono.ClientSDK.PrxRC.DOSProtocol;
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

		PrxGraphicsDisplay display;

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
			display.SetGraphicsMode(DesktopBounds.Width, DesktopBounds.Height, 4);
			display.SetDesktopClipRegion(DesktopBounds, new List<RECT>(Monitors));
			BitmapFormatEnum format = display.GetBitmapFormat(4);
			foreach (RECT monitor in Monitors)
				display.SetDisplayBitmap(MonitorPixels(monitor), monitor, format);
			display.DefineCursor(ArrowCursorId, ArrowCursor(), false, 1);
			display.SetCurrentCursor(ArrowCursorId);
			display.MoveCursor(PointerPosition.X, PointerPosition.Y, false);
			display.Render();
			display.ScreenComplete();
		}

		// A blue gradient, 4 bytes a pixel with the first unused.
		static byte[] MonitorPixels(RECT Monitor)
		{
			byte[] pixels = new byte[Monitor.Width * Monitor.Height * 4];
			for (int y = 0; y < Monitor.Height; y++)
				for (int x = 0; x < Monitor.Width; x++)
				{
					int i = (y * Monitor.Width + x) * 4;
					pixels[i + 1] = (byte)(x * 255 / Monitor.Width);
					pixels[i + 2] = (byte)(y * 255 / Monitor.Height);
					pixels[i + 3] = 0xC0;
				}
			return pixels;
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
