using System.Collections.Generic;
using CoreGraphics;

namespace Proxy.Mono.Mac.Master
{
	/// <summary>
	/// What holds a display: told the remote desktop's size and its monitors.
	/// </summary>
	public interface IProxyGraphicsContainer
	{
		// The first rect is the whole desktop, the others its monitors.
		void SetMonitorRects(List<CGRect> MonitorRects);
		void SetContentSize(int Width, int Height);
	}
}
