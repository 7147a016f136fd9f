/*
 * Acts as the Mac rendering backend for a remote-control display. It keeps one CoreGraphics bitmap
 * context as an offscreen framebuffer and draws JPEG tiles, raw bitmaps, moved rectangles, desktop
 * clip outlines and text-mode screens into it. Each drawing call records the area it touched in a
 * shared list, and Render hands that list to the attached surface and then empties it.
 * SetGraphicsMode or SetTextMode must run first because they create the context; most drawing
 * calls return early while it is null. Cursor shapes are checked, channel-swapped and turned into
 * cached images keyed by ID, and the pointer is pushed to the surface only while rendering is
 * enabled.
 */
using CoreGraphics;
using Proxy.Mono.ClientSDK.PrxRC;
using Proxy.Mono.ClientSDK.PrxRC.DOSProtocol;
using System;
using System.Collections.Generic;
using System.Text;
using static Proxy.Mono.ClientSDK.PrxRC.SSP2007Protocol;

namespace Proxy.Mono.Mac.Master
{
    /// <summary>
    /// IMPORTANT: CoreGraphics contexts (and in particular, any CGImage instances created
    /// from them) *MUST* be disposed by the application.  If you don't dispose of them then
    /// VERY LARGE AMOUNTS OF MEMORY WILL LEAK!!!
    ///
    /// Use the "using" statement liberally, and keep track of your references!
    /// </summary>
    public class PrxGraphicsDisplayMac : PrxGraphicsDisplay, IDisposable
    {
        /// <summary>
        /// Releases only the bitmap context. Setting the field to null makes a second Dispose skip
        /// the release, and makes the drawing methods that test for a null context return early.
        /// </summary>
        public void Dispose()
        {
            if (context != null)
            {
                context.Dispose();
                context = null;
            }
        }

        // Graphics globals
        CGBitmapContext context;
        /// <summary>
        /// Receives content sizes and monitor rectangles. PointInMonitor casts it to
        /// RemoteControlConnectionWindowController, so any other implementation makes that call
        /// throw InvalidCastException.
        /// </summary>
        IProxyGraphicsContainer container;
        /// <summary>
        /// Mid-gray fill for desktop areas that lie outside every monitor rectangle. It can be
        /// replaced through BackgroundColor and is used on the next SetDesktopClipRegion rebuild.
        /// </summary>
        CGColor backgroundColor = new CGColor(0.5f, 0.5f, 0.5f);
        /// <summary>
        /// Magenta, painted as a 4-pixel frame around each monitor rectangle in
        /// SetDesktopClipRegion.
        /// </summary>
        CGColor clipRegionBorderColor = new CGColor(1, 0, 1);
        /// <summary>
        /// While false, Render, SetCurrentCursor and MoveCursor stop pushing output to the surface.
        /// Drawing into the context and recording changed regions still go on.
        /// </summary>
        bool renderEnabled;

        // Text Mode Globals
        int textRows;
        /// <summary>
        /// Character grid size set by SetTextMode; SetTextScreenData reads ScreenData as textRows
        /// rows of textColumns cells.
        /// </summary>
        int textColumns;
        /// <summary>
        /// Pixel size of the text-mode context, computed from the font metrics in SetTextMode.
        /// </summary>
        int textWidth;
        int textHeight;
        /// <summary>
        /// Sum of the font's ascent, descent and leading. SetTextScreenData steps down by this
        /// amount for each row.
        /// </summary>
        nfloat textLineHeight;
        CoreText.CTFont textFont;
        /// <summary>
        /// The standard 16-color text-mode palette. The first eight entries use intensity 170 and
        /// the last eight are the bright variants; SetTextScreenData indexes it with the low and
        /// high nibbles of each cell's attr byte.
        /// </summary>
        CGColor[] TextModePalette = new CGColor[] {
            AppKit.NSColor.FromRgb(0, 0, 0).CGColor,
            AppKit.NSColor.FromRgb(0, 0, 170).CGColor,
            AppKit.NSColor.FromRgb(0, 170, 0).CGColor,
            AppKit.NSColor.FromRgb(0, 170, 170).CGColor,
            AppKit.NSColor.FromRgb(170, 0, 0).CGColor,
            AppKit.NSColor.FromRgb(170, 0, 170).CGColor,
            AppKit.NSColor.FromRgb(170, 170, 0).CGColor,
            AppKit.NSColor.FromRgb(170, 170, 170).CGColor,
            AppKit.NSColor.FromRgb(85, 85, 85).CGColor,
            AppKit.NSColor.FromRgb(0, 0, 255).CGColor,
            AppKit.NSColor.FromRgb(0, 255, 0).CGColor,
            AppKit.NSColor.FromRgb(0, 255, 255).CGColor,
            AppKit.NSColor.FromRgb(255, 0, 0).CGColor,
            AppKit.NSColor.FromRgb(255, 0, 255).CGColor,
            AppKit.NSColor.FromRgb(255, 255, 0).CGColor,
            AppKit.NSColor.FromRgb(255, 255, 255).CGColor,
        };

        // Pixel-based mode globals
        Dictionary<int, BitmapFormatEnum> bitmapFormatMap;
        /// <summary>
        /// Keyed by the ID passed to DefineCursor. Defining the same ID again replaces its entry.
        /// </summary>
        Dictionary<int, CursorCacheEntry> cursorCache;
        /// <summary>
        /// ID of the selected shape, or -1 when none has been selected. -1 also means "redisplay"
        /// in SetCurrentCursor, so it can never be stored there as a real selection.
        /// </summary>
        int currentCursorShape;

        // Translates the remote control/VNC/etc. view into a device and renders
        // graphics there.
        IRemoteControlSurface rcSurface;

        // Enables passing mouse events back to remote
        IMouseEmulator mouseEmulator;
        /// <summary>
        /// Rectangles drawn since the last Render, in view coordinates (the surface's ViewOrigin
        /// has been subtracted). Every add and the Render drain lock the list itself, so an add
        /// cannot fall between RenderDisplay and Clear.
        /// </summary>
        List<CGRect> changedScreenRegions;

        // Last known position of the remote pointer
        CGPoint currentCursorPosition;

        // Last desktop layout, used to avoid rebuilding the viewport
        RECT LastScreenBoundsRectangle;
        /// <summary>
        /// Holds the caller's list reference, not a copy, so the next comparison sees whatever that
        /// list contains at that time.
        /// </summary>
        List<RECT> LastClipRegionRectangles;

        /// <summary>
        /// Creates the display and enables it for rendering
        /// </summary>
        public PrxGraphicsDisplayMac(IProxyGraphicsContainer Container) : base()
        {
            // All state is set up in Init, so rendering starts enabled and no context exists until
            // a mode is set.
            Init(Container);
        }

        /// <summary>
        /// Gets/sets the surface that displays the rendered graphics
        /// </summary>
        public IRemoteControlSurface RCSurface {
            get {
                return rcSurface;
            }
            set {
                rcSurface = value;
            }
        }

        /// <summary>
        /// Falls back to the origin when no surface is attached. This is the surface's pointer
        /// position, separate from currentCursorPosition, which holds the last remote position.
        /// </summary>
        public CGPoint CurrentPointerPosition {
            get {
                if (rcSurface == null)
                    return new CGPoint(0.0f, 0.0f);
                return rcSurface.CurrentPointerPosition;
            }
        }

        /// <summary>
        /// Write-only. Already painted areas keep the old color until SetDesktopClipRegion next
        /// rebuilds.
        /// </summary>
        public CGColor BackgroundColor {
            set {
                backgroundColor = value;
            }
        }

        /// <summary>
        /// Resets the display state and defines the supported bitmap formats.
        /// </summary>
        private void Init (IProxyGraphicsContainer Container)
        {
            // Starts far outside any real desktop, so a pointer redisplayed before the first
            // MoveCursor has no meaningful on-screen position.
            currentCursorPosition = new CGPoint(float.MaxValue, float.MaxValue);
            changedScreenRegions = new List<CGRect>();

            renderEnabled = true;
            context = null;
            container = Container;

            bitmapFormatMap = new Dictionary<int, BitmapFormatEnum>();
            // Depths 2, 3 and 4 all map to BI_RGB with 4 in the low 16 bits. SetDisplayBitmap
            // reads those bits as bytes per pixel and accepts only 4, so every supported depth is
            // handled as 32-bit data.
            bitmapFormatMap[2] = BitmapFormatEnum.BI_RGB | (BitmapFormatEnum)4;
            bitmapFormatMap[3] = BitmapFormatEnum.BI_RGB | (BitmapFormatEnum)4;
            bitmapFormatMap[4] = BitmapFormatEnum.BI_RGB | (BitmapFormatEnum)4;

            cursorCache = new Dictionary<int, CursorCacheEntry>();
            // No cursor is selected until SetCurrentCursor receives a real ID.
            currentCursorShape = -1;

            mouseEmulator = null;
            rcSurface = null;

            // Together with the null list, this makes the first SetDesktopClipRegion rebuild,
            // because its early exit needs a non-null, non-empty previous list.
            LastScreenBoundsRectangle = new RECT(0, 0, 0, 0);
            LastClipRegionRectangles = null;
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for any depth other than 2, 3 or 4.
        /// </summary>
        public BitmapFormatEnum GetBitmapFormat(int BytesPerPixel)
        {
            return bitmapFormatMap[BytesPerPixel];
        }

        /// <summary>
        /// Holds the CGImages and data providers built from one cursor shape, plus its alpha flag,
        /// version and hotspot. The images are created once, in the constructor.
        /// </summary>
        class CursorCacheEntry
        {
            /// <summary>
            /// Image built from the color part of the shape data. SetCurrentCursor passes it to the
            /// surface together with the mask image.
            /// </summary>
            CoreGraphics.CGImage cursorImageNoMask;
            CoreGraphics.CGImage maskImage;
            CGDataProvider cursorImageProvider;
            CGDataProvider maskImageProvider;
            /// <summary>
            /// Holds the shape after FixShape, so 24-bit data is already widened to 32 bits here.
            /// </summary>
            CURSORSHAPE16 CursorShape;

            public CursorCacheEntry (CURSORSHAPE16 Shape, bool IsAlpha, int Version)
            {
                // FixShape must run before GenerateCursorImage, because image creation reads the
                // widened 32-bit layout and its csBitsPixel.
                CursorShape = FixShape(Shape);
                IsAlphaCursor = IsAlpha;
                CursorVersion = Version;
                GenerateCursorImage();
            }

            public bool IsAlphaCursor { get; protected set; }
            public int CursorVersion { get; protected set; }
            public int HotX { get; protected set; }
            public int HotY { get; protected set; }

            public CoreGraphics.CGImage CursorImage {
                get {
                    return cursorImageNoMask;
                }
            }

            public CoreGraphics.CGImage MaskImage {
                get {
                    return maskImage;
                }
            }

            /// <summary>
            /// Caches the shape of the cursor and creates it as a graphics image
            /// </summary>
            private void GenerateCursorImage ()
            {
                // csBits holds a 1-bit mask followed by the color pixels, and the two images are
                // cut from those two ranges.
                short maskLength = 0;

                // A zero-sized shape produces no images. Selecting it later hands the surface null
                // images with hotspot 0,0.
                if (CursorShape.csWidth == 0 || CursorShape.csHeight == 0) {
                    cursorImageNoMask = null;
                    maskImage = null;
                    HotX = 0;
                    HotY = 0;
                    return;
                }

                // The mask has one bit per pixel and csMaskWidthBytes bytes per row. For example,
                // 32 rows of 4 bytes give 128 bytes, and the color data starts at offset 128.
                // CursorShapeFitsData rejects lengths above short.MaxValue, so the cast cannot
                // wrap for shapes that passed it.
                maskLength = (short)(CursorShape.csHeight * CursorShape.csMaskWidthBytes);
                maskImageProvider = new CGDataProvider(CursorShape.csBits, 0, maskLength);
                maskImage = CGImage.CreateMask
                            (
                                CursorShape.csWidth, //width,
                                CursorShape.csHeight, //height,
                                1, //bitsPerComponent,
                                1, //bitsPerPixel,
                                CursorShape.csMaskWidthBytes, //bytesPerRow,
                                maskImageProvider, //provider,
                                null, //decode,
                                false //shouldInterpolate
                            )
                            ;

                // The color image reads from just past the mask to the end of csBits.
                cursorImageProvider = new CGDataProvider(CursorShape.csBits, maskLength, CursorShape.csBits.Length - maskLength);
                // A 1 bpp shape becomes a 1-bit gray image. Any other depth becomes RGB with 8
                // bits per component, with the fourth byte of each pixel ignored (NoneSkipLast).
                // The row stride is width × bits ÷ 8, so a 32-pixel 32 bpp row takes 128 bytes.
                cursorImageNoMask = new CGImage
                                (
                                    CursorShape.csWidth, //width,
                                    CursorShape.csHeight, //height,
                                    CursorShape.csBitsPixel == 1 ? 1 : 8, //bitsPerComponent,
                                    CursorShape.csBitsPixel, //bitsPerPixel,
                                    CursorShape.csWidth * CursorShape.csBitsPixel / 8, //bytesPerRow,
                                    (CursorShape.csBitsPixel == 1 ? CGColorSpace.CreateDeviceGray() : CGColorSpace.CreateDeviceRGB()), //space,
                                    CursorShape.csBitsPixel == 1 ? CGBitmapFlags.None : CGBitmapFlags.NoneSkipLast,
                                    cursorImageProvider, //provider,
                                    null, //decode,
                                    false, //shouldInterpolate
                                    CGColorRenderingIntent.Default //intent
                                );

                // The hotspot is copied only when images exist; the zero-size case above sets 0,0.
                HotX = CursorShape.csHotX;
                HotY = CursorShape.csHotY;
            }

            /// <summary>
            /// Some cursors can't be mapped directly, this does any preprocessing for the shapes
            /// </summary>
            private CURSORSHAPE16 FixShape(CURSORSHAPE16 Shape)
            {
                // A 24-bit shape is widened to 32 bits so the RGB image can use a 4-byte stride.
                // The mask bytes are copied unchanged.
                if (Shape.csBitsPixel == 24) {
                    // Convert to a 32 bit cursor shape for simple RGB blit...
                    int MaskLength = Shape.csMaskWidthBytes * Shape.csHeight;
                    Shape.csBitsPixel = 32;
                    // The loop copies each 3-byte pixel into a 4-byte slot and leaves the fourth
                    // byte zero, which NoneSkipLast then ignores. For example, pixel 2 moves from
                    // mask offset +6 to +8.
                    byte[] NewCursorData = new byte[MaskLength + Shape.csWidth * Shape.csBitsPixel * Shape.csHeight];

                    // Copy the mask part...
                    Buffer.BlockCopy(Shape.csBits, 0, NewCursorData, 0, MaskLength);

                    // Convert the cursor part...
                    for (int i = 0; i < Shape.csHeight * Shape.csWidth; ++i)
                        Buffer.BlockCopy(Shape.csBits, MaskLength + i * 3, NewCursorData, MaskLength + i * 4, 3);

                    Shape.csBits = NewCursorData;
                }

                return Shape;
            }
        }

        /// <summary>
        /// Draws the decoded JPEG at Rect's top-left using the image's own pixel size; Rect's width
        /// and height are not used. Errors are logged and swallowed, unlike SetDisplayBitmap, which
        /// rethrows.
        /// </summary>
        public void SetDisplayJPEG(byte[] JPEGImageData, RECT Rect)
        {
            if (context == null)
                return;

            try {
                using (CGDataProvider provider = new CGDataProvider(JPEGImageData, 0, JPEGImageData.Length)) {
                    using (CGImage jpegImage = CGImage.FromJPEG(provider, null, false, CGColorRenderingIntent.Default)) {
                        // When the data cannot be decoded as JPEG and FromJPEG yields null,
                        // nothing is drawn or recorded.
                        if (jpegImage != null) {
                            CGRect drawRect = new CGRect(Rect.Left, Rect.Top, jpegImage.Width, jpegImage.Height);
                            // Maps the rectangle through the context's current transform into
                            // device space, which DrawImage then uses.
                            CGRect contextDrawRect = context.ConvertRectToDeviceSpace (drawRect);

                            context.DrawImage(contextDrawRect, jpegImage);
                            context.Flush();

                            lock (changedScreenRegions) {
                                // The changed region is stored in view coordinates by subtracting
                                // the surface's ViewOrigin. With no surface attached this throws,
                                // and the catch below logs it.
                                drawRect.Offset(-rcSurface.ViewOrigin.X, -rcSurface.ViewOrigin.Y);
                                changedScreenRegions.Add(drawRect);
                            }
                        }
                    }
                }
            } catch (Exception e) {
                Debug.Log.WriteInfo (0x200000uL, "SetDisplayJPEG exception: {0}", e.Message);
            }
        }

        public void SetDisplayBitmap(byte[] RawImageData, RECT Rect, BitmapFormatEnum BitmapFormat)
        {
            int BitsPerComponent = 0;
            int BytesPerRow = 0;
            CGImageAlphaInfo AlphaInfo;

            if (context == null)
                return;

            try {
                // The low 16 bits give bytes per pixel; BI_RGB | 4 from GetBitmapFormat yields 4.
                int BytesPerPixel = (int)BitmapFormat & 0xffff;

                if (!BitmapFormat.HasFlag(BitmapFormatEnum.BI_RGB))
                    throw new Exception("Unsupported bitmap format");

                // Only 32-bit pixels are accepted, with the first byte of each ignored
                // (NoneSkipFirst). A 100-pixel-wide rect needs 400 bytes per row and 400 × Height
                // bytes in all.
                if (BytesPerPixel == 4) {
                    BitsPerComponent = 8;
                    BytesPerRow = 4 * Rect.Width;
                    AlphaInfo = CGImageAlphaInfo.NoneSkipFirst;
                } else {
                    throw new Exception("Unsupported bitmap format");
                }

                // A temporary context wraps RawImageData and ToImage snapshots it. Both are
                // disposed when the block ends, so only the drawn pixels remain in the main
                // context.
                using (CGBitmapContext offScreenContext = new CGBitmapContext(RawImageData, Rect.Width, Rect.Height, BitsPerComponent, BytesPerRow, CGColorSpace.CreateDeviceRGB(), AlphaInfo))
                using (CGImage offScreenImage = offScreenContext.ToImage()) {
                    CGRect DrawRect = new CGRect(Rect.Left, Rect.Top, Rect.Width, Rect.Height);
                    CGRect ContextDrawRect = context.ConvertRectToDeviceSpace(DrawRect);

                    context.DrawImage(ContextDrawRect, offScreenImage);
                    context.Flush();

                    lock (changedScreenRegions) {
                        DrawRect.Offset(-rcSurface.ViewOrigin.X, -rcSurface.ViewOrigin.Y);
                        changedScreenRegions.Add(DrawRect);
                    }
                }
            } catch (Exception e) {
                Debug.Log.WriteInfo (0x200000uL, "SetDisplayBitmap exception: {0}", e.Message);
                // Rethrows after logging, so the caller sees a failed bitmap update.
                throw;
            }
        }

        /// <summary>
        /// Exposes the live context. SetGraphicsMode and SetTextMode dispose it and create a new
        /// one, so a caller must not keep it across a mode change.
        /// </summary>
        public CGBitmapContext OffscreenContext {
            get {
                return context;
            }
        }

        /// <summary>
        /// Compares all four edges, so rectangles count as equal only when identical.
        /// </summary>
        public bool EqualRECTs (RECT a, RECT b)
        {
            return
                ( a.Left == b.Left ) &&
                ( a.Top == b.Top ) &&
                ( a.Right == b.Right ) &&
                ( a.Bottom == b.Bottom );
        }

        /// <summary>
        /// Since we are rendering to a scaled and translated context, we have to
        /// convert screen rect coordinates (upper left) into CG coordinates for
        /// UI draws suitable for GUIs.
        ///
        /// This is different from the raw context drawing done in SetDisplayJPEG,
        /// etc.
        ///
        /// </summary>
        /// <param name="ScreenBoundsRectangle"></param>
        /// <param name="ClipRegionRectangles"></param>
        public void SetDesktopClipRegion (RECT ScreenBoundsRectangle, List<RECT> ClipRegionRectangles)
        {
            // Don't rebuild the viewport if we don't have to...
            if (EqualRECTs (LastScreenBoundsRectangle, ScreenBoundsRectangle) &&
                LastClipRegionRectangles != null &&
                LastClipRegionRectangles.Count > 0 &&
                LastClipRegionRectangles.Count == ClipRegionRectangles.Count
            ) {
                // Compares the rectangles pair by pair in order, so the same rectangles in a
                // different order count as a change and cause a rebuild.
                bool Same = true;
                for (int i = 0; i < LastClipRegionRectangles.Count; ++i) {
                    if (!EqualRECTs(LastClipRegionRectangles[i], ClipRegionRectangles[i])) {
                        Same = false;
                        break;
                    }
                }

                // An unchanged layout returns without repainting or calling Render.
                if (Same)
                    return;
            }

            // Recorded before repainting, so the next call compares against this layout.
            LastScreenBoundsRectangle = ScreenBoundsRectangle;
            LastClipRegionRectangles = ClipRegionRectangles;

            // ClipToRects narrows the clip it finds, so the last layout's clip is dropped first.
            context.ResetClip();
            // Covers the whole screen bounds with the background, erasing the previous layout's
            // borders.
            context.SetFillColor(backgroundColor);
            context.FillRect(context.ConvertRectToDeviceSpace(ConvertRect(ScreenBoundsRectangle)));

            // Holds the bounds first and then each monitor rectangle, in unconverted screen
            // coordinates, for container.SetMonitorRects.
            List<CGRect> screenRects = new List<CGRect>();
            screenRects.Add(ConvertRect(ScreenBoundsRectangle));

            CGRect[] rects = new CGRect[ClipRegionRectangles.Count];
            for (int i = 0 ; i < ClipRegionRectangles.Count ; i++) {
                CGRect normalRect = ConvertRect (ClipRegionRectangles[i]);
                screenRects.Add(new CGRect(normalRect.X, normalRect.Y, normalRect.Width, normalRect.Height));
                CGRect rect = context.ConvertRectToDeviceSpace(normalRect);
                // Stores the device rectangle before inflation; CGRect is a value type, so the
                // Inflate below changes only the local copy.
                rects[i] = rect;
                // Grows 4 pixels on each side; a 100×50 rect at (10,10) becomes 108×58 at (6,6).
                // Filling it paints a magenta block that the later background fill trims to a
                // frame.
                rect.Inflate(4, 4);
                context.SetFillColor (clipRegionBorderColor);
                context.FillRect (rect);
            }

            // From here on, fills and image draws reach only pixels inside the monitor rectangles.
            context.ClipToRects(rects);
            context.SetFillColor(backgroundColor);
            // Repaints the monitor interiors with the background. This covers the magenta inside
            // each rectangle and leaves only the 4-pixel frame outside it.
            context.FillRect(context.ConvertRectToDeviceSpace(ConvertRect(ScreenBoundsRectangle)));

            // The container gets the new monitor layout, then Render pushes the queued regions to
            // the surface.
            container.SetMonitorRects(screenRects);
            Render();
        }

        /// <summary>
        /// Tests the point against the container's Desktop list, not against screenRects. A null
        /// list or a miss returns false.
        /// </summary>
        public bool PointInMonitor(CGPoint pt)
        {
            List<CGRect> desktop = ((RemoteControlConnectionWindowController)container).Desktop;

            if (desktop != null) {
                foreach (var mon in desktop) {
                    if (mon.Contains(pt))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies the values as they are; no axis flip or device conversion happens here.
        /// </summary>
        private CGRect ConvertRect(RECT RCRect)
        {
            return new CGRect(RCRect.Left, RCRect.Top, RCRect.Width, RCRect.Height);
        }

        /// <summary>
        /// Swaps the red and blue channels of the color part of cursor image data.
        /// </summary>
        private void AdjustColorCursorData(byte BitsPerPixel, ref byte[] Data, int Offset, int Length)
        {
            // At 32 bpp, bytes 0 and 2 of every 4-byte pixel are swapped and byte 3 is untouched;
            // any other depth is treated as 3-byte pixels. The loop stops before a partial
            // trailing pixel, so a length of 10 at 4-byte stride swaps 2 pixels and leaves 2
            // bytes.
            if (BitsPerPixel == 0x20) {
                for (int i = Offset; i + 4 <= Offset + Length; i += 4) {
                    byte tmp = Data[i + 2];
                    Data[i + 2] = Data[i + 0];
                    Data[i + 0] = tmp;
                }
            } else {
                for (int i = Offset; i + 3 <= Offset + Length; i += 3) {
                    byte tmp = Data[i + 2];
                    Data[i + 2] = Data[i + 0];
                    Data[i + 0] = tmp;
                }
            }
        }

        /// <summary>
        /// Defines a cursor shape
        /// </summary>
        /// <param name="nID">ID to save cursor into.</param>
        /// <param name="CursorShape">Format is AND/XOR mask</param>
        /// <param name="IsAlphaBlended">Indicates alpha blending rather than AND/XOR AntiAlias masking.</param>
        /// <param name="CursorVersion">If remote can keep track of cursor versions, a new version means invalidate
        ///                             the cached copy.  Can be ignored if remote doesn't support versions.</param>
        public void DefineCursor(int nID, CURSORSHAPE16 CursorShape, bool IsAlphaBlended, int CursorVersion)
        {
            // A shape whose header does not fit its data is logged and dropped; any earlier entry
            // for nID stays cached.
            if (!CursorShapeFitsData(CursorShape)) {
                Debug.Log.WriteInfo (0x200000uL, "DefineCursor: cursor shape {0} does not match its data length", nID);
                return;
            }

            // 1-bit shapes have no color channels to swap.
            if (CursorShape.csBitsPixel > 1) {
                short MaskLength = (short)(CursorShape.csHeight * CursorShape.csMaskWidthBytes);
                // The swap changes the bytes of the caller's array in place. It runs before
                // CursorCacheEntry widens 24-bit data, so the 3-byte stride still matches the
                // layout.
                AdjustColorCursorData(CursorShape.csBitsPixel, ref CursorShape.csBits, MaskLength, CursorShape.csBits.Length - MaskLength);
            }

            // Replaces any entry for nID. The currently shown pointer is not updated until
            // SetCurrentCursor is called.
            cursorCache[nID] = new CursorCacheEntry(CursorShape, IsAlphaBlended, CursorVersion);
        }

        /// <summary>
        /// Checks that the mask and color data described by the shape header fit in its bits.
        /// </summary>
        private static bool CursorShapeFitsData(CURSORSHAPE16 Shape)
        {
            // Missing data is rejected outright.
            if (Shape.csBits == null)
                return false;
            // A zero-sized shape is accepted whatever its data, and becomes an entry with no
            // images.
            if (Shape.csWidth == 0 || Shape.csHeight == 0)
                return true;

            // Widening to long keeps the products below from overflowing int.
            long width = Shape.csWidth;
            long height = Shape.csHeight;
            long maskWidthBytes = Shape.csMaskWidthBytes;
            // Each mask row must hold at least one bit per pixel; a width of 32 needs
            // csMaskWidthBytes of 4 or more.
            if (width < 0 || height < 0 || maskWidthBytes * 8 < width)
                return false;

            long maskLength = height * maskWidthBytes;
            // The short.MaxValue limit matches the casts to short in DefineCursor and
            // GenerateCursorImage.
            if (maskLength > short.MaxValue || maskLength > Shape.csBits.Length)
                return false;

            // For example, 32×32 at 24 bpp needs 32 × 24 ÷ 8 = 96 bytes per row times 32 rows, so
            // 3072 color bytes after the mask.
            long colorLength = width * Shape.csBitsPixel / 8 * height;
            return colorLength <= Shape.csBits.Length - maskLength;
        }

        /// <summary>
        /// Sets the current cursor to one that had previously been defined with DefineCursor()
        /// </summary>
        /// <param name="ShapeID">A cached cursor shape ID or -1 to request current cursor be redisplayed.</param>
        public void SetCurrentCursor(int ShapeID)
        {
            // -1 keeps the previous selection and only pushes it again.
            if (ShapeID != -1)
                currentCursorShape = ShapeID;

            // An unknown ID is still stored as current, but nothing is shown until that ID is
            // defined and selected again; MoveCursor also skips it.
            if (cursorCache.ContainsKey (currentCursorShape)) {
                CursorCacheEntry cacheEntry = cursorCache[currentCursorShape];
                // While rendering is disabled the selection is only stored, and EnableRender
                // reapplies it.
                if (renderEnabled && rcSurface != null)
                    rcSurface.SetPointer(currentCursorPosition, false, cacheEntry.MaskImage, cacheEntry.CursorImage, cacheEntry.HotX, cacheEntry.HotY);
            }
        }

        /// <summary>
        /// Moves the cursor to a new position.
        /// </summary>
        /// <param name="X"></param>
        /// <param name="Y"></param>
        /// <param name="FlagSameAsMaster">The position of the master is identical.</param>
        public void MoveCursor(int X, int Y, bool FlagSameAsMaster)
        {
            // The position is stored even when nothing is shown, so EnableRender can restore it.
            currentCursorPosition = new CGPoint (X, Y);

            if (cursorCache.ContainsKey(currentCursorShape)) {
                // Passes null images and -1 hotspots instead of the cached entry's, unlike
                // SetCurrentCursor.
                if (renderEnabled && rcSurface != null)
                    rcSurface.SetPointer (currentCursorPosition, FlagSameAsMaster, null, null, -1, -1);
            }
        }

        /// <summary>
        /// Caret updates are accepted and ignored.
        /// </summary>
        public void SetCaretPosition(RECT caretRect)
        {

        }

        /// <summary>
        /// Moves a rectangle on the screen for smooth scrolling, etc.
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        public void MoveRect(POINT from, RECT to)
        {
            // Copies screen content with the destination's size from a source point, for example
            // from (0,20) to (0,0), to scroll up by 20 pixels.
            if (context == null)
                 return;

            // The source rectangle is in the snapshot image's pixel coordinates, while the
            // destination goes through ConvertRectToDeviceSpace like the other draws.
            CGRect inRect = new CGRect(from.X, from.Y, to.Width, to.Height);
            CGRect outRect = ConvertRect(to);
            CGRect inContextRect = context.ConvertRectToDeviceSpace(outRect);

            // Copies the whole context into an image first and crops that, so overlapping source
            // and destination areas read pixels that have not yet been overwritten.
            using (CGImage renderedImage = context.ToImage())
            using (CGImage sourceImage = renderedImage?.WithImageInRect(inRect)) {
                context.DrawImage(inContextRect, sourceImage);
                context.Flush();
            }

            lock (changedScreenRegions) {
                // Needs rcSurface to be set for the view offset; there is no catch here.
                outRect.Offset(-rcSurface.ViewOrigin.X, -rcSurface.ViewOrigin.Y);
                changedScreenRegions.Add(outRect);
            }
        }

        public void Render()
        {
            // While disabled, changed regions stay queued and are sent with the first Render after
            // rendering is enabled again.
            if (!renderEnabled)
                return;

            try {
                if (rcSurface != null) {
                    // The lock stays held while the surface renders, so no region added at that
                    // moment can be cleared without being rendered.
                    lock (changedScreenRegions) {
                        rcSurface.RenderDisplay(changedScreenRegions);
                        changedScreenRegions.Clear();
                    }
                }
            } catch (Exception e) {
                // When RenderDisplay throws, Clear is skipped, so the same regions are sent again
                // on the next Render.
                Debug.Log.WriteInfo (0x200000uL, "Render exception: {0}", e.Message);
            }
        }

        public void SetGraphicsMode(int Width, int Height, int BytesPerPixel)
        {
            // The old context is released before the new one is created.
            if (context != null) {
                context.Dispose();
                context = null;
            }

            // BytesPerPixel is not used: the context is always 32-bit premultiplied RGBA with a 4
            // × Width stride, and CoreGraphics allocates its memory because the data argument is
            // null.
            context = new CGBitmapContext(null, Width, Height, 8, 4 * Width, CGColorSpace.CreateDeviceRGB(), CGImageAlphaInfo.PremultipliedLast);
            if (rcSurface != null) {
                // Casts the surface to RCLayer, so any other IRemoteControlSurface implementation
                // throws InvalidCastException here.
                CGBitmapContext existingContext = ((RCLayer)rcSurface).GetOffscreenContext();
                // The new context goes to the surface only when the surface's current context is
                // missing or differs in width, height, component depth or stride.
                if (existingContext == null || existingContext.Width != Width || existingContext.Height != Height || existingContext.BitsPerComponent != 8 || existingContext.BytesPerRow != 4 * Width) {
                    rcSurface.SetOffscreenContext(context);
                }
            }

            // The container is sized to the framebuffer, then Render flushes any queued regions.
            container.SetContentSize(Width, Height);
            Render();
        }

        public void SetTextMode (int Rows, int Columns)
        {
            textRows = Rows;
            textColumns = Columns;

            // Get font metrics...
            textFont = new CoreText.CTFont("Courier", 12);
            // Builds a row of Columns 'x' characters and measures it in the fixed 12-point Courier
            // font; textWidth is that width rounded to the nearest pixel.
            string numbers = "";
            for (int i = 0; i < Columns; ++i) {
                numbers += "x";
            }
            Foundation.NSMutableAttributedString drawingString = new Foundation.NSMutableAttributedString(numbers);
            drawingString.AddAttributes (new CoreText.CTStringAttributes {
                Font = textFont,
            }, new Foundation.NSRange(0, numbers.Length));

            CoreText.CTLine line = new CoreText.CTLine(drawingString);
            textWidth = (int)Math.Floor(line.GetTypographicBounds() + 0.5);

            textLineHeight = textFont.AscentMetric + textFont.DescentMetric + textFont.LeadingMetric;
            // Each row gets the line height plus one pixel. A 15-pixel line with 25 rows gives
            // floor(16 × 25 + 0.5) = 400.
            textHeight = (int)Math.Floor((textLineHeight + 1) * Rows + 0.5);

            if (context != null) {
                context.Dispose();
                context = null;
            }

            // Text mode uses a 32-bit context with the first byte ignored, unlike the
            // premultiplied RGBA of graphics mode.
            context = new CGBitmapContext(null, textWidth, textHeight, 8, textWidth * 4, CGColorSpace.CreateDeviceRGB(), CGImageAlphaInfo.NoneSkipFirst);

            // Unlike SetGraphicsMode, the text context is always handed to an attached surface.
            if (rcSurface != null)
                rcSurface.SetOffscreenContext(context);

            container.SetContentSize(textWidth, textHeight);
            Render();
        }

        public void SetTextScreenData(CHARATTR[] ScreenData)
        {
            int i, j;

            // The whole text area is cleared and queued as one changed region. The surface and
            // context are used without null checks, so SetTextMode must have run with a surface
            // attached.
            CGRect rc = new CGRect(0, 0, textWidth, textHeight);
            context.ClearRect (rc);

            rc.Offset (-rcSurface.ViewOrigin.X, -rcSurface.ViewOrigin.Y);
            lock (changedScreenRegions) {
                changedScreenRegions.Add(rc);
            }

            // Starts at the top edge in CoreGraphics' bottom-left-origin coordinates, so row 0 is
            // drawn at the top.
            CGPoint pt = new CGPoint(0, textHeight);
            for (i = 0 ; i < textRows ; i++) {
                // ScreenData is row-major with cell (i,j) at i × textColumns + j, so it must hold
                // at least textRows × textColumns entries.
                byte[] lineBytes = new byte[textColumns];
                for (j = 0 ; j < textColumns ; j++)
                    lineBytes[j] = ScreenData[i*textColumns+j].ch;
                // ASCII decoding turns bytes above 127 into '?'.
                string str = Encoding.ASCII.GetString(lineBytes);
                Foundation.NSMutableAttributedString drawingString = new Foundation.NSMutableAttributedString(str);

                drawingString.AddAttributes (new CoreText.CTStringAttributes {
                    Font = textFont,
                }, new Foundation.NSRange(0, str.Length));

                drawingString.BeginEditing();

                for (j = 0 ; j < textColumns ; j++) {
                    CoreText.CTStringAttributes fgbg = new CoreText.CTStringAttributes();
                    // The low nibble selects the foreground and the high nibble the background;
                    // attr 0x1F gives white (15) on blue (1).
                    fgbg.ForegroundColor = TextModePalette[ScreenData[i*textColumns+j].attr & 0xf];
                    fgbg.BackgroundColor = TextModePalette[(ScreenData[i*textColumns+j].attr >> 4) & 0xf];
                    drawingString.AddAttributes (fgbg, new Foundation.NSRange (j, 1));
                }

                drawingString.EndEditing();

                var line = new CoreText.CTLine(drawingString);
                // Steps down one line height before each row, because TextPosition sets the
                // baseline the line is drawn from.
                pt.Y -= textLineHeight;
                pt.X = 0;
                context.TextPosition = pt;
                line.Draw (context);
            }
        }

        /// <summary>
        /// Drawing into the context continues while disabled; only output to the surface stops.
        /// </summary>
        public void DisableRender()
        {
            Debug.Log.WriteInfo (0x200000uL, "DISABLE RENDER");
            renderEnabled = false;
        }

        public void EnableRender()
        {
            Debug.Log.WriteInfo (0x200000uL, "ENABLE RENDER");
            renderEnabled = true;

            // -1 pushes the stored cursor shape again, then the stored position is resent with
            // FlagSameAsMaster true.
            SetCurrentCursor (-1);
            MoveCursor ((int)(currentCursorPosition.X), (int)(currentCursorPosition.Y), true);
        }

        /// <summary>
        /// Explicit interface implementation with no effect; a completed screen triggers nothing
        /// here.
        /// </summary>
        void PrxGraphicsDisplay.ScreenComplete()
        {
        }
    }
}
