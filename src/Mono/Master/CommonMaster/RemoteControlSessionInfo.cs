using System;

namespace Proxy.Mono.Master.CommonMaster
{
	/// <summary>
	/// One remote-control session the user has connected to, or a recording of one.
	/// </summary>
	public class RemoteControlSessionInfo
	{
		public string SessionKey { get; set; }
		public string Hostname { get; set; }
		public string GatewayAddress { get; set; }
		public int GatewayPort { get; set; }
		public string Username { get; set; }
		public DateTime LastConnectTime { get; set; }
		public bool IsRecording { get; set; }
	}
}
