/*
 * Fills an AppKit table with recent remote-control sessions and handles double-clicks on it.
 * NumberOfRowsInTable copies the session manager's recent-session ids into a list. Every later
 * lookup by row (cell views, double-click start, delete) indexes that same list, so row numbers
 * match the ids as of the last count. When the manager raises RecentListChanged the table reloads,
 * which asks for the count again and refreshes the list.
 */
using AppKit;
using Foundation;
using ObjCRuntime;
using Proxy.Mono.Master.CommonMaster;
using System.Collections.Generic;
using System;

namespace Proxy.Mono.Mac.Master
{
	public class RecentHostsViewDataSource : NSObject
	{
		#region Private Members

		/// <summary>
		/// Session ids in table row order, replaced on each row-count call; every other method uses
		/// it to turn a row number into a session.
		/// </summary>
		List<string> recentSessionIdList;
		NSTableView tableView;
		#endregion

		#region Constructors

		// Called when created from unmanaged code
		public RecentHostsViewDataSource(NativeHandle Handle) : base(Handle)
		{
		}

		public RecentHostsViewDataSource(NSTableView TableView)
		{
			tableView = TableView;
			tableView.DoubleClick += OnTableViewDoubleClick;
			// A change announced by the manager makes the table reload, so it re-reads the list.
			RemoteControlSessionManager.Instance.RecentListChanged += OnRecentSessionsListChanged;
		}
		#endregion

		#region Private Methods

		private void OnTableViewDoubleClick(object sender, EventArgs e)
		{
			// ClickedRow is -1 when the double-click lands off any row, for example on the header
			// or empty space; the bounds check skips that and any row past the list.
			nint row = tableView.ClickedRow;
			if ((row >= 0) && (row < recentSessionIdList.Count)) {
				RemoteControlSessionInfo session = RemoteControlSessionManager.Instance[recentSessionIdList[(int) row]];
				RemoteControlSessionManager.Instance.StartSession(session);
			}
		}
		#endregion

		#region NSTableViewDataSoure
		[Export("numberOfRowsInTableView:")]
		public int NumberOfRowsInTable(NSTableView TableView)
		{		
			// A fresh copy fixes the order for this pass, so row indexes used until the next
			// reload keep pointing at the same ids.
			recentSessionIdList = new List<string>(RemoteControlSessionManager.Instance.GetRecentRemoteControlSessions());
			return recentSessionIdList.Count;
		}

		[Export("tableView:viewForTableColumn:row:")]
		public NSView ViewForTableColumn(NSTableView TableView, NSTableColumn TableColumn, int Row)
		{
			RemoteControlSessionInfo sessionInfo = RemoteControlSessionManager.Instance[recentSessionIdList[Row]];

			if (TableColumn.Identifier == "hostName") {
				NSTableCellView view = (NSTableCellView) TableView.MakeView("hostNameCell", this);
				view.TextField.StringValue = sessionInfo.Hostname;
				return view;
			}

			if (TableColumn.Identifier == "gateway") {
				NSTableCellView view = (NSTableCellView) TableView.MakeView("gatewayCell", this);
				view.TextField.StringValue = sessionInfo.GatewayAddress;
				return view;
			}

			if (TableColumn.Identifier == "gatewayPort") {
				NSTableCellView view = (NSTableCellView) TableView.MakeView("gatewayPortCell", this);
				view.TextField.StringValue = sessionInfo.GatewayPort.ToString();
				return view;
			}

			if (TableColumn.Identifier == "lastConnectTime") {
				NSTableCellView view = (NSTableCellView) TableView.MakeView("lastConnectTimeCell", this);

				// One formatter is used twice, first for a short date only and then for a short
				// time only, and the two strings are joined with a space.
				NSDateFormatter dateFormat = new NSDateFormatter();
				dateFormat.DateStyle = NSDateFormatterStyle.Short;
				dateFormat.TimeStyle = NSDateFormatterStyle.None;
				NSDate date = sessionInfo.LastConnectTime.DateTimeToNSDate();
				string dateStr = dateFormat.StringFor(date);

				dateFormat.DateStyle = NSDateFormatterStyle.None;
				dateFormat.TimeStyle = NSDateFormatterStyle.Short;
				string timeStr = dateFormat.StringFor(date);
				view.TextField.StringValue = string.Format("{0} {1}", dateStr, timeStr);
				return view;
			}

			if (TableColumn.Identifier == "username") {
				NSTableCellView view = (NSTableCellView) TableView.MakeView("usernameCell", this);
				view.TextField.StringValue = sessionInfo.Username;
				return view;
			}
			// A column whose identifier is not listed above gets no view.
			return null;
		}

		public void DeleteItem(int Row)
		{
			// A row of -1, AppKit's value for no selection, is ignored; other rows go through the
			// list to the session key that the manager removes.
			if (Row != -1) {
				RemoteControlSessionInfo sessionInfo = RemoteControlSessionManager.Instance[recentSessionIdList[Row]];
				RemoteControlSessionManager.Instance.RemoveRecentSession(sessionInfo.SessionKey);
			}
		}

		private void OnRecentSessionsListChanged(object sender, EventArgs e) {
			tableView.ReloadData();
		}

		#endregion
	}
}
