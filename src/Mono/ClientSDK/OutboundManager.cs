/*
 * Sends the master's mouse and key input to the session connection as raw Windows message numbers.
 * Each On... method chooses the message for its event and passes its other arguments unchanged to
 * the IOutboundChannel given at construction. Nothing is buffered, filtered or reordered, so the
 * channel receives events in the order they are called. Every mouse event except the wheel sends a
 * wheel delta of 0.
 */
using System.Drawing;

namespace Proxy.Mono.ClientSDK.PrxRC
{
	/// <summary>
	/// The session's connection, to which the master's input goes as Windows input messages.
	/// </summary>
	public interface IOutboundChannel
	{
		/// <summary>
		/// The first argument is one of OutboundManager's WM_ values; X and Y arrive exactly as the
		/// caller's Point held them, with no scaling or offset applied here.
		/// </summary>
		void SendMouseInput(uint Message, int Flags, int X, int Y, int WheelDelta);
		void SendKeyInput(uint Message, byte VirtualKey, int RepeatCount, ushort ScanCode);
	}

	/// <summary>
	/// Turns the master's input into the Windows messages that the remote computer injects.
	/// </summary>
	public class OutboundManager
	{
		/// <summary>
		/// These are the numeric values Windows defines for these messages, and they go out
		/// unchanged, so changing any of them changes what the remote side injects.
		/// </summary>
		public const uint WM_KEYDOWN = 0x0100;
		public const uint WM_KEYUP = 0x0101;
		public const uint WM_MOUSEMOVE = 0x0200;
		public const uint WM_LBUTTONDOWN = 0x0201;
		public const uint WM_LBUTTONUP = 0x0202;
		public const uint WM_RBUTTONDOWN = 0x0204;
		public const uint WM_RBUTTONUP = 0x0205;
		public const uint WM_MBUTTONDOWN = 0x0207;
		public const uint WM_MBUTTONUP = 0x0208;
		public const uint WM_MOUSEWHEEL = 0x020A;

		/// <summary>
		/// Every method calls into this channel with no null check, so a null Channel throws a
		/// NullReferenceException at the first event rather than here.
		/// </summary>
		public OutboundManager(IOutboundChannel Channel)
		{
			channel = Channel;
		}

		public void OnMouseMove(int Flags, Point Position)
		{
			channel.SendMouseInput(WM_MOUSEMOVE, Flags, Position.X, Position.Y, 0);
		}

		public void OnLButtonDown(int Flags, Point Position)
		{
			channel.SendMouseInput(WM_LBUTTONDOWN, Flags, Position.X, Position.Y, 0);
		}

		public void OnLButtonUp(int Flags, Point Position)
		{
			channel.SendMouseInput(WM_LBUTTONUP, Flags, Position.X, Position.Y, 0);
		}

		public void OnRButtonDown(int Flags, Point Position)
		{
			channel.SendMouseInput(WM_RBUTTONDOWN, Flags, Position.X, Position.Y, 0);
		}

		public void OnRButtonUp(int Flags, Point Position)
		{
			channel.SendMouseInput(WM_RBUTTONUP, Flags, Position.X, Position.Y, 0);
		}

		public void OnMButtonDown(int Flags, Point Position)
		{
			channel.SendMouseInput(WM_MBUTTONDOWN, Flags, Position.X, Position.Y, 0);
		}

		public void OnMButtonUp(int Flags, Point Position)
		{
			channel.SendMouseInput(WM_MBUTTONUP, Flags, Position.X, Position.Y, 0);
		}

		public void OnMouseWheel(int Flags, Point Position, int Delta)
		{
			// This is the only call with a nonzero last argument, and Delta passes through with no
			// scaling.
			channel.SendMouseInput(WM_MOUSEWHEEL, Flags, Position.X, Position.Y, Delta);
		}

		public void OnKeyDown(byte VirtualKey, int RepeatCount, ushort ScanCode)
		{
			channel.SendKeyInput(WM_KEYDOWN, VirtualKey, RepeatCount, ScanCode);
		}

		public void OnKeyUp(byte VirtualKey, int RepeatCount, ushort ScanCode)
		{
			channel.SendKeyInput(WM_KEYUP, VirtualKey, RepeatCount, ScanCode);
		}

		IOutboundChannel channel;
	}
}
