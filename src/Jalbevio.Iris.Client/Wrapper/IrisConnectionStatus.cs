namespace Jalbevio.Iris.Client.Wrapper
{
	/// <summary>
	/// Enumeration of Possible States for an Iris Messenger connection
	/// </summary>
	public enum IrisConnectionStatus
	{
		/// <summary>
		/// Its order differs from ConnectionState, so map the two by name and never by number.
		/// </summary>
		WaitingToReconnect,
		Disconnected,
		Connected,
		Connecting,
		Closed
	}
}
