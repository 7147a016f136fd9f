using System;
using Foundation;

namespace Proxy.Mono.Mac.Master
{
	public static class DateTimeExtensions
	{
		static readonly DateTime referenceDate = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// The NSDate of the same instant; a time of unspecified kind counts as local.
		/// </summary>
		public static NSDate DateTimeToNSDate(this DateTime Date)
		{
			return NSDate.FromTimeIntervalSinceReferenceDate((Date.ToUniversalTime() - referenceDate).TotalSeconds);
		}
	}
}
