using System;

namespace Jalbevio.Iris.Client.Wrapper
{
	/// <summary>
	/// Carries the new connection status of an IrisMessenger.
	/// </summary>
	public class ConnectionEventArgs : EventArgs
	{
		/// <summary>
		/// The status the connection has changed to
		/// </summary>
		public IrisConnectionStatus Status { get; set; }
	}
}
