/*
 * Translates Mac keyboard input into PC keyboard terms for a remote Windows computer. Physical
 * keys go through a static table from macOS key codes to a Windows virtual key and a set-1 scan
 * code; a few added codes above the Apple range stand for PC-only keys, and an unmapped code gives
 * -1 for both. Typed characters are looked up in a fixed US layout and come back as a key plus a
 * shift state. Changes in modifier flags become lists of modifier keys released and pressed. Every
 * table is static and read-only, and an instance holds no fields, so any instance gives the same
 * results.
 */
using System;
using System.Collections.Generic;
using AppKit;

namespace Proxy.Mono.Mac.Master
{
	/// <summary>
	/// Maps the Mac's keys, characters and modifier flags to the keys of a PC keyboard.
	/// </summary>
	public class KeyMapper
	{
		/// <summary>
		/// The key codes of the Apple ANSI keyboard, as macOS reports them.
		/// </summary>
		public enum AppleVirtualKey : ushort
		{
			/// <summary>
			/// These are the hardware key codes macOS reports in an event's KeyCode. They follow
			/// key position, not letter order, so S is 0x01 and B is 0x0B.
			/// </summary>
			kVK_ANSI_A = 0x00,
			kVK_ANSI_S = 0x01,
			kVK_ANSI_D = 0x02,
			kVK_ANSI_F = 0x03,
			kVK_ANSI_H = 0x04,
			kVK_ANSI_G = 0x05,
			kVK_ANSI_Z = 0x06,
			kVK_ANSI_X = 0x07,
			kVK_ANSI_C = 0x08,
			kVK_ANSI_V = 0x09,
			/// <summary>
			/// No member has the value 0x0A and pcKeys has no entry for it, so
			/// GetKeyInfoForAppleKeyCode(0x0A) returns (-1, -1).
			/// </summary>
			kVK_ANSI_B = 0x0B,
			kVK_ANSI_Q = 0x0C,
			kVK_ANSI_W = 0x0D,
			kVK_ANSI_E = 0x0E,
			kVK_ANSI_R = 0x0F,
			kVK_ANSI_Y = 0x10,
			kVK_ANSI_T = 0x11,
			kVK_ANSI_1 = 0x12,
			kVK_ANSI_2 = 0x13,
			kVK_ANSI_3 = 0x14,
			kVK_ANSI_4 = 0x15,
			kVK_ANSI_6 = 0x16,
			kVK_ANSI_5 = 0x17,
			kVK_ANSI_Equal = 0x18,
			kVK_ANSI_9 = 0x19,
			kVK_ANSI_7 = 0x1A,
			kVK_ANSI_Minus = 0x1B,
			kVK_ANSI_8 = 0x1C,
			kVK_ANSI_0 = 0x1D,
			kVK_ANSI_RightBracket = 0x1E,
			kVK_ANSI_O = 0x1F,
			kVK_ANSI_U = 0x20,
			kVK_ANSI_LeftBracket = 0x21,
			kVK_ANSI_I = 0x22,
			kVK_ANSI_P = 0x23,
			kVK_Return = 0x24,
			kVK_ANSI_L = 0x25,
			kVK_ANSI_J = 0x26,
			kVK_ANSI_Quote = 0x27,
			kVK_ANSI_K = 0x28,
			kVK_ANSI_Semicolon = 0x29,
			kVK_ANSI_Backslash = 0x2A,
			kVK_ANSI_Comma = 0x2B,
			kVK_ANSI_Slash = 0x2C,
			kVK_ANSI_N = 0x2D,
			kVK_ANSI_M = 0x2E,
			kVK_ANSI_Period = 0x2F,
			kVK_Tab = 0x30,
			kVK_Space = 0x31,
			kVK_ANSI_Grave = 0x32,
			kVK_Delete = 0x33,
			kVK_Escape = 0x35,
			/// <summary>
			/// Right Command (0x36) has a code below left Command (0x37). The two map to different
			/// Windows keys, 0x5C and 0x5B.
			/// </summary>
			kVK_RightCommand = 0x36,
			kVK_Command = 0x37,
			kVK_Shift = 0x38,
			kVK_CapsLock = 0x39,
			kVK_Option = 0x3A,
			kVK_Control = 0x3B,
			kVK_RightShift = 0x3C,
			kVK_RightOption = 0x3D,
			kVK_RightControl = 0x3E,
			/// <summary>
			/// Function has no entry in pcKeys, so it maps to (-1, -1), like KeypadEquals at 0x51.
			/// </summary>
			kVK_Function = 0x3F,
			kVK_F17 = 0x40,
			kVK_ANSI_KeypadDecimal = 0x41,
			kVK_ANSI_KeypadMultiply = 0x43,
			kVK_ANSI_KeypadPlus = 0x45,
			kVK_ANSI_KeypadClear = 0x47,
			/// <summary>
			/// The volume and mute keys map to Windows media virtual keys with extended scan codes,
			/// such as VolumeUp to 0xAF and 0xE030.
			/// </summary>
			kVK_VolumeUp = 0x48,
			kVK_VolumeDown = 0x49,
			kVK_Mute = 0x4A,
			kVK_ANSI_KeypadDivide = 0x4B,
			kVK_ANSI_KeypadEnter = 0x4C,
			kVK_ANSI_KeypadMinus = 0x4E,
			kVK_F18 = 0x4F,
			kVK_F19 = 0x50,
			kVK_ANSI_KeypadEquals = 0x51,
			kVK_ANSI_Keypad0 = 0x52,
			kVK_ANSI_Keypad1 = 0x53,
			kVK_ANSI_Keypad2 = 0x54,
			kVK_ANSI_Keypad3 = 0x55,
			kVK_ANSI_Keypad4 = 0x56,
			kVK_ANSI_Keypad5 = 0x57,
			kVK_ANSI_Keypad6 = 0x58,
			kVK_ANSI_Keypad7 = 0x59,
			kVK_F20 = 0x5A,
			kVK_ANSI_Keypad8 = 0x5B,
			kVK_ANSI_Keypad9 = 0x5C,
			kVK_F5 = 0x60,
			kVK_F6 = 0x61,
			kVK_F7 = 0x62,
			kVK_F3 = 0x63,
			kVK_F8 = 0x64,
			kVK_F9 = 0x65,
			kVK_F11 = 0x67,
			kVK_F13 = 0x69,
			kVK_F16 = 0x6A,
			kVK_F14 = 0x6B,
			kVK_F10 = 0x6D,
			kVK_F12 = 0x6F,
			kVK_F15 = 0x71,
			/// <summary>
			/// Help is the one Apple key in this range whose PC counterpart, Insert, has a
			/// different name.
			/// </summary>
			kVK_Help = 0x72,
			kVK_Home = 0x73,
			kVK_PageUp = 0x74,
			kVK_ForwardDelete = 0x75,
			kVK_F4 = 0x76,
			kVK_End = 0x77,
			kVK_F2 = 0x78,
			kVK_PageDown = 0x79,
			kVK_F1 = 0x7A,
			kVK_LeftArrow = 0x7B,
			kVK_RightArrow = 0x7C,
			kVK_DownArrow = 0x7D,
			kVK_UpArrow = 0x7E,

			// PC keys that Apple keyboards lack, above every Apple key code.
			Prx_PrintScreen = 0x100,
			/// <summary>
			/// These values do not fit in a byte, but they fit the ushort base and pass the range
			/// test in GetKeyInfoForAppleKeyCode, so they are looked up like any Apple code.
			/// </summary>
			Prx_NumLock = 0x101,
			Prx_Pause = 0x102,
			Prx_ScrollLock = 0x103
		}

		/// <summary>
		/// The single flag has Windows' KEYEVENTF_KEYUP value, 0x0002.
		/// </summary>
		[Flags]
		public enum KeyEventFlags
		{
			KEYEVENTF_KEYUP = 0x0002
		}

		/// <summary>
		/// Index i holds the keypad key for digit i, so NumPadKeys[8] is Keypad8 (0x5B) even though
		/// the Apple codes skip 0x5A, which is F20.
		/// </summary>
		public static readonly AppleVirtualKey[] NumPadKeys = {
			AppleVirtualKey.kVK_ANSI_Keypad0, AppleVirtualKey.kVK_ANSI_Keypad1, AppleVirtualKey.kVK_ANSI_Keypad2,
			AppleVirtualKey.kVK_ANSI_Keypad3, AppleVirtualKey.kVK_ANSI_Keypad4, AppleVirtualKey.kVK_ANSI_Keypad5,
			AppleVirtualKey.kVK_ANSI_Keypad6, AppleVirtualKey.kVK_ANSI_Keypad7, AppleVirtualKey.kVK_ANSI_Keypad8,
			AppleVirtualKey.kVK_ANSI_Keypad9
		};

		/// <summary>
		/// Splits a set-1 scan code. For 0xE04B (Left Arrow), HiByte gives the extended prefix 0xE0
		/// and LoByte gives 0x4B. For a plain code such as 0x1E (A), HiByte gives 0 and LoByte
		/// gives 0x1E.
		/// </summary>
		public static byte HiByte(ushort Value)
		{
			return (byte)(Value >> 8);
		}

		/// <summary>
		/// Masking keeps only the low 8 bits, so 0xE035 (keypad Divide) gives 0x35, the same byte
		/// as the main Slash key; only HiByte tells the two apart.
		/// </summary>
		public static byte LoByte(ushort Value)
		{
			return (byte)(Value & 0xff);
		}

		// Apple key -> Windows virtual key and set-1 scan code.
		static readonly Dictionary<AppleVirtualKey, KeyInfo> pcKeys = new Dictionary<AppleVirtualKey, KeyInfo>
		{
			{ AppleVirtualKey.kVK_ANSI_A, new KeyInfo(0x41, 0x1E) }, { AppleVirtualKey.kVK_ANSI_B, new KeyInfo(0x42, 0x30) },
			{ AppleVirtualKey.kVK_ANSI_C, new KeyInfo(0x43, 0x2E) }, { AppleVirtualKey.kVK_ANSI_D, new KeyInfo(0x44, 0x20) },
			{ AppleVirtualKey.kVK_ANSI_E, new KeyInfo(0x45, 0x12) }, { AppleVirtualKey.kVK_ANSI_F, new KeyInfo(0x46, 0x21) },
			{ AppleVirtualKey.kVK_ANSI_G, new KeyInfo(0x47, 0x22) }, { AppleVirtualKey.kVK_ANSI_H, new KeyInfo(0x48, 0x23) },
			{ AppleVirtualKey.kVK_ANSI_I, new KeyInfo(0x49, 0x17) }, { AppleVirtualKey.kVK_ANSI_J, new KeyInfo(0x4A, 0x24) },
			{ AppleVirtualKey.kVK_ANSI_K, new KeyInfo(0x4B, 0x25) }, { AppleVirtualKey.kVK_ANSI_L, new KeyInfo(0x4C, 0x26) },
			{ AppleVirtualKey.kVK_ANSI_M, new KeyInfo(0x4D, 0x32) }, { AppleVirtualKey.kVK_ANSI_N, new KeyInfo(0x4E, 0x31) },
			{ AppleVirtualKey.kVK_ANSI_O, new KeyInfo(0x4F, 0x18) }, { AppleVirtualKey.kVK_ANSI_P, new KeyInfo(0x50, 0x19) },
			{ AppleVirtualKey.kVK_ANSI_Q, new KeyInfo(0x51, 0x10) }, { AppleVirtualKey.kVK_ANSI_R, new KeyInfo(0x52, 0x13) },
			{ AppleVirtualKey.kVK_ANSI_S, new KeyInfo(0x53, 0x1F) }, { AppleVirtualKey.kVK_ANSI_T, new KeyInfo(0x54, 0x14) },
			{ AppleVirtualKey.kVK_ANSI_U, new KeyInfo(0x55, 0x16) }, { AppleVirtualKey.kVK_ANSI_V, new KeyInfo(0x56, 0x2F) },
			{ AppleVirtualKey.kVK_ANSI_W, new KeyInfo(0x57, 0x11) }, { AppleVirtualKey.kVK_ANSI_X, new KeyInfo(0x58, 0x2D) },
			{ AppleVirtualKey.kVK_ANSI_Y, new KeyInfo(0x59, 0x15) }, { AppleVirtualKey.kVK_ANSI_Z, new KeyInfo(0x5A, 0x2C) },
			{ AppleVirtualKey.kVK_ANSI_1, new KeyInfo(0x31, 0x02) }, { AppleVirtualKey.kVK_ANSI_2, new KeyInfo(0x32, 0x03) },
			{ AppleVirtualKey.kVK_ANSI_3, new KeyInfo(0x33, 0x04) }, { AppleVirtualKey.kVK_ANSI_4, new KeyInfo(0x34, 0x05) },
			{ AppleVirtualKey.kVK_ANSI_5, new KeyInfo(0x35, 0x06) }, { AppleVirtualKey.kVK_ANSI_6, new KeyInfo(0x36, 0x07) },
			{ AppleVirtualKey.kVK_ANSI_7, new KeyInfo(0x37, 0x08) }, { AppleVirtualKey.kVK_ANSI_8, new KeyInfo(0x38, 0x09) },
			{ AppleVirtualKey.kVK_ANSI_9, new KeyInfo(0x39, 0x0A) }, { AppleVirtualKey.kVK_ANSI_0, new KeyInfo(0x30, 0x0B) },
			{ AppleVirtualKey.kVK_ANSI_Minus, new KeyInfo(0xBD, 0x0C) }, { AppleVirtualKey.kVK_ANSI_Equal, new KeyInfo(0xBB, 0x0D) },
			{ AppleVirtualKey.kVK_ANSI_LeftBracket, new KeyInfo(0xDB, 0x1A) }, { AppleVirtualKey.kVK_ANSI_RightBracket, new KeyInfo(0xDD, 0x1B) },
			{ AppleVirtualKey.kVK_ANSI_Backslash, new KeyInfo(0xDC, 0x2B) }, { AppleVirtualKey.kVK_ANSI_Semicolon, new KeyInfo(0xBA, 0x27) },
			{ AppleVirtualKey.kVK_ANSI_Quote, new KeyInfo(0xDE, 0x28) }, { AppleVirtualKey.kVK_ANSI_Grave, new KeyInfo(0xC0, 0x29) },
			{ AppleVirtualKey.kVK_ANSI_Comma, new KeyInfo(0xBC, 0x33) }, { AppleVirtualKey.kVK_ANSI_Period, new KeyInfo(0xBE, 0x34) },
			{ AppleVirtualKey.kVK_ANSI_Slash, new KeyInfo(0xBF, 0x35) },
			{ AppleVirtualKey.kVK_Return, new KeyInfo(0x0D, 0x1C) }, { AppleVirtualKey.kVK_Tab, new KeyInfo(0x09, 0x0F) },
			{ AppleVirtualKey.kVK_Space, new KeyInfo(0x20, 0x39) }, { AppleVirtualKey.kVK_Delete, new KeyInfo(0x08, 0x0E) },
			{ AppleVirtualKey.kVK_Escape, new KeyInfo(0x1B, 0x01) },
			{ AppleVirtualKey.kVK_Command, new KeyInfo(0x5B, 0xE05B) }, { AppleVirtualKey.kVK_RightCommand, new KeyInfo(0x5C, 0xE05C) },
			{ AppleVirtualKey.kVK_Shift, new KeyInfo(0x10, 0x2A) }, { AppleVirtualKey.kVK_RightShift, new KeyInfo(0x10, 0x36) },
			{ AppleVirtualKey.kVK_Control, new KeyInfo(0x11, 0x1D) }, { AppleVirtualKey.kVK_RightControl, new KeyInfo(0x11, 0xE01D) },
			{ AppleVirtualKey.kVK_Option, new KeyInfo(0x12, 0x38) }, { AppleVirtualKey.kVK_RightOption, new KeyInfo(0x12, 0xE038) },
			{ AppleVirtualKey.kVK_CapsLock, new KeyInfo(0x14, 0x3A) },
			{ AppleVirtualKey.kVK_ANSI_Keypad0, new KeyInfo(0x60, 0x52) }, { AppleVirtualKey.kVK_ANSI_Keypad1, new KeyInfo(0x61, 0x4F) },
			{ AppleVirtualKey.kVK_ANSI_Keypad2, new KeyInfo(0x62, 0x50) }, { AppleVirtualKey.kVK_ANSI_Keypad3, new KeyInfo(0x63, 0x51) },
			{ AppleVirtualKey.kVK_ANSI_Keypad4, new KeyInfo(0x64, 0x4B) }, { AppleVirtualKey.kVK_ANSI_Keypad5, new KeyInfo(0x65, 0x4C) },
			{ AppleVirtualKey.kVK_ANSI_Keypad6, new KeyInfo(0x66, 0x4D) }, { AppleVirtualKey.kVK_ANSI_Keypad7, new KeyInfo(0x67, 0x47) },
			{ AppleVirtualKey.kVK_ANSI_Keypad8, new KeyInfo(0x68, 0x48) }, { AppleVirtualKey.kVK_ANSI_Keypad9, new KeyInfo(0x69, 0x49) },
			{ AppleVirtualKey.kVK_ANSI_KeypadDecimal, new KeyInfo(0x6E, 0x53) }, { AppleVirtualKey.kVK_ANSI_KeypadMultiply, new KeyInfo(0x6A, 0x37) },
			{ AppleVirtualKey.kVK_ANSI_KeypadPlus, new KeyInfo(0x6B, 0x4E) }, { AppleVirtualKey.kVK_ANSI_KeypadMinus, new KeyInfo(0x6D, 0x4A) },
			{ AppleVirtualKey.kVK_ANSI_KeypadDivide, new KeyInfo(0x6F, 0xE035) }, { AppleVirtualKey.kVK_ANSI_KeypadEnter, new KeyInfo(0x0D, 0xE01C) },
			// Clear sits where a PC keypad has Num Lock.
			{ AppleVirtualKey.kVK_ANSI_KeypadClear, new KeyInfo(0x90, 0xE045) },
			{ AppleVirtualKey.kVK_F1, new KeyInfo(0x70, 0x3B) }, { AppleVirtualKey.kVK_F2, new KeyInfo(0x71, 0x3C) },
			{ AppleVirtualKey.kVK_F3, new KeyInfo(0x72, 0x3D) }, { AppleVirtualKey.kVK_F4, new KeyInfo(0x73, 0x3E) },
			{ AppleVirtualKey.kVK_F5, new KeyInfo(0x74, 0x3F) }, { AppleVirtualKey.kVK_F6, new KeyInfo(0x75, 0x40) },
			{ AppleVirtualKey.kVK_F7, new KeyInfo(0x76, 0x41) }, { AppleVirtualKey.kVK_F8, new KeyInfo(0x77, 0x42) },
			{ AppleVirtualKey.kVK_F9, new KeyInfo(0x78, 0x43) }, { AppleVirtualKey.kVK_F10, new KeyInfo(0x79, 0x44) },
			{ AppleVirtualKey.kVK_F11, new KeyInfo(0x7A, 0x57) }, { AppleVirtualKey.kVK_F12, new KeyInfo(0x7B, 0x58) },
			{ AppleVirtualKey.kVK_F13, new KeyInfo(0x7C, 0x64) }, { AppleVirtualKey.kVK_F14, new KeyInfo(0x7D, 0x65) },
			{ AppleVirtualKey.kVK_F15, new KeyInfo(0x7E, 0x66) }, { AppleVirtualKey.kVK_F16, new KeyInfo(0x7F, 0x67) },
			{ AppleVirtualKey.kVK_F17, new KeyInfo(0x80, 0x68) }, { AppleVirtualKey.kVK_F18, new KeyInfo(0x81, 0x69) },
			{ AppleVirtualKey.kVK_F19, new KeyInfo(0x82, 0x6A) }, { AppleVirtualKey.kVK_F20, new KeyInfo(0x83, 0x6B) },
			// Help stands where a PC keyboard has Insert.
			{ AppleVirtualKey.kVK_Help, new KeyInfo(0x2D, 0xE052) }, { AppleVirtualKey.kVK_Home, new KeyInfo(0x24, 0xE047) },
			{ AppleVirtualKey.kVK_PageUp, new KeyInfo(0x21, 0xE049) }, { AppleVirtualKey.kVK_ForwardDelete, new KeyInfo(0x2E, 0xE053) },
			{ AppleVirtualKey.kVK_End, new KeyInfo(0x23, 0xE04F) }, { AppleVirtualKey.kVK_PageDown, new KeyInfo(0x22, 0xE051) },
			{ AppleVirtualKey.kVK_LeftArrow, new KeyInfo(0x25, 0xE04B) }, { AppleVirtualKey.kVK_RightArrow, new KeyInfo(0x27, 0xE04D) },
			{ AppleVirtualKey.kVK_DownArrow, new KeyInfo(0x28, 0xE050) }, { AppleVirtualKey.kVK_UpArrow, new KeyInfo(0x26, 0xE048) },
			{ AppleVirtualKey.kVK_VolumeUp, new KeyInfo(0xAF, 0xE030) }, { AppleVirtualKey.kVK_VolumeDown, new KeyInfo(0xAE, 0xE02E) },
			{ AppleVirtualKey.kVK_Mute, new KeyInfo(0xAD, 0xE020) },
			{ AppleVirtualKey.Prx_PrintScreen, new KeyInfo(0x2C, 0xE037) }, { AppleVirtualKey.Prx_NumLock, new KeyInfo(0x90, 0xE045) },
			// Pause shares Num Lock's scan code without the extended prefix.
			{ AppleVirtualKey.Prx_Pause, new KeyInfo(0x13, 0x45) }, { AppleVirtualKey.Prx_ScrollLock, new KeyInfo(0x91, 0x46) },
		};

		// US layout: the unshifted and the shifted character of each key that types one.
		static readonly (AppleVirtualKey Key, string Chars)[] usLayout = {
			(AppleVirtualKey.kVK_ANSI_1, "1!"), (AppleVirtualKey.kVK_ANSI_2, "2@"), (AppleVirtualKey.kVK_ANSI_3, "3#"),
			(AppleVirtualKey.kVK_ANSI_4, "4$"), (AppleVirtualKey.kVK_ANSI_5, "5%"), (AppleVirtualKey.kVK_ANSI_6, "6^"),
			(AppleVirtualKey.kVK_ANSI_7, "7&"), (AppleVirtualKey.kVK_ANSI_8, "8*"), (AppleVirtualKey.kVK_ANSI_9, "9("),
			(AppleVirtualKey.kVK_ANSI_0, "0)"), (AppleVirtualKey.kVK_ANSI_Minus, "-_"), (AppleVirtualKey.kVK_ANSI_Equal, "=+"),
			(AppleVirtualKey.kVK_ANSI_LeftBracket, "[{"), (AppleVirtualKey.kVK_ANSI_RightBracket, "]}"),
			(AppleVirtualKey.kVK_ANSI_Backslash, "\\|"), (AppleVirtualKey.kVK_ANSI_Semicolon, ";:"),
			(AppleVirtualKey.kVK_ANSI_Quote, "'\""), (AppleVirtualKey.kVK_ANSI_Grave, "`~"), (AppleVirtualKey.kVK_ANSI_Comma, ",<"),
			(AppleVirtualKey.kVK_ANSI_Period, ".>"), (AppleVirtualKey.kVK_ANSI_Slash, "/?"), (AppleVirtualKey.kVK_Space, " "),
			(AppleVirtualKey.kVK_Tab, "\t"), (AppleVirtualKey.kVK_Return, "\r"), (AppleVirtualKey.kVK_Return, "\n"),
			(AppleVirtualKey.kVK_ANSI_A, "aA"), (AppleVirtualKey.kVK_ANSI_B, "bB"), (AppleVirtualKey.kVK_ANSI_C, "cC"),
			(AppleVirtualKey.kVK_ANSI_D, "dD"), (AppleVirtualKey.kVK_ANSI_E, "eE"), (AppleVirtualKey.kVK_ANSI_F, "fF"),
			(AppleVirtualKey.kVK_ANSI_G, "gG"), (AppleVirtualKey.kVK_ANSI_H, "hH"), (AppleVirtualKey.kVK_ANSI_I, "iI"),
			(AppleVirtualKey.kVK_ANSI_J, "jJ"), (AppleVirtualKey.kVK_ANSI_K, "kK"), (AppleVirtualKey.kVK_ANSI_L, "lL"),
			(AppleVirtualKey.kVK_ANSI_M, "mM"), (AppleVirtualKey.kVK_ANSI_N, "nN"), (AppleVirtualKey.kVK_ANSI_O, "oO"),
			(AppleVirtualKey.kVK_ANSI_P, "pP"), (AppleVirtualKey.kVK_ANSI_Q, "qQ"), (AppleVirtualKey.kVK_ANSI_R, "rR"),
			(AppleVirtualKey.kVK_ANSI_S, "sS"), (AppleVirtualKey.kVK_ANSI_T, "tT"), (AppleVirtualKey.kVK_ANSI_U, "uU"),
			(AppleVirtualKey.kVK_ANSI_V, "vV"), (AppleVirtualKey.kVK_ANSI_W, "wW"), (AppleVirtualKey.kVK_ANSI_X, "xX"),
			(AppleVirtualKey.kVK_ANSI_Y, "yY"), (AppleVirtualKey.kVK_ANSI_Z, "zZ"),
		};

		// The modifier keys, in the order their changes are reported.
		static readonly (NSEventModifierMask Flag, AppleVirtualKey Key)[] modifierKeys = {
			(NSEventModifierMask.ShiftKeyMask, AppleVirtualKey.kVK_Shift),
			(NSEventModifierMask.ControlKeyMask, AppleVirtualKey.kVK_Control),
			(NSEventModifierMask.AlternateKeyMask, AppleVirtualKey.kVK_Option),
			(NSEventModifierMask.CommandKeyMask, AppleVirtualKey.kVK_Command),
			(NSEventModifierMask.AlphaShiftKeyMask, AppleVirtualKey.kVK_CapsLock),
		};

		/// <summary>
		/// For a mapped code this returns the KeyInfo instance stored in pcKeys. For anything else
		/// it returns a new KeyInfo(-1, -1), so callers test the fields for -1 rather than testing
		/// for null.
		/// </summary>
		public KeyInfo GetKeyInfoForAppleKeyCode(int AppleKeyCode)
		{
			KeyInfo info;
			// The range test has to come before the cast. The enum's base is ushort, so an
			// unchecked cast would wrap 0x10000 to 0 (the A key) and -1 to 0xFFFF. Without the
			// test, out-of-range input could map to a real key.
			if (AppleKeyCode < 0 || AppleKeyCode > ushort.MaxValue || !pcKeys.TryGetValue((AppleVirtualKey)AppleKeyCode, out info))
				return new KeyInfo(-1, -1);
			return info;
		}

		/// <summary>
		/// Both overloads run the same range test and apply the same (-1, -1) fallback, because
		/// this one calls the int version.
		/// </summary>
		public KeyInfo GetKeyInfoForAppleKeyCode(AppleVirtualKey AppleKey)
		{
			return GetKeyInfoForAppleKeyCode((int)AppleKey);
		}

		/// <summary>
		/// The key and modifier state (0 plain, 2 shift: macOS's modifier state shifted right by 8)
		/// that type the character on the US layout; (0xffff, 0) when no key types it.
		/// </summary>
		public Tuple<AppleVirtualKey, ushort> GetAppleKeyCodeForChar(char Character)
		{
			// The entries are scanned in order, and the first string that contains the character
			// wins. No character appears in two entries, so the order never changes the result.
			foreach (var key in usLayout)
			{
				// A char IndexOf compares exactly, with no case folding, so 'a' matches "aA" at
				// index 0 and 'A' matches at index 1.
				int index = key.Chars.IndexOf(Character);
				// Any index other than 0 is the shifted character, which gives state 2. For
				// example, '!' is index 1 of "1!", which gives (kVK_ANSI_1, 2). Space, tab, '\r'
				// and '\n' are one-character entries, so they match only at 0 and never need
				// shift.
				if (index >= 0)
					return Tuple.Create(key.Key, (ushort)(index == 0 ? 0 : 2));
			}
			// Any character missing from the table ends here, such as 'é' or '\b' (Delete is not
			// listed). The code 0xffff is neither a member nor a pcKeys key, so passing it to
			// GetKeyInfoForAppleKeyCode gives (-1, -1).
			return Tuple.Create((AppleVirtualKey)0xffff, (ushort)0);
		}

		/// <summary>
		/// The modifier keys whose flag went off (Up) and on (Down) between two flag states.
		/// </summary>
		public void GetModifierKeys(NSEventModifierMask OldFlags, NSEventModifierMask NewFlags, out List<KeyInfo> Up, out List<KeyInfo> Down)
		{
			// Both lists are created on every call, so when nothing changed the caller gets empty
			// lists, never null.
			Up = new List<KeyInfo>();
			Down = new List<KeyInfo>();
			// Modifiers are tested in modifierKeys order (Shift, Control, Option, Command, Caps
			// Lock), so several changes in one call come out in that order within each list.
			foreach (var modifier in modifierKeys)
			{
				// Each of these flags covers both sides of the keyboard, so the reported KeyInfo
				// is always the left key's. For example, releasing right Shift gives scan code
				// 0x2A, not 0x36.
				bool wasOn = (OldFlags & modifier.Flag) != 0;
				bool isOn = (NewFlags & modifier.Flag) != 0;
				// Example: old flags Shift|Command and new flags Command|Control give Up [Shift]
				// and Down [Control]. Flags outside the five, such as Function, are ignored. Caps
				// Lock's flag holds the lock state, so the press that turns it on yields a Down
				// and the press that turns it off yields an Up.
				if (wasOn && !isOn)
					Up.Add(GetKeyInfoForAppleKeyCode(modifier.Key));
				else if (isOn && !wasOn)
					Down.Add(GetKeyInfoForAppleKeyCode(modifier.Key));
			}
		}
	}
}
