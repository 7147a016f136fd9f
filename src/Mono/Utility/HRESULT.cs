using System;
using System.Runtime.InteropServices;

namespace Proxy.Mono.Utility.PrxCom
{
	public static class HRESULT
	{
		/// <summary>
		/// The text of a failure HRESULT, on one line; null for a success code, which has none.
		/// </summary>
		public static string GetProxyErrorString(int Error)
		{
			if (Error >= 0)
				return null;
			Exception e = Marshal.GetExceptionForHR(Error);
			return e == null ? null : string.Join(" ", e.Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
		}
	}
}
