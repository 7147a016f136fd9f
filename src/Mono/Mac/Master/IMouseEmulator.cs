namespace Proxy.Mono.Mac.Master
{
	/// <summary>
	/// Passes mouse events back to the remote computer; the display holds one but calls nothing on it.
	/// </summary>
	public interface IMouseEmulator
	{
	}
}
