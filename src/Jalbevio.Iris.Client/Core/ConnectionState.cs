namespace Jalbevio.Iris.Client.Core
{
	/// <summary>
	/// Enumeration of possible states for an Iris client connection
	/// </summary>
	public enum ConnectionState
	{
		/// <summary>
		/// Starting state before any connect attempt; later drops use Disconnected.
		/// </summary>
		Unconnected,
		Connecting,
		Connected,
		Disconnecting,
		Disconnected
	}
}
