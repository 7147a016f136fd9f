// Stand-in for Apple's Foundation framework: plain managed objects with the real API's names; the
// run loop fires its timers when a run asks it to run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using CoreText;
using ObjCRuntime;

namespace Foundation
{
	/// <summary>
	/// Managed imitations of Foundation types with no native objects behind them; a scheduled timer
	/// fires only inside NSRunLoop.RunUntil on the thread that created it.
	/// </summary>
	public class NSObject : IDisposable
	{
		public NSObject()
		{
		}

		protected NSObject(NativeHandle handle)
		{
			Handle = handle;
		}

		public NativeHandle Handle { get; }

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Empty here, so disposing releases nothing; in Xamarin.Mac, disposing releases the
		/// object's native counterpart.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
	public class ExportAttribute : Attribute
	{
		public ExportAttribute(string selector)
		{
			Selector = selector;
		}

		public string Selector { get; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class RegisterAttribute : Attribute
	{
		/// <summary>
		/// The name is ignored; the real attribute registers the class with the Objective-C runtime
		/// under it.
		/// </summary>
		public RegisterAttribute(string name)
		{
		}
	}

	public struct NSRange
	{
		public NSRange(nint location, nint length)
		{
			Location = location;
			Length = length;
		}

		public nint Location;
		public nint Length;
	}

	public class NSCoder : NSObject
	{
	}

	public class NSDictionary : NSObject
	{
	}

	public class NSNotification : NSObject
	{
	}

	public class NSAttributedString : NSObject
	{
		public NSAttributedString(string str)
		{
			Value = str;
		}

		public string Value { get; }

		protected List<(CTStringAttributes Attributes, NSRange Range)> runs = new List<(CTStringAttributes, NSRange)>();

		/// <summary>The font set on the character at Index, if any.</summary>
		internal CTFont FontAt(int Index)
		{
			CTFont font = null;
			foreach (var run in runs)
				if (run.Attributes.Font != null && Index >= run.Range.Location && Index < run.Range.Location + run.Range.Length)
					font = run.Attributes.Font;
			return font;
		}
	}

	public class NSMutableAttributedString : NSAttributedString
	{
		public NSMutableAttributedString(string str) : base(str)
		{
		}

		public void AddAttributes(CTStringAttributes attrs, NSRange range)
		{
			if (range.Location < 0 || range.Length < 0 || range.Location + range.Length > Value.Length)
				throw new ArgumentOutOfRangeException(nameof(range));
			runs.Add((attrs, range));
		}

		public void BeginEditing()
		{
		}

		public void EndEditing()
		{
		}
	}

	/// <summary>An instant, as seconds since 2001-01-01 00:00:00 UTC.</summary>
	public class NSDate : NSObject
	{
		internal static readonly DateTime ReferenceDate = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		NSDate(double seconds)
		{
			SecondsSinceReferenceDate = seconds;
		}

		public double SecondsSinceReferenceDate { get; }

		public static NSDate Now => FromTimeIntervalSinceReferenceDate((DateTime.UtcNow - ReferenceDate).TotalSeconds);

		public static NSDate FromTimeIntervalSinceReferenceDate(double secs) => new NSDate(secs);

		public NSDate AddSeconds(double seconds) => new NSDate(SecondsSinceReferenceDate + seconds);

		internal DateTime ToUniversal() => ReferenceDate.AddSeconds(SecondsSinceReferenceDate);
	}

	public enum NSDateFormatterStyle : ulong
	{
		None,
		Short
	}

	/// <summary>Formats in the local time zone with the current culture's short patterns.</summary>
	public class NSDateFormatter : NSObject
	{
		public NSDateFormatterStyle DateStyle { get; set; }
		public NSDateFormatterStyle TimeStyle { get; set; }

		public string StringFor(NSObject value)
		{
			if (!(value is NSDate date))
				return null;
			DateTime local = date.ToUniversal().ToLocalTime();
			var parts = new List<string>();
			if (DateStyle != NSDateFormatterStyle.None)
				parts.Add(local.ToString("d", CultureInfo.CurrentCulture));
			if (TimeStyle != NSDateFormatterStyle.None)
				parts.Add(local.ToString("t", CultureInfo.CurrentCulture));
			return string.Join(" ", parts);
		}
	}

	public class NSTimer : NSObject
	{
		NSTimer(double seconds, Action<NSTimer> block)
		{
			Interval = seconds;
			this.block = block;
			FireDate = DateTime.UtcNow.AddSeconds(seconds);
		}

		Action<NSTimer> block;

		public double Interval { get; }
		public bool IsValid { get; private set; } = true;
		internal DateTime FireDate { get; private set; }

		/// <summary>A timer on the current run loop that fires every Seconds until invalidated.</summary>
		public static NSTimer CreateRepeatingScheduledTimer(double seconds, Action<NSTimer> block)
		{
			NSTimer timer = new NSTimer(seconds, block);
			NSRunLoop.Current.Add(timer);
			return timer;
		}

		public void Invalidate()
		{
			IsValid = false;
		}

		internal void Fire()
		{
			// Stepping from the previous fire date makes a late run fire once per missed interval;
			// a real repeating NSTimer fires once and skips the missed ones.
			FireDate = FireDate.AddSeconds(Interval);
			block(this);
		}
	}

	public class NSRunLoop : NSObject
	{
		static readonly ThreadLocal<NSRunLoop> current = new ThreadLocal<NSRunLoop>(() => new NSRunLoop());

		public static NSRunLoop Current => current.Value;

		List<NSTimer> timers = new List<NSTimer>();

		internal void Add(NSTimer timer)
		{
			timers.Add(timer);
		}

		/// <summary>Runs until the date, firing each timer as it falls due.</summary>
		public void RunUntil(NSDate date)
		{
			DateTime limit = date.ToUniversal();
			while (true)
			{
				timers.RemoveAll(t => !t.IsValid);
				NSTimer next = timers.MinBy(t => t.FireDate);
				bool due = next != null && next.FireDate <= limit;
				TimeSpan wait = (due ? next.FireDate : limit) - DateTime.UtcNow;
				if (wait > TimeSpan.Zero)
					Thread.Sleep(wait);
				if (!due)
					return;
				next.Fire();
			}
		}
	}
}
