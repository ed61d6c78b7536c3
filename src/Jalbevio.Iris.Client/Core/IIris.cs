using System;
using System.Linq;

namespace Jalbevio.Iris.Client.Core
{
	/// <summary>
	/// Interface to the Iris API.
	/// 
	/// The Iris API is responsible for all non-client-specific work such as setting up server connections for routing
	/// messages
	/// </summary>
	public interface IIris
	{
		/// <summary>
		/// The connection status of this Iris node's connection to the server
		/// </summary>
		ConnectionState State
		{
			// Read-only for callers; only the implementation changes it.
			get;
		}

		/// <summary>
		/// Connects to the server using servers defined in the server registry
		/// </summary>
		/// <returns>true if successful, false if already connected</returns>
		bool Connect();

		/// <summary>
		/// Connects to one of the defined servers if not already connected.
		/// Servers are attempted in order
		/// </summary>
		/// <param name="servers">Ordered list of servers to try</param>
		/// <returns>true if successful, false if already connected</returns>
		bool Connect(ServerData[] servers);

		/// <summary>
		/// Connects to a single server directly
		/// </summary>
		/// <param name="server">server to connect to</param>
		/// <param name="isSecure">if the connection should be encrypted or not</param>
		/// <returns>true if successful, false if already connected</returns>
		bool Connect(String server, bool isSecure);

		/// <summary>
		/// Triggers a reconnection to make our connection live again after a disconnect
		/// </summary>
		/// <returns>true if successful, false if already connected (or not connected at all)</returns>
		bool Reconnect();

		/// <summary>
		/// Triggers a disconnection from the iris server
		/// </summary>
		void Disconnect();

		/// <summary>
		/// Registers an Iris Client with this iris instance
		/// </summary>
		/// <param name="client">client to register</param>
		void RegisterClient(IIrisClient client);

		/// <summary>
		/// Deregisters an Iris Client from this iris instance
		/// </summary>
		/// <param name="client">Client to deregister</param>
		void DeregisterClient(IIrisClient client);

		/// <summary>
		/// Resolves a name to a clientId asynchronously
		/// </summary>
		/// <param name="requestingId"></param>
		/// <param name="name"></param>
		/// <param name="callback"></param>
		/// <remarks>
		/// This allows for. NameClientIds to be resolved faster.  If you know a NameClientId is needed,
		/// then you can queue up the resolution before you are ready to send.
		/// </remarks>
		void ResolveName(int requestingId, string name, NameResolverCalback callback);

		/// <summary>
		/// Gets a clientId for a name if the name has already been resolved
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		int? GetClientIdForName(string name);

		/// <summary>
		/// Gets the name for a clientId if the name has already been resolved
		/// </summary>
		/// <param name="clientId"></param>
		/// <returns></returns>
		string GetNameForClientId(int clientId);

		/// <summary>
		/// Sends a message to a Client's distribution server
		/// </summary>
		void Send(Message m);

		/// <summary>
		/// Deconstruct any resources currently being held by the service instance
		/// </summary>
		void Dispose();
	}
}
