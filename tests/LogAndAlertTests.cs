/*
 * Checks the wording of the clipboard file-failure alert and the logger's filtering by an enabled
 * mask, including the mask read from the environment.
 */
using System;
using System.IO;
using Proxy;
using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.Utility.PrxLog;
using Xunit;

namespace Master.Tests
{
	public class LogAndAlertTests
	{
		[Fact]
		public void AlertListsFiveFailuresThenSaysMoreOccurred()
		{
			ClipboardAlerts alert = new ClipboardAlerts();
			// unchecked because 0x80070005 exceeds int.MaxValue; it becomes a negative int that
			// the alert shows as an HRESULT.
			alert.AddFileAlert("a.txt", unchecked((int)0x80070005));
			alert.AddFileAlert("b.txt", 255);
			// Seven failures in all: five are listed and the sixth entry is the closing sentence,
			// so file6 and file7 never appear.
			for (int i = 3; i <= 7; i++)
				alert.AddFileAlert("file" + i, 255);

			string[] entries = alert.InformativeText.Split("\r\n\r\n");
			Assert.Equal(6, entries.Length);
			Assert.Equal("a.txt\r\nAccess is denied. (0x80070005 (E_ACCESSDENIED))", entries[0]);
			Assert.Equal("b.txt\r\nError 000000FF", entries[1]);
			Assert.Equal("file5\r\nError 000000FF", entries[4]);
			Assert.Equal("Additional errors occurred.", entries[5]);
		}

		[Fact]
		public void LogWritesOnlyEntriesOfAnEnabledCategory()
		{
			StringWriter error = new StringWriter();
			TextWriter saved = Console.Error;
			// Console.Error and Debug.Log are process-wide, so both are restored in the finally
			// block.
			Console.SetError(error);
			try
			{
				Debug.Log.EnabledMask = InstanceLogger.LOGMASK_EVENT;
				// Its category is not in the enabled mask, so the single-line assertion below
				// shows it was dropped.
				Debug.Log.WriteInfo(0x200000, "not {0}", "written");
				new InstanceLogger(Debug.Log, this).WriteInfo(InstanceLogger.LOGMASK_EVENT, "moved to {0}", 7);
			}
			finally
			{
				Console.SetError(saved);
				Debug.Log.EnabledMask = 0;
			}
			string line = Assert.Single(error.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries));
			Assert.Contains("[Master]", line);
			Assert.Contains("LogAndAlertTests#", line);
			Assert.EndsWith("moved to 7", line.TrimEnd());
		}

		[Fact]
		public void LogMaskIsReadFromTheEnvironmentInHex()
		{
			// The value carries a 0x prefix and is read as hex.
			Environment.SetEnvironmentVariable("PRXLOG_MASK", "0x400000");
			try
			{
				Assert.Equal(0x400000ul, new Logger("Test").EnabledMask);
			}
			finally
			{
				Environment.SetEnvironmentVariable("PRXLOG_MASK", null);
			}
			// With the variable removed a new Logger starts at 0, so the mask is read when a
			// Logger is constructed.
			Assert.Equal(0ul, new Logger("Test").EnabledMask);
		}
	}
}
