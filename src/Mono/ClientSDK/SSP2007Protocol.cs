namespace Proxy.Mono.ClientSDK.PrxRC
{
	/// <summary>
	/// The screen protocol's structures, laid out as the remote Windows computer sends them.
	/// </summary>
	public static class SSP2007Protocol
	{
		public struct RECT
		{
			public int Left;
			public int Top;
			public int Right;
			public int Bottom;

			public RECT(int l, int t, int r, int b)
			{
				Left = l;
				Top = t;
				Right = r;
				Bottom = b;
			}

			public int Width
			{
				get { return Right - Left; }
			}

			public int Height
			{
				get { return Bottom - Top; }
			}
		}

		public struct POINT
		{
			public int X;
			public int Y;
		}

		/// <summary>
		/// A pointer shape: the AND mask (csMaskWidthBytes a row) followed by the colour data.
		/// </summary>
		public struct CURSORSHAPE16
		{
			public short csHotX;
			public short csHotY;
			public short csWidth;
			public short csHeight;
			public short csMaskWidthBytes;
			public byte csBitsPixel;
			public byte[] csBits;
		}
	}

	/// <summary>
	/// The low 16 bits carry the bytes per pixel; the flags above them the encoding.
	/// </summary>
	[System.Flags]
	public enum BitmapFormatEnum
	{
		BI_RGB = 0x10000
	}
}
