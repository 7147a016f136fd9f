using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Proxy.Mono.Master.CommonMaster
{
	/// <summary>
	/// The recent sessions and recordings, kept in RecentSessions.json in the user's
	/// application-data folder.
	/// </summary>
	public class RemoteControlSessionManager
	{
		public static RemoteControlSessionManager Instance { get; } = new RemoteControlSessionManager(
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Master", "RecentSessions.json"));

		static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions { WriteIndented = true };

		string filePath;
		List<RemoteControlSessionInfo> sessions;

		RemoteControlSessionManager(string FilePath)
		{
			filePath = FilePath;
			// A missing file is an empty list.
			sessions = File.Exists(filePath)
				? JsonSerializer.Deserialize<List<RemoteControlSessionInfo>>(File.ReadAllText(filePath), jsonOptions)
				: new List<RemoteControlSessionInfo>();
		}

		public event EventHandler RecentListChanged;

		/// <summary>
		/// Set by the platform: opens a started session's window.
		/// </summary>
		public Action<RemoteControlSessionInfo> OpenSession { get; set; }

		public RemoteControlSessionInfo this[string SessionKey]
		{
			get { return sessions.Find(s => s.SessionKey == SessionKey); }
		}

		public IEnumerable<string> GetRecentRemoteControlSessions()
		{
			return SessionKeys(false);
		}

		public IEnumerable<string> GetRecordingSessions()
		{
			return SessionKeys(true);
		}

		// Keys of the sessions or of the recordings, most recent first.
		IEnumerable<string> SessionKeys(bool Recordings)
		{
			return sessions.Where(s => s.IsRecording == Recordings).OrderByDescending(s => s.LastConnectTime).Select(s => s.SessionKey);
		}

		public void StartSession(RemoteControlSessionInfo Session)
		{
			Session.LastConnectTime = DateTime.Now;
			Save();
			RecentListChanged?.Invoke(this, EventArgs.Empty);
			OpenSession?.Invoke(Session);
		}

		public void RemoveRecentSession(string SessionKey)
		{
			sessions.RemoveAll(s => s.SessionKey == SessionKey);
			Save();
			RecentListChanged?.Invoke(this, EventArgs.Empty);
		}

		void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(filePath));
			File.WriteAllText(filePath, JsonSerializer.Serialize(sessions, jsonOptions));
		}
	}
}
