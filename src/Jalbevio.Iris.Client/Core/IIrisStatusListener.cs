namespace Jalbevio.Iris.Client.Core
{
	/// <summary>
	/// Allows the observation of the connection status (disconnected, connecting, connected)
	/// </summary>
	public interface IIrisStatusListener
	{
		/// <summary>
		/// Called when the iris library is disconnected.
		/// </summary>
		/// <param name="isConnected">connection state</param>
		/// <param name="isExpected">if the connection change was expected</param>
		void OnConnectionStatusChange(bool isConnected, bool isExpected);
	}
}
