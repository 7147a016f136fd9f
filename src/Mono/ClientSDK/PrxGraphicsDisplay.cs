using System.Collections.Generic;
using Proxy.Mono.ClientSDK.PrxRC.DOSProtocol;
using static Proxy.Mono.ClientSDK.PrxRC.SSP2007Protocol;

namespace Proxy.Mono.ClientSDK.PrxRC
{
	/// <summary>
	/// What the remote screen stream calls on a display: the remote desktop's mode, pixels,
	/// layout, pointer and caret, and pauses in its rendering.
	/// </summary>
	public interface PrxGraphicsDisplay
	{
		void SetGraphicsMode(int Width, int Height, int BytesPerPixel);
		BitmapFormatEnum GetBitmapFormat(int BytesPerPixel);
		void SetDisplayBitmap(byte[] RawImageData, RECT Rect, BitmapFormatEnum BitmapFormat);
		void SetDisplayJPEG(byte[] JPEGImageData, RECT Rect);
		void MoveRect(POINT from, RECT to);
		void SetDesktopClipRegion(RECT ScreenBoundsRectangle, List<RECT> ClipRegionRectangles);
		void DefineCursor(int nID, CURSORSHAPE16 CursorShape, bool IsAlphaBlended, int CursorVersion);
		void SetCurrentCursor(int ShapeID);
		void MoveCursor(int X, int Y, bool FlagSameAsMaster);
		void SetCaretPosition(RECT caretRect);
		void SetTextMode(int Rows, int Columns);
		void SetTextScreenData(CHARATTR[] ScreenData);
		void Render();
		void DisableRender();
		void EnableRender();
		// Sent once a full screen has been delivered.
		void ScreenComplete();
	}
}
