using System;

namespace Jalbevio.Iris.Client.Core
{
	/// <summary>
	/// Delegate for handling connection status changes
	/// </summary>
	/// <param name="isConnected">If the connection is in the connected status</param>
	public delegate void ConnectionStatusChangeHandler(bool isConnected);
}
