/*
 * Builds the main window that lists recent sessions and recordings, sets up the menus, and opens a
 * window for each session that the session manager starts. DidFinishLaunching first registers
 * OpenSession as the manager's callback. It then places two tables in an 800×600 view, and each
 * table's data source also serves as its delegate. Connection windows stay in a list until they
 * close. Menu commands act on whichever of those windows is key, and do nothing when the key
 * window is none of them.
 */
using System;
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using Foundation;
using Proxy.Mono.Master.CommonMaster;

namespace Proxy.Mono.Mac.Master
{
	[Register("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		NSWindow mainWindow;
		NSTableView hostsTable;
		NSTableView recordingsTable;
		RecentHostsViewDataSource hostsDataSource;
		RecentRecordingsViewDataSource recordingsDataSource;
		List<RemoteControlConnectionWindowController> connections = new List<RemoteControlConnectionWindowController>();

		public override void DidFinishLaunching(NSNotification Notification)
		{
			// This is set before any table exists, so a session started from either list gets its
			// connection window.
			RemoteControlSessionManager.Instance.OpenSession = OpenSession;

			mainWindow = new NSWindow(new CGRect(0, 0, 800, 600), NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Resizable, NSBackingStore.Buffered, false);
			mainWindow.Title = "Recent Sessions";
			mainWindow.ContentView = new NSView(new CGRect(0, 0, 800, 600));

			// AppKit's origin is bottom-left, so y 300 with height 300 puts the hosts table in the
			// upper half and the recordings table at y 0 below it.
			hostsTable = NewTable(new CGRect(0, 300, 800, 300), "hostName", "Host");
			hostsDataSource = new RecentHostsViewDataSource(hostsTable);
			hostsTable.WeakDataSource = hostsDataSource;
			hostsTable.WeakDelegate = hostsDataSource;
			hostsTable.ReloadData();

			recordingsTable = NewTable(new CGRect(0, 0, 800, 300), "recordingSessionId", "Recording");
			recordingsDataSource = new RecentRecordingsViewDataSource(recordingsTable);
			recordingsTable.WeakDataSource = recordingsDataSource;
			recordingsTable.WeakDelegate = recordingsDataSource;
			recordingsTable.ReloadData();

			mainWindow.ContentView.AddSubview(hostsTable);
			mainWindow.ContentView.AddSubview(recordingsTable);
			NSApplication.SharedApplication.MainMenu = NewMainMenu();
			mainWindow.MakeKeyAndOrderFront(this);
		}

		static NSTableView NewTable(CGRect Frame, string FirstColumn, string FirstTitle)
		{
			NSTableView table = new NSTableView(Frame);
			// Only the first column's identifier and title differ between the two tables; the
			// other four are the same for both.
			table.AddColumn(new NSTableColumn(FirstColumn) { Title = FirstTitle });
			table.AddColumn(new NSTableColumn("gateway") { Title = "Gateway" });
			table.AddColumn(new NSTableColumn("gatewayPort") { Title = "Port" });
			table.AddColumn(new NSTableColumn("lastConnectTime") { Title = "Last Connected" });
			table.AddColumn(new NSTableColumn("username") { Title = "User" });
			return table;
		}

		NSMenu NewMainMenu()
		{
			NSMenu edit = new NSMenu("Edit");
			edit.AddItem(new NSMenuItem("Delete", OnDelete));

			NSMenu connection = new NSMenu("Connection");
			// Adds one item per Keystroke value, titled with its enum name; C# gives each foreach
			// iteration its own key, so each lambda sends its own keystroke.
			foreach (RemoteControlConnectionView.Keystroke key in Enum.GetValues<RemoteControlConnectionView.Keystroke>())
				connection.AddItem(new NSMenuItem(key.ToString(), (sender, e) => KeyConnection()?.View.SendKeystroke(key)));
			connection.AddItem(new NSMenuItem("View Only", (sender, e) =>
			{
				// Flips view-only on the key connection window, and does nothing when the key
				// window is not a connection.
				RemoteControlConnectionWindowController key = KeyConnection();
				if (key != null)
					key.View.ViewOnly = !key.View.ViewOnly;
			}));
			connection.AddItem(new NSMenuItem("Fit to Window", (sender, e) => KeyConnection()?.ToggleFitToWindow()));
			// GetStringForType returns null when the pasteboard holds no text, and that null is
			// passed on as it is.
			connection.AddItem(new NSMenuItem("Paste as Keystrokes", (sender, e) =>
				KeyConnection()?.View.sendTextAsKeystrokes(NSPasteboard.GeneralPasteboard.GetStringForType(NSPasteboard.NSPasteboardTypeString))));

			NSMenu mainMenu = new NSMenu("Main");
			mainMenu.AddItem(new NSMenuItem("Edit") { Submenu = edit });
			mainMenu.AddItem(new NSMenuItem("Connection") { Submenu = connection });
			return mainMenu;
		}

		// Deletes the selected entry of whichever table has the focus.
		void OnDelete(object sender, EventArgs e)
		{
			// Acts only when one of the tables itself has focus. SelectedRow is -1 when no row is
			// selected, and that value is passed on unchanged.
			if (mainWindow.FirstResponder == hostsTable)
				hostsDataSource.DeleteItem((int)hostsTable.SelectedRow);
			else if (mainWindow.FirstResponder == recordingsTable)
				recordingsDataSource.DeleteItem((int)recordingsTable.SelectedRow);
		}

		RemoteControlConnectionWindowController KeyConnection()
		{
			NSWindow keyWindow = NSApplication.SharedApplication.KeyWindow;
			// Find returns null when the key window belongs to no connection, and the menu
			// handlers' ?. turns that null into a no-op.
			return connections.Find(c => c.Window == keyWindow);
		}

		void OpenSession(RemoteControlSessionInfo Session)
		{
			RemoteControlConnectionWindowController controller = new RemoteControlConnectionWindowController(Session);
			connections.Add(controller);
			// Removing the controller on WillClose keeps the list to open windows, so
			// KeyConnection can't match a window that has closed.
			controller.Window.WillClose += (sender, e) => connections.Remove(controller);
			controller.ShowWindow(this);
		}
	}
}
