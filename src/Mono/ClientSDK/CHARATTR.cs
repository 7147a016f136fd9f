namespace Proxy.Mono.ClientSDK.PrxRC.DOSProtocol
{
	/// <summary>
	/// One text-console cell: the character and its colours (foreground low nibble, background high).
	/// </summary>
	public struct CHARATTR
	{
		public byte ch;
		public byte attr;
	}
}
