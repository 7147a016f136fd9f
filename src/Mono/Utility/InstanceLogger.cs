namespace Proxy.Mono.Utility.PrxLog
{
	/// <summary>
	/// Writes through a module's log, tagging each entry with the object it is about.
	/// </summary>
	public class InstanceLogger
	{
		/// <summary>
		/// Category of the input events a view receives and forwards.
		/// </summary>
		public const ulong LOGMASK_EVENT = 0x400000;

		public InstanceLogger(Logger Log, object Instance)
		{
			log = Log;
			// The hash code tells apart several instances of one class in the same log.
			tag = string.Format("{0}#{1:x8}", Instance.GetType().Name, Instance.GetHashCode());
		}

		public void WriteInfo(ulong Mask, string Format, params object[] Args)
		{
			log.WriteInfo(Mask, tag + " " + Format, Args);
		}

		Logger log;
		string tag;
	}
}
