namespace Proxy.Mono.Mac.Master
{
	/// <summary>
	/// A PC key: its Windows virtual key and its set-1 scan code (extended keys carry 0xE0 in the
	/// high byte); -1 for both when the Apple key has no PC key.
	/// </summary>
	public class KeyInfo
	{
		public KeyInfo(int WinKeyCode, int ScanCode)
		{
			this.WinKeyCode = WinKeyCode;
			this.ScanCode = ScanCode;
		}

		public int WinKeyCode { get; }
		public int ScanCode { get; }
	}
}
