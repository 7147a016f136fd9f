using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using AppKit;
using CoreGraphics;
using Proxy.Mono.Mac.Master;
using Xunit;

// The program and the macOS stand-in keep one application and one session list per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Master.Tests
{
	/// <summary>
	/// Starts the program as a person would, over a sessions file with two hosts and a recording.
	/// </summary>
	static class TestProgram
	{
		[ModuleInitializer]
		internal static void UseTestSessionsFile()
		{
			string config = Path.Combine(Path.GetTempPath(), "master-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(config, "Master"));
			File.Copy(Path.Combine(AppContext.BaseDirectory, "RecentSessions.json"), Path.Combine(config, "Master", "RecentSessions.json"));
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
		}

		public static string SessionsFile => Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "Master", "RecentSessions.json");

		public static NSWindow Start()
		{
			MainClass.Main(new string[0]);
			return NSApplication.SharedApplication.KeyWindow;
		}

		public static NSTableView Table(NSWindow Window, string FirstColumn)
		{
			return Window.ContentView.Subviews.OfType<NSTableView>().Single(t => t.TableColumns()[0].Identifier == FirstColumn);
		}

		public static string[] Column(NSTableView Table, int Column)
		{
			return Enumerable.Range(0, (int)Table.RowCount).Select(r => ((NSTableCellView)Table.GetView(Column, r, false)).TextField.StringValue).ToArray();
		}

		// A point a few pixels into a row, in the window's coordinates.
		public static CGPoint RowPoint(NSTableView Table, int Row)
		{
			return Table.ConvertPointToView(new CGPoint(10, Table.Bounds.Height - Row * Table.RowHeight - 5), null);
		}

		public static void Click(NSWindow Window, CGPoint Point, int Count = 1)
		{
			Window.SendEvent(Mouse(NSEventType.LeftMouseDown, Point, Count));
			Window.SendEvent(Mouse(NSEventType.LeftMouseUp, Point, Count));
		}

		public static NSEvent Mouse(NSEventType Type, CGPoint Point, int Count = 1, NSEventModifierMask Flags = 0)
		{
			return NSEvent.MouseEvent(Type, Point, Flags, 0, 0, null, 0, Count, 1);
		}

		public static void Menu(string Title, string Item)
		{
			NSMenu menu = NSApplication.SharedApplication.MainMenu.ItemWithTitle(Title).Submenu;
			menu.PerformActionForItem(Array.IndexOf(menu.Items, menu.ItemWithTitle(Item)));
		}

		/// <summary>Starts the recording's session with a double-click, as a person would.</summary>
		public static RemoteControlConnectionWindowController OpenSession()
		{
			NSWindow main = Start();
			Click(main, RowPoint(Table(main, "recordingSessionId"), 0), 2);
			return (RemoteControlConnectionWindowController)NSApplication.SharedApplication.KeyWindow.WindowController;
		}
	}
}
