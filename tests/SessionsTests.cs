/*
 * Drives the main window as a user would: reads the host and recording tables cell by cell, starts
 * a host with a double-click, and deletes rows through the Edit menu. After each change it reads
 * the sessions file, so the checks cover both the table and what was saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using AppKit;
using Proxy.Mono.Mac.Master;
using Proxy.Mono.Master.CommonMaster;
using Xunit;

namespace Master.Tests
{
	public class SessionsTests
	{
		[Fact]
		public void MainWindowListsStartsAndDeletesRecentSessions()
		{
			NSWindow main = TestProgram.Start();
			NSTableView hosts = TestProgram.Table(main, "hostName");
			NSTableView recordings = TestProgram.Table(main, "recordingSessionId");
			Assert.Equal("Recent Sessions", main.Title);
			Assert.Equal(new[] { "build-server", "accounting-pc" }, TestProgram.Column(hosts, 0));
			Assert.Equal(new[] { "gateway.example.com", "gateway.example.com" }, TestProgram.Column(hosts, 1));
			Assert.Equal(new[] { "8443", "443" }, TestProgram.Column(hosts, 2));
			Assert.Equal(new[] { "bob", "alice" }, TestProgram.Column(hosts, 4));
			Assert.Equal(new[] { "recording-2026-12-05" }, TestProgram.Column(recordings, 0));

			// A double-click on the older host starts it: it moves to the top and its window opens.
			DateTime before = DateTime.Now;
			// Row 1 is accounting-pc, the second and older host; a click count of 2 makes it a
			// double-click.
			TestProgram.Click(main, TestProgram.RowPoint(hosts, 1), 2);
			var controller = (RemoteControlConnectionWindowController)NSApplication.SharedApplication.KeyWindow.WindowController;
			Assert.Equal("accounting-pc", controller.Window.Title);
			Assert.Equal("gateway.example.com", controller.Connection.GatewayAddress);
			Assert.Equal(new[] { "accounting-pc", "build-server" }, TestProgram.Column(hosts, 0));
			var saved = JsonSerializer.Deserialize<List<RemoteControlSessionInfo>>(File.ReadAllText(TestProgram.SessionsFile));
			// The saved connect time is compared with a time taken before the click, so it passes
			// only if starting the host wrote a new time.
			Assert.True(saved.Single(s => s.SessionKey == "host-1").LastConnectTime >= before);

			// Delete with no row selected changes nothing; with the first row selected removes it.
			TestProgram.Click(main, TestProgram.RowPoint(hosts, 5));
			Assert.Equal(-1, (int)hosts.SelectedRow);
			TestProgram.Menu("Edit", "Delete");
			Assert.Equal(2, (int)hosts.RowCount);
			TestProgram.Click(main, TestProgram.RowPoint(hosts, 0));
			TestProgram.Menu("Edit", "Delete");
			Assert.Equal(new[] { "build-server" }, TestProgram.Column(hosts, 0));
			Assert.DoesNotContain("accounting-pc", File.ReadAllText(TestProgram.SessionsFile));
			// Deleting a host leaves the recording in the saved file.
			Assert.Contains("recording-2026-12-05", File.ReadAllText(TestProgram.SessionsFile));
		}
	}
}
