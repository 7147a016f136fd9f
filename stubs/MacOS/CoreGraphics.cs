// Stand-in for Apple's CoreGraphics framework on these Linux machines. Geometry is real; a bitmap
// context and an image carry their size and no pixels; drawing calls are recorded in the context.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CoreGraphics
{
	public struct CGPoint
	{
		public static readonly CGPoint Empty;

		public CGPoint(nfloat x, nfloat y)
		{
			X = x;
			Y = y;
		}

		public CGPoint(double x, double y) : this((nfloat)x, (nfloat)y)
		{
		}

		public nfloat X { get; set; }
		public nfloat Y { get; set; }

		public static bool operator ==(CGPoint a, CGPoint b) => a.X == b.X && a.Y == b.Y;
		public static bool operator !=(CGPoint a, CGPoint b) => !(a == b);
		public override bool Equals(object o) => o is CGPoint p && p == this;
		public override int GetHashCode() => HashCode.Combine(X, Y);
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{X={0}, Y={1}}}", X, Y);
	}

	public struct CGSize
	{
		public static readonly CGSize Empty;

		public CGSize(nfloat width, nfloat height)
		{
			Width = width;
			Height = height;
		}

		public CGSize(double width, double height) : this((nfloat)width, (nfloat)height)
		{
		}

		public nfloat Width { get; set; }
		public nfloat Height { get; set; }

		public static bool operator ==(CGSize a, CGSize b) => a.Width == b.Width && a.Height == b.Height;
		public static bool operator !=(CGSize a, CGSize b) => !(a == b);
		public override bool Equals(object o) => o is CGSize s && s == this;
		public override int GetHashCode() => HashCode.Combine(Width, Height);
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{Width={0}, Height={1}}}", Width, Height);
	}

	public struct CGRect
	{
		public static readonly CGRect Empty;

		public CGRect(nfloat x, nfloat y, nfloat width, nfloat height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		public CGRect(double x, double y, double width, double height) : this((nfloat)x, (nfloat)y, (nfloat)width, (nfloat)height)
		{
		}

		public CGRect(CGPoint location, CGSize size) : this(location.X, location.Y, size.Width, size.Height)
		{
		}

		public nfloat X { get; set; }
		public nfloat Y { get; set; }
		public nfloat Width { get; set; }
		public nfloat Height { get; set; }
		public nfloat Right => X + Width;
		public nfloat Bottom => Y + Height;
		/// <summary>
		/// A negative width or height counts as empty here, whereas CoreGraphics standardizes such
		/// a rect first and treats it as empty only when a side is zero or the rect is null.
		/// </summary>
		public bool IsEmpty => Width <= 0 || Height <= 0;

		public CGPoint Location
		{
			get { return new CGPoint(X, Y); }
			set { X = value.X; Y = value.Y; }
		}

		public CGSize Size
		{
			get { return new CGSize(Width, Height); }
			set { Width = value.Width; Height = value.Height; }
		}

		public bool Contains(CGPoint pt) => pt.X >= X && pt.X < Right && pt.Y >= Y && pt.Y < Bottom;

		public void Offset(nfloat dx, nfloat dy)
		{
			X += dx;
			Y += dy;
		}

		public void Inflate(nfloat x, nfloat y)
		{
			X -= x;
			Y -= y;
			Width += 2 * x;
			Height += 2 * y;
		}

		/// <summary>The common part of two rects; Empty when they do not overlap.</summary>
		public static CGRect Intersect(CGRect a, CGRect b)
		{
			nfloat x = nfloat.Max(a.X, b.X), y = nfloat.Max(a.Y, b.Y);
			nfloat r = nfloat.Min(a.Right, b.Right), t = nfloat.Min(a.Bottom, b.Bottom);
			// When the rects do not overlap, the result is Empty with its origin at zero, whereas
			// CoreGraphics gives the null rect.
			return (r <= x || t <= y) ? Empty : new CGRect(x, y, r - x, t - y);
		}

		public static CGRect Union(CGRect a, CGRect b)
		{
			// Any empty rect is skipped here, whereas CoreGraphics skips only the null rect, so
			// there a zero-sized rect lying away from the other rect still widens the union.
			if (a.IsEmpty)
				return b;
			if (b.IsEmpty)
				return a;
			nfloat x = nfloat.Min(a.X, b.X), y = nfloat.Min(a.Y, b.Y);
			return new CGRect(x, y, nfloat.Max(a.Right, b.Right) - x, nfloat.Max(a.Bottom, b.Bottom) - y);
		}

		public static bool operator ==(CGRect a, CGRect b) => a.Location == b.Location && a.Size == b.Size;
		public static bool operator !=(CGRect a, CGRect b) => !(a == b);
		public override bool Equals(object o) => o is CGRect r && r == this;
		public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{X={0},Y={1},Width={2},Height={3}}}", X, Y, Width, Height);
	}

	public enum CGBlendMode
	{
		Normal = 0,
		Difference = 10,
		Copy = 17
	}

	public enum CGImageAlphaInfo : uint
	{
		None = 0,
		PremultipliedLast = 1,
		NoneSkipFirst = 6
	}

	[Flags]
	public enum CGBitmapFlags : uint
	{
		None = 0,
		NoneSkipLast = 5
	}

	public enum CGColorRenderingIntent
	{
		Default
	}

	public class CGColor
	{
		public CGColor(nfloat red, nfloat green, nfloat blue) : this(red, green, blue, 1)
		{
		}

		public CGColor(nfloat red, nfloat green, nfloat blue, nfloat alpha)
		{
			Components = new nfloat[] { red, green, blue, alpha };
		}

		public nfloat[] Components { get; }

		public override string ToString() => string.Join(",", Components);
	}

	public class CGColorSpace
	{
		CGColorSpace(int components)
		{
			Components = components;
		}

		public nint Components { get; }

		public static CGColorSpace CreateDeviceRGB() => new CGColorSpace(3);
		public static CGColorSpace CreateDeviceGray() => new CGColorSpace(1);
	}

	/// <summary>
	/// Bytes an image reads: a checked range of the caller's array.
	/// </summary>
	public class CGDataProvider : IDisposable
	{
		public CGDataProvider(byte[] buffer, int offset, int count)
		{
			ArgumentNullException.ThrowIfNull(buffer);
			if (offset < 0 || count < 0 || offset + count > buffer.Length)
				throw new ArgumentException("The range lies outside the buffer");
			Bytes = new ArraySegment<byte>(buffer, offset, count);
		}

		public ArraySegment<byte> Bytes { get; }

		public void Dispose()
		{
		}
	}

	public class CGImage : IDisposable
	{
		CGImage(nint width, nint height, nint bitsPerComponent, nint bitsPerPixel, nint bytesPerRow, bool isMask)
		{
			Width = width;
			Height = height;
			BitsPerComponent = bitsPerComponent;
			BitsPerPixel = bitsPerPixel;
			BytesPerRow = bytesPerRow;
			IsMask = isMask;
		}

		public CGImage(int width, int height, int bitsPerComponent, int bitsPerPixel, int bytesPerRow, CGColorSpace colorSpace,
			CGBitmapFlags bitmapFlags, CGDataProvider provider, nfloat[] decode, bool shouldInterpolate, CGColorRenderingIntent intent)
			: this(width, height, bitsPerComponent, bitsPerPixel, bytesPerRow, false)
		{
			CheckProvider(provider, height, bytesPerRow);
		}

		internal static CGImage OfSize(nint width, nint height, nint bitsPerPixel)
		{
			return new CGImage(width, height, 8, bitsPerPixel, width * bitsPerPixel / 8, false);
		}

		public nint Width { get; private set; }
		public nint Height { get; private set; }
		public nint BitsPerComponent { get; }
		public nint BitsPerPixel { get; }
		public nint BytesPerRow { get; }
		public bool IsMask { get; }

		public static CGImage CreateMask(int width, int height, int bitsPerComponent, int bitsPerPixel, int bytesPerRow,
			CGDataProvider provider, nfloat[] decode, bool shouldInterpolate)
		{
			CheckProvider(provider, height, bytesPerRow);
			return new CGImage(width, height, bitsPerComponent, bitsPerPixel, bytesPerRow, true);
		}

		static void CheckProvider(CGDataProvider provider, int height, int bytesPerRow)
		{
			if (provider == null || provider.Bytes.Count < (long)height * bytesPerRow)
				throw new ArgumentException("The provider holds too few bytes for the image");
		}

		/// <summary>
		/// Reads the size from the JPEG's frame header; null for data that is not a JPEG.
		/// </summary>
		public static CGImage FromJPEG(CGDataProvider provider, nfloat[] decode, bool shouldInterpolate, CGColorRenderingIntent intent)
		{
			ArraySegment<byte> b = provider.Bytes;
			if (b.Count < 4 || b[0] != 0xFF || b[1] != 0xD8)
				return null;
			int i = 2;
			while (i + 4 <= b.Count && b[i] == 0xFF)
			{
				byte marker = b[i + 1];
				int length = (b[i + 2] << 8) | b[i + 3];
				// SOF0 to SOF15 carry the frame size; C4, C8 and CC are other segments.
				bool frame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
				if (frame && i + 9 <= b.Count)
				{
					int height = (b[i + 5] << 8) | b[i + 6];
					int width = (b[i + 7] << 8) | b[i + 8];
					return (width == 0 || height == 0) ? null : OfSize(width, height, 32);
				}
				i += 2 + length;
			}
			return null;
		}

		/// <summary>The part of the image inside the rect; null when they do not overlap.</summary>
		public CGImage WithImageInRect(CGRect rect)
		{
			CGRect part = CGRect.Intersect(rect, new CGRect(0, 0, Width, Height));
			if (part.IsEmpty)
				return null;
			return new CGImage((nint)Math.Ceiling((double)part.Width), (nint)Math.Ceiling((double)part.Height), BitsPerComponent, BitsPerPixel,
				(nint)Math.Ceiling((double)part.Width) * BitsPerPixel / 8, IsMask);
		}

		public CGImage WithMask(CGImage mask)
		{
			ArgumentNullException.ThrowIfNull(mask);
			return new CGImage(Width, Height, BitsPerComponent, BitsPerPixel, BytesPerRow, false);
		}

		public void Dispose()
		{
		}

		public override string ToString() => string.Format("{0}x{1}", Width, Height);
	}

	/// <summary>
	/// A drawing destination. It keeps no pixels: each drawing call is recorded in Calls.
	/// </summary>
	public class CGContext : IDisposable
	{
		public CGContext(CGRect clip)
		{
			bounds = clip;
			clipBox = clip;
		}

		CGRect bounds, clipBox;

		/// <summary>The drawing calls made on this context, in order; what a run reads.</summary>
		public List<string> Calls { get; } = new List<string>();

		public CGPoint TextPosition { get; set; }

		public CGRect GetClipBoundingBox() => clipBox;

		public void ClipToRects(CGRect[] rects)
		{
			CGRect union = CGRect.Empty;
			foreach (CGRect r in rects)
				union = CGRect.Union(union, r);
			clipBox = CGRect.Intersect(clipBox, union);
			Calls.Add("ClipToRects " + string.Join(" ", rects));
		}

		public void ResetClip()
		{
			clipBox = bounds;
			Calls.Add("ResetClip");
		}

		// The context's transform is the identity.
		public CGRect ConvertRectToDeviceSpace(CGRect rect) => rect;

		public void SetBlendMode(CGBlendMode mode) => Calls.Add("SetBlendMode " + mode);
		public void SetFillColor(CGColor color) => Calls.Add("SetFillColor " + color);
		public void SetFillColor(nfloat red, nfloat green, nfloat blue, nfloat alpha) => SetFillColor(new CGColor(red, green, blue, alpha));
		public void FillRect(CGRect rect) => Calls.Add("FillRect " + rect);
		public void ClearRect(CGRect rect) => Calls.Add("ClearRect " + rect);

		public void DrawImage(CGRect rect, CGImage image)
		{
			ArgumentNullException.ThrowIfNull(image);
			Calls.Add("DrawImage " + rect + " " + image);
		}

		public void Flush()
		{
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
	}

	public class CGBitmapContext : CGContext
	{
		public CGBitmapContext(byte[] data, nint width, nint height, nint bitsPerComponent, nint bytesPerRow, CGColorSpace colorSpace,
			CGImageAlphaInfo bitmapInfo) : base(new CGRect(0, 0, width, height))
		{
			nint bitsPerPixel = bitsPerComponent * (colorSpace.Components + (bitmapInfo == CGImageAlphaInfo.None ? 0 : 1));
			if (bytesPerRow == 0)
				bytesPerRow = width * bitsPerPixel / 8;
			if (width <= 0 || height <= 0 || bytesPerRow < width * bitsPerPixel / 8)
				throw new ArgumentException("Invalid bitmap context size");
			if (data != null && data.Length < (long)bytesPerRow * height)
				throw new ArgumentException("The data is too small for the bitmap context");
			Width = width;
			Height = height;
			BitsPerComponent = bitsPerComponent;
			BitsPerPixel = bitsPerPixel;
			BytesPerRow = bytesPerRow;
		}

		public nint Width { get; private set; }
		public nint Height { get; private set; }
		public nint BitsPerComponent { get; }
		public nint BitsPerPixel { get; }
		public nint BytesPerRow { get; }

		/// <summary>An image of the context's size; null once the context is released.</summary>
		public CGImage ToImage() => Width == 0 ? null : CGImage.OfSize(Width, Height, BitsPerPixel);

		// A released context reads 0 by 0, as it does on macOS.
		protected override void Dispose(bool disposing)
		{
			Width = 0;
			Height = 0;
			base.Dispose(disposing);
		}
	}
}
