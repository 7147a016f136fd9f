using System.Collections.Generic;
using CoreGraphics;

namespace Proxy.Mono.Mac.Master
{
	/// <summary>
	/// Where the display draws the remote screen and pointer.
	/// </summary>
	public interface IRemoteControlSurface
	{
		CGPoint ViewOrigin { get; }
		CGPoint CurrentPointerPosition { get; }
		void SetOffscreenContext(CGBitmapContext OffscreenContext);
		void SetPointer(CGPoint NewPointerPosition, bool FlagSameAsMaster, CGImage MaskImage, CGImage CursorImage, int HotX, int HotY);
		void RenderDisplay(List<CGRect> ChangedRegions);
	}
}
