using System;
using System.Globalization;

namespace Proxy.Mono.Utility.PrxLog
{
	/// <summary>
	/// A module's log: each entry is one line on standard error, tagged with the module, written
	/// only when its mask shares a bit with the enabled mask.
	/// </summary>
	public class Logger
	{
		public Logger(string Module)
		{
			module = Module;
			// PRXLOG_MASK holds the enabled categories in hex; unset or unreadable leaves the log quiet.
			ulong mask;
			string setting = Environment.GetEnvironmentVariable("PRXLOG_MASK");
			if (setting != null && setting.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				setting = setting.Substring(2);
			EnabledMask = ulong.TryParse(setting, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out mask) ? mask : 0;
		}

		public ulong EnabledMask { get; set; }

		public void WriteInfo(ulong Mask, string Format, params object[] Args)
		{
			Write("INFO", Mask, Format, Args);
		}

		public void WriteDebug(ulong Mask, string Format, params object[] Args)
		{
			Write("DEBUG", Mask, Format, Args);
		}

		void Write(string Level, ulong Mask, string Format, object[] Args)
		{
			if ((Mask & EnabledMask) == 0)
				return;
			Console.Error.WriteLine("{0:HH:mm:ss.fff} [{1}] {2}: {3}", DateTime.Now, module, Level, string.Format(Format, Args));
		}

		string module;
	}
}
