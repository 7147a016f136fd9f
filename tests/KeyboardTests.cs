using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using Proxy.Mono.Mac.Master;
using Xunit;

namespace Master.Tests
{
	public class KeyboardTests
	{
		/// <summary>
		/// xUnit makes a new instance for every test, so each test starts the program and opens its
		/// own session.
		/// </summary>
		RemoteControlConnectionWindowController session = TestProgram.OpenSession();

		List<string> Received => session.Connection.ReceivedInput;

		void Send(NSEventType Type, ushort Code, NSEventModifierMask Flags = 0)
		{
			// The characters are empty; only the event type, modifier flags and Apple key code
			// vary between calls.
			session.Window.SendEvent(NSEvent.KeyEvent(Type, new CGPoint(0, 0), Flags, 0, session.Window.WindowNumber, null, "", "", false, Code));
		}

		[Fact]
		public void TypedKeyIsSentWithItsVirtualKeyAndScanCode()
		{
			Received.Clear();
			// Apple key code 0 is the A key, expected as Windows virtual key 0x41 with scan code
			// 0x1E.
			Send(NSEventType.KeyDown, 0x00);
			Send(NSEventType.KeyUp, 0x00);
			// Only the press is sent, so only one WM_KEYDOWN line is expected for Delete.
			Send(NSEventType.KeyDown, (ushort)KeyMapper.AppleVirtualKey.kVK_ForwardDelete);
			// An untrusted process gets Help (Insert) only as a release, so the press is sent with it.
			ApplicationServices.ProcessTrusted = false;
			Send(NSEventType.KeyUp, (ushort)KeyMapper.AppleVirtualKey.kVK_Help);
			// Reset before the assertion so that the shared flag is back to trusted for later
			// tests.
			ApplicationServices.ProcessTrusted = true;
			Assert.Equal(new[] {
				"WM_KEYDOWN vk=0x41 repeat=1 scan=0x001E",
				"WM_KEYUP vk=0x41 repeat=1 scan=0x001E",
				"WM_KEYDOWN vk=0x2E repeat=1 scan=0xE053",
				"WM_KEYDOWN vk=0x2D repeat=1 scan=0xE052",
				"WM_KEYUP vk=0x2D repeat=1 scan=0xE052" }, Received);
		}

		[Fact]
		public void ModifierChangesSendOnlyTheModifiersThatChanged()
		{
			Received.Clear();
			// A FlagsChanged event carries the whole modifier mask after the change: Shift alone,
			// then Shift with Command, then none, so the last event releases both keys, Shift
			// first.
			Send(NSEventType.FlagsChanged, (ushort)KeyMapper.AppleVirtualKey.kVK_Shift, NSEventModifierMask.ShiftKeyMask);
			Send(NSEventType.FlagsChanged, (ushort)KeyMapper.AppleVirtualKey.kVK_Command, NSEventModifierMask.ShiftKeyMask | NSEventModifierMask.CommandKeyMask);
			Send(NSEventType.FlagsChanged, (ushort)KeyMapper.AppleVirtualKey.kVK_Command, 0);
			Assert.Equal(new[] {
				"WM_KEYDOWN vk=0x10 repeat=1 scan=0x002A",
				"WM_KEYDOWN vk=0x5B repeat=1 scan=0xE05B",
				"WM_KEYUP vk=0x10 repeat=1 scan=0x002A",
				"WM_KEYUP vk=0x5B repeat=1 scan=0xE05B" }, Received);
		}

		[Fact]
		public void KeystrokeMenuPressesAllKeysThenReleasesThem()
		{
			Received.Clear();
			// Control, Alt and Delete all go down in order before any of them comes up.
			TestProgram.Menu("Connection", "CtrlAltDel");
			Assert.Equal(new[] {
				"WM_KEYDOWN vk=0x11 repeat=1 scan=0x001D",
				"WM_KEYDOWN vk=0x12 repeat=1 scan=0x0038",
				"WM_KEYDOWN vk=0x2E repeat=1 scan=0xE053",
				"WM_KEYUP vk=0x11 repeat=1 scan=0x001D",
				"WM_KEYUP vk=0x12 repeat=1 scan=0x0038",
				"WM_KEYUP vk=0x2E repeat=1 scan=0xE053" }, Received);
		}

		[Fact]
		public void PastedTextIsTypedPlainShiftedOrAsAnOptionKeypadCode()
		{
			NSPasteboard.GeneralPasteboard.ClearContents();
			// a is typed plain, @ as Shift with the 2 key (vk 0x32), and é through Option with
			// keypad digits.
			NSPasteboard.GeneralPasteboard.SetStringForType("a@\u00e9", NSPasteboard.NSPasteboardTypeString);
			Received.Clear();
			TestProgram.Menu("Connection", "Paste as Keystrokes");
			// Splits a pair such as "41 001E" into virtual key 41 and scan code 001E.
			string Key(string Message, string Key) => string.Format("WM_KEY{0} vk=0x{1} repeat=1 scan=0x{2}", Message, Key.Substring(0, 2), Key.Substring(3));
			Assert.Equal(new[] {
				Key("DOWN", "41 001E"), Key("UP", "41 001E"),
				Key("DOWN", "10 002A"), Key("DOWN", "32 0003"), Key("UP", "32 0003"),
				// 0xE9 is 233, typed as Option and keypad 0, 2, 3, 3 with Shift lifted meanwhile.
				Key("UP", "10 002A"), Key("DOWN", "12 0038"),
				Key("DOWN", "60 0052"), Key("UP", "60 0052"), Key("DOWN", "62 0050"), Key("UP", "62 0050"),
				Key("DOWN", "63 0051"), Key("UP", "63 0051"), Key("DOWN", "63 0051"), Key("UP", "63 0051"),
				Key("UP", "12 0038"), Key("DOWN", "10 002A"),
				Key("UP", "10 002A") }, Received);
		}
	}
}
