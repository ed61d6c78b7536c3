using System.Collections.Generic;
using System.Linq;

namespace Jalbevio.Iris.Client.Core
{
	/// <summary>
	/// Interface describing a connection to an Iris server
	/// </summary>
	public interface IServerConnection
	{
		/// <summary>
		/// The state of this connection
		/// </summary>
		ConnectionState State
		{
			get;
		}

		/// <summary>
		/// Map of client type names to their wire values
		/// </summary>
		Dictionary<string, byte> ClientTypeMap
		{
			// Write-only. ResetClientTypeMap clears it, so it has to be set again before names are
			// mapped.
			set;
		}

		/// <summary>
		/// Connects to one of the given servers
		/// </summary>
		/// <param name="servers">Ordered list of servers to try</param>
		/// <returns></returns>
		bool Connect(ServerData[] servers);

		/// <summary>
		/// Reconnects after a disconnect
		/// </summary>
		/// <returns></returns>
		bool Reconnect();

		/// <summary>
		/// Disconnects from the server
		/// </summary>
		/// <param name="timeout">time (ms) to wait</param>
		void Disconnect(int timeout);

		/// <summary>
		/// Sends a message over this connection
		/// </summary>
		/// <param name="m">message to send</param>
		void Send(Message m);

		/// <summary>
		/// Resets the client type map
		/// </summary>
		void ResetClientTypeMap();
	}
}
