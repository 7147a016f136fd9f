// Stand-in for Apple's CoreText framework: every font has the metrics of a monospaced face, whose
// advance is 0.6 em; drawing a line is recorded in the context.
using CoreGraphics;
using Foundation;

namespace CoreText
{
	public class CTFont
	{
		public CTFont(string name, nfloat size)
		{
			Size = size;
		}

		public nfloat Size { get; }
		public nfloat AscentMetric => Size * 0.75f;
		public nfloat DescentMetric => Size * 0.25f;
		public nfloat LeadingMetric => 0;
		public nfloat Advance => Size * 0.6f;
	}

	public class CTStringAttributes
	{
		public CTFont Font { get; set; }
		public CGColor ForegroundColor { get; set; }
		public CGColor BackgroundColor { get; set; }
	}

	public class CTLine
	{
		public CTLine(NSAttributedString value)
		{
			text = value.Value;
			font = value.FontAt(0);
		}

		string text;
		CTFont font;

		public double GetTypographicBounds()
		{
			return font == null ? 0 : text.Length * (double)font.Advance;
		}

		public void Draw(CGContext context)
		{
			context.Calls.Add("DrawText \"" + text + "\" at " + context.TextPosition);
		}
	}
}
