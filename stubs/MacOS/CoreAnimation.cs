// Stand-in for Apple's CoreAnimation framework: a layer keeps the rects it is asked to redraw and
// runs the display pass at once, with nothing composited on a screen.
using System.Collections.Generic;
using CoreGraphics;
using Foundation;

namespace CoreAnimation
{
	public class CALayer : NSObject
	{
		public virtual CGRect Frame { get; set; }

		public CGRect Bounds => new CGRect(0, 0, Frame.Width, Frame.Height);

		/// <summary>Every rect passed to SetNeedsDisplayInRect, in order; what a run reads.</summary>
		public List<CGRect> NeedsDisplayRects { get; } = new List<CGRect>();

		/// <summary>
		/// The display pass: DrawInContext gets a context clipped to the rect within the bounds.
		/// </summary>
		public virtual void SetNeedsDisplayInRect(CGRect r)
		{
			NeedsDisplayRects.Add(r);
			CGRect clip = CGRect.Intersect(r, Bounds);
			if (clip.IsEmpty)
				return;
			using (CGContext context = new CGContext(clip))
			{
				DrawInContext(context);
				LastDisplayCalls = context.Calls;
			}
		}

		/// <summary>What the last display pass drew.</summary>
		public List<string> LastDisplayCalls { get; private set; } = new List<string>();

		public virtual void DrawInContext(CGContext ctx)
		{
		}
	}

	public static class CATransaction
	{
		public static bool DisableActions { get; set; }

		public static void Begin()
		{
		}

		public static void Commit()
		{
		}

		public static void Flush()
		{
		}
	}
}
