/*
 * Manages one server connection on behalf of many client objects. It connects through an
 * IServerConnection and asks for a client type map. It registers and deregisters clients by
 * matching control replies to pending request ids, and routes incoming messages to the client
 * whose id equals the message destination. Name lookups use a local cache; misses are sent to the
 * server and their callbacks are parked by name until a reply arrives, with a 3000 ms timer
 * re-sending every outstanding lookup. An inactivity timer sends heartbeats during silence and
 * drops the link after repeated silence.
 */
using System;
using System.Collections.Generic;
using Common.Logging;
using Jalbevio.Iris.Client.Core.Impl;
using System.Threading;

namespace Jalbevio.Iris.Client.Core
{
	public class Iris : IIris
	{
		private static readonly ILog _log = LogManager.GetLogger(typeof(Iris));

		private IIdGenerator			_idGenerator;
		private ServerData[]			_servers;
		private IIrisStatusListener		_statusListener;
		private IServerConnection		_serverConnection;
		/// <summary>
		/// Registered clients, keyed by the server-assigned client id; an entry is added only when
		/// a RegisterClient reply reports success.
		/// </summary>
		private Dictionary<int, IIrisClient> _mapClients = new Dictionary<int, IIrisClient>();
		/// <summary>
		/// Clients awaiting a registration reply, keyed by the register message's "Message.Id"
		/// field, which HandleRegisterClient reads back from the reply.
		/// </summary>
		private Dictionary<string, IIrisClient> _mapPendingRegs = new Dictionary<string, IIrisClient>();
		private IResolvedNameCache		_nameCache = new ResolvedNameCache();
		/// <summary>
		/// True while a requested disconnect or reconnect is running; it decides whether
		/// HandleDeregisterClient pulses the disconnect waiter and what
		/// ConnectionStatusChangeHandler tells the listener.
		/// </summary>
		private bool					_isDisconnecting;
		/// <summary>
		/// Heartbeats sent since the last incoming message; MessageHandler resets it to 0 on any
		/// traffic.
		/// </summary>
		private int						_heartBeatCount;
		private System.Timers.Timer		_inactivityTimer;
		private System.Timers.Timer		_nameResolverTimer;
		/// <summary>
		/// Monitor object shared by WaitForDisconnect, which waits on it, and
		/// HandleDeregisterClient, which pulses it once the last client is gone.
		/// </summary>
		private object					_disconnectWaitObject = new Object();
		private AutoResetEvent			_reregistrationCompleteEvent = new AutoResetEvent (false);
		/// <summary>
		/// Outstanding name lookups with one callback set per name, so concurrent lookups of one
		/// name cost a single server request; guarded by locking the dictionary itself.
		/// </summary>
		private Dictionary<string, HashSet<NameResolverCalback> > _mapNameRequests = new Dictionary<string, HashSet<NameResolverCalback> > ();
		/// <summary>
		/// Inactivity interval in milliseconds, read only when the timer is created or reset.
		/// </summary>
		private int						_heartBeatPeriod = 60000;

		/// <summary>
		/// The connection gets this instance's MessageHandler and ConnectionStatusChangeHandler, so
		/// all inbound traffic and link changes come back here. The inactivity timer starts at once
		/// with the 60000 ms default but sends nothing until State is Connected. The name timer
		/// starts disabled and is enabled only by ResolveName.
		/// </summary>
		public Iris (ServerData[] servers, IIrisStatusListener statusListener, IIdGenerator idGenerator)
		{
			if (_log.IsDebugEnabled) _log.Debug ("Constructor:  IN");
			
			_servers = servers;
			_idGenerator = idGenerator;
			_statusListener = statusListener;
			_serverConnection = new ServerConnection (new IncomingMessageHandler (MessageHandler), new ConnectionStatusChangeHandler (ConnectionStatusChangeHandler));
			StartInactivityTimer ();
			_nameResolverTimer = new System.Timers.Timer (3000);
			_nameResolverTimer.AutoReset = true;
			_nameResolverTimer.Elapsed += NameResolverTimerCallback;
			_nameResolverTimer.Enabled = false;
			
			if (_log.IsDebugEnabled) _log.Debug ("Constructor:  OUT");
		}

		public Iris (ServerData[] servers, IIrisStatusListener statusListener) : this (servers, statusListener, new UUIDIdGenerator ())
		{
		}

		public Iris (string server, bool isSecure, IIrisStatusListener statusListener, IIdGenerator idGenerator) : this (new ServerData[1] {new ServerData (server, isSecure)}, statusListener, idGenerator)
		{
		}

		public Iris (string server, bool isSecure, IIrisStatusListener statusListener) : this (new ServerData[1] {new ServerData (server, isSecure)}, statusListener, new UUIDIdGenerator ())
		{
		}

		public Iris (string server, bool isSecure) : this (new ServerData[1] {new ServerData (server, isSecure)})
		{
		}

		/// <summary>
		/// With a null listener, connection status changes are handled internally but reported to
		/// no one.
		/// </summary>
		public Iris (ServerData[] servers) : this (servers, null, new UUIDIdGenerator ())
		{
		}

		public void Dispose ()
		{
			if (_log.IsDebugEnabled) _log.Debug ("Dispose:  IN");

			// Clients are deregistered and the link closed before the timers are stopped, and the
			// drop is marked as asked for. This allows up to 5000 ms for deregistration replies.
			Disconnect ();
			StopInactivityTimer ();
			StopNameResolutionTimer ();
			
			if (_log.IsDebugEnabled) _log.Debug ("Dispose:  OUT");
		}

		#region implemented abstract members of IIris
		/// <summary>
		/// The setter only stores the new connection; handlers are wired to a connection only by
		/// the constructor.
		/// </summary>
		public IServerConnection ServerConnection {
			get { return _serverConnection; }
			set { _serverConnection = value; }
		}

		public IResolvedNameCache NameCache {
			get { return _nameCache; }
			set { _nameCache = value; }
		}

		/// <summary>
		/// Cached names and pending lookups are cleared first so ids from an earlier session are
		/// not reused. Registered clients are left as they are. On success, a ClientTypeMapRequest
		/// is sent, whose reply is handled by HandleClientTypeMapResponse.
		/// </summary>
		public bool Connect ()
		{
			if (_log.IsDebugEnabled) _log.Debug ("Connect:  IN");

			_isDisconnecting = false;
			_nameCache.EmptyCache ();
			_mapNameRequests.Clear ();

			bool result = _serverConnection.Connect (_servers);

			if (result) {
				_serverConnection.Send (new Message (0, 0, "Unknown", 0, Message.FLG_CTRL, Message.ERR_NONE, new ClientTypeMapRequest ().asBytes ()));
			}

			if (_log.IsDebugEnabled) _log.Debug ("Connect:  OUT - result=" + result);
			return result;
		}

		/// <summary>
		/// Same steps as Connect(), but the given list is stored first, so later parameterless
		/// Connect() calls use it too.
		/// </summary>
		public bool Connect (ServerData[] servers)
		{
			if (_log.IsDebugEnabled) _log.Debug (string.Format ("Connect:  IN - servers.Length={0}", servers.Length));

			_isDisconnecting = false;
			_nameCache.EmptyCache ();
			_mapNameRequests.Clear ();
			this ._servers = servers;

			bool result = _serverConnection.Connect (this ._servers);

			if (result) {
				_serverConnection.Send (new Message (0, 0, "Unknown", 0, Message.FLG_CTRL, Message.ERR_NONE, new ClientTypeMapRequest ().asBytes ()));
			}

			if (_log.IsDebugEnabled) _log.Debug ("Connect:  OUT - result=" + result);
			return result;
		}

		/// <summary>
		/// Stores a one-entry server list built from the arguments, then connects exactly like the
		/// other overloads.
		/// </summary>
		public bool Connect (string server, bool isSecure)
		{
			if (_log.IsDebugEnabled) _log.Debug (string.Format ("Connect:  IN - server={0}, isSecure={1}", server, isSecure));

			_isDisconnecting = false;
			_nameCache.EmptyCache ();
			_mapNameRequests.Clear ();
			this ._servers = new ServerData[1] {new ServerData (server, isSecure)};

			bool result = _serverConnection.Connect (this ._servers);

			if (result) {
				_serverConnection.Send (new Message (0, 0, "Unknown", 0, Message.FLG_CTRL, Message.ERR_NONE, new ClientTypeMapRequest ().asBytes ()));
			}

			if (_log.IsDebugEnabled) _log.Debug ("Connect:  OUT - result=" + result);
			return result;
		}

		/// <summary>
		/// The flag is true while the connection reconnects, so a drop reported meanwhile reaches
		/// the listener as requested. Both client maps are cleared whatever the result, so every
		/// client must register again. Unlike Connect, pending name callbacks are kept.
		/// </summary>
		public bool Reconnect ()
		{
			if (_log.IsDebugEnabled) _log.Debug ("Reconnect:  IN");
			
			_nameCache.EmptyCache ();
			_isDisconnecting = true;

			bool result = _serverConnection.Reconnect ();
			_mapClients.Clear ();
			_mapPendingRegs.Clear ();
			_isDisconnecting = false;

			if (result) {
				_serverConnection.Send (new Message (0, 0, "Unknown", 0, Message.FLG_CTRL, Message.ERR_NONE, new ClientTypeMapRequest ().asBytes ()));
			}
			
			if (_log.IsDebugEnabled) _log.Debug ("Reconnect:  OUT - result=" + result);
			return result;
		}

		/// <summary>
		/// The flag is set before waiting, so drops reported during the wait count as requested;
		/// deregistration replies get up to 5000 ms.
		/// </summary>
		public void Disconnect ()
		{
			if (_log.IsDebugEnabled) _log.Debug ("Disconnect:  IN");
			_isDisconnecting = true;
			Disconnect (5000);
			if (_log.IsDebugEnabled) _log.Debug ("Disconnect:  OUT");
		}

		/// <summary>
		/// When connected with clients registered, each client is asked to deregister. The method
		/// then waits up to timeout for the map to empty, and closes the link with the same timeout
		/// whether or not every reply came. Called directly with no clients, it leaves the
		/// disconnecting flag unchanged.
		/// </summary>
		public void Disconnect (int timeout)
		{
			if (_log.IsDebugEnabled) _log.Debug ("Disconnect:  IN - timeout=" + timeout);

			if (_serverConnection.State == ConnectionState.Connected) {
				if (_log.IsTraceEnabled) _log.Trace (string.Format ("Disconnect:  Automatically deregistering {0} clients.", _mapClients.Count));

				if (_mapClients.Count > 0) {
					_isDisconnecting = true;
					// Deregistration replies remove entries from _mapClients, so iteration runs
					// over a snapshot of the values.
					List<IIrisClient> copy = new List<IIrisClient> (_mapClients.Values);

					foreach (IIrisClient client in copy) {
						if (_log.IsTraceEnabled) _log.Trace (string.Format ("Disconnect:  Deregistering '{0}'.", client.Name));
						client.Deregister ();
					}

					if (_log.IsTraceEnabled) _log.Trace ("Disconnecting:  Waiting for client deregistrations to complete.");
					WaitForDisconnect (timeout);
				}

				_serverConnection.Disconnect (timeout);
			}
			else {
				_serverConnection.Disconnect (timeout);
			}

			if (_log.IsDebugEnabled) _log.Debug ("Disconnect:  OUT");
		}

		/// <summary>
		/// Returns true only if no clients remain after the wait. It returns false on timeout with
		/// clients left, or when the wait throws. Monitor.Wait releases the lock while blocked,
		/// which lets HandleDeregisterClient take it to pulse. Example: 3 clients, only 2 replies
		/// within 5000 ms, so the wait times out and the result is false.
		/// </summary>
		private bool WaitForDisconnect (int timeout)
		{
			if (_log.IsDebugEnabled) _log.Debug ("WaitForDisconnect:  IN");
			
			bool result = false;
				
			lock (_disconnectWaitObject) {
				try {
					_log.Trace ("WaitForDisconnect:  Waiting...");
					// The last deregistration may already have pulsed before this lock was taken.
					if (_mapClients.Count > 0) {
						System.Threading.Monitor.Wait (_disconnectWaitObject, timeout);
					}
					_log.Trace ("WaitForDisconnect:  Waiting returned.");
					result = (_mapClients.Count == 0);
				}
				catch (System.Threading.SynchronizationLockException ex) {
					_log.Error ("WaitForDisconnect:  ", ex);
				}
				catch (System.Threading.ThreadInterruptedException ex) {
					_log.Error ("WaitForDisconnect:  ", ex);
				}
			}
			
			if (_log.IsDebugEnabled) _log.Debug ("WaitForDisconnect:  OUT - result=" + result);
			return result;
		}

		public void RegisterClient (IIrisClient client)
		{
			if (_log.IsDebugEnabled) _log.Debug ("RegisterClient:  IN - client=" + client);

			// Both checks run before anything is recorded, so a rejected call leaves no pending
			// entry.
			if (_serverConnection.State != ConnectionState.Connected) {
				throw new Exception ("Not connected");
			}
			if (client.IsRegistered) {
				throw new Exception ("Client already registered");
			}

			// Each registration gets a fresh id from the generator; the server's reply is matched
			// to this client through that message id.
			RouterControlMessage controlMessage = new RegisterClientMessage (client.Name, client.Type, client.GroupType, client.Username, client.Password, _idGenerator.newId ());
			Message message = new Message (0, 0, "Unknown", 0, Message.FLG_CTRL, Message.ERR_NONE, controlMessage.asBytes ());
			// Recorded before Send so that an immediate reply finds its pending entry. A repeated
			// id makes Add throw, and then nothing is sent.
			_mapPendingRegs.Add (controlMessage.GetField ("Message.Id"), client);
			_serverConnection.Send (message);

			if (_log.IsDebugEnabled) _log.Debug ("RegisterClient:  OUT");
		}

		/// <summary>
		/// When connected, this method leaves the map alone; HandleDeregisterClient removes the
		/// entry when the server replies and the client's RemoveOnDeregister is true. When not
		/// connected, no reply can come, so the entry is dropped at once.
		/// </summary>
		public void DeregisterClient (IIrisClient client)
		{
			if (_log.IsDebugEnabled) _log.Debug ("DeregisterClient:  IN - client=" + client);

			if (_serverConnection.State == ConnectionState.Connected)
			{
				client.Deregister (true);
			}
			else
			{
				if (_log.IsTraceEnabled) _log.Trace ("DeregisterClient:  Not connected so removing client from map.");
				_mapClients.Remove (client.Id);
			}

			if (_log.IsDebugEnabled) _log.Debug ("DeregisterClient:  OUT");
		}

		/// <summary>
		/// A cache hit runs the callback immediately on the caller's thread. A miss parks the
		/// callback under the name, and only the first miss for a name sends a request. Being a
		/// HashSet, the same delegate added twice for one name runs once. requestingId is the
		/// source only of that first request.
		/// </summary>
		public void ResolveName (int requestingId, string name, NameResolverCalback callback)
		{
			if (_log.IsDebugEnabled) _log.Debug ("ResolveName:  IN - name=" + name);

			int? clientId = _nameCache.Get (name);

			if (clientId != null) {
				callback (name, clientId);
			}
			else {
				_log.Trace ("ResolveName:  Acquiring _mapNameRequests lock...");

				lock (_mapNameRequests) {
					_log.Trace ("ResolveName:  _mapNameRequests lock acquired.");

					if (_mapNameRequests.ContainsKey (name)) {
						_mapNameRequests [name].Add (callback);
					} else {
						_mapNameRequests.Add (name, new HashSet<NameResolverCalback> (){ callback });
						_serverConnection.Send (new Message (0, requestingId, "Unknown", 0, Message.FLG_CTRL, Message.ERR_NONE, new NameResolutionMessage (name).asBytes ()));
						// The timer re-sends every 3000 ms until no lookups remain, then disables
						// itself.
						_nameResolverTimer.Enabled = true;
					}
				}

				_log.Trace ("ResolveName:  _mapNameRequests lock released.");
			}
			
			if (_log.IsDebugEnabled) _log.Debug ("ResolveName:  OUT");
		}

		/// <summary>
		/// Reads only the local cache and never asks the server; ResolveName fetches a missing
		/// name.
		/// </summary>
		public int? GetClientIdForName (string name)
		{
			if (_log.IsDebugEnabled) _log.Debug ("GetClientIdForName:  IN - name=" + name);
			int? result = _nameCache.Get (name);
			if (_log.IsDebugEnabled) _log.Debug ("GetClientIdForName:  OUT - result=" + result);
			return result;
		}

		/// <summary>
		/// Reverse lookup, also served from the cache alone.
		/// </summary>
		public string GetNameForClientId (int clientId)
		{
			if (_log.IsDebugEnabled) _log.Debug ("GetNameForClientId:  IN - clientId=" + clientId);
			string result = _nameCache.Get (clientId);
			if (_log.IsDebugEnabled) _log.Debug ("GetNameForClientId:  OUT - result=" + result);
			return result;
		}

		public ConnectionState State	{
			get {
				return _serverConnection.State;
			}
		}

		public int NumClients {
			get {
				return _mapClients.Count;
			}
		}

		public int NumPendingRegistrations {
			get {
				return _mapPendingRegs.Count;
			}
		}

		/// <summary>
		/// A new value applies the next time ResetInactivityTimer runs, which is on the next
		/// incoming message; the running timer keeps its old interval until then.
		/// </summary>
		public int HeartBeatPeriod {
			get {
				return _heartBeatPeriod;
			}
			set {
				_heartBeatPeriod = value;
			}
		}
		#endregion

		#region internal methods

		/// <summary>
		/// Thin pass-through to the connection, also used by InactivityTimerEvent for heartbeats.
		/// </summary>
		public void Send (Message m)
		{
			if (_log.IsDebugEnabled) _log.Debug ("Send:  IN");
			
			_serverConnection.Send (m);
			
			if (_log.IsDebugEnabled) _log.Debug ("Send:  OUT");
		}

		/// <summary>
		/// Any inbound message counts as activity, so the heartbeat count and the timer are reset
		/// before dispatch. The checks run in order event, control, error, data, so a message
		/// matching several is handled only by the first. Data messages go to the client whose id
		/// equals Dest.
		/// </summary>
		public void MessageHandler (Message m)
		{
			if (_log.IsDebugEnabled) _log.Debug ("MessageHandler:  IN - m=" + m);

			_heartBeatCount = 0;
			ResetInactivityTimer ();

			if (m.isEvent) {
				HandleEvent (m);
			} else if (m.isControl) {
				HandleControlMessage (m);
			}
			else if (m.isError) {
				HandleError (new Error (IrisErrorType.DeliveryError, "", m));
			}
			else {
				IIrisClient client = null;
				_mapClients.TryGetValue (m.Dest, out client);

				if (client != null) {
					client.OnMessage (m);
				}
				else {
					_log.Error (string.Format ("MessageHandler:  Client {0} not found.", m.Dest));
				}
			}

			if (_log.IsDebugEnabled) _log.Debug ("MessageHandler:  OUT");
		}

		private void HandleControlMessage (Message m)
		{
			if (_log.IsDebugEnabled) _log.Debug ("HandleControlMessage:  IN - m=" + m);
			// The body is parsed as a control message and dispatched on its "Command" field.
			RouterControlMessage routerControlMessage = new RouterControlMessage (m.Body);

			switch (routerControlMessage.GetField ("Command")) {
			case "ClientTypeMapResponse":
				HandleClientTypeMapResponse (routerControlMessage);
				break;
			case "RegisterClient":
				HandleRegisterClient (routerControlMessage);
				break;
			case "DeregisterClient":
				// The raw message is passed because the client is found by its Dest, not by a body
				// field.
				HandleDeregisterClient (m);
				break;
			case "ResolveNames":
				HandleNameResolutionResponse (routerControlMessage);
				break;
			// Nothing to do beyond logging, since MessageHandler has already reset the inactivity
			// state.
			case "HeartBeat":
				if (_log.IsTraceEnabled) _log.Trace (string.Format ("handleControlMessage:  Received heart beat message:  {0}", routerControlMessage));
				break;
			case "ServerPing":
				HandleServerPing (routerControlMessage);
				break;
			default:
				_log.Warn (string.Format ("HandleControlMessage:  Unknown command '{0}'", routerControlMessage.GetField ("Command")));
				break;
			}

			if (_log.IsDebugEnabled) _log.Debug ("HandleControlMessage:  OUT");
		}

		/// <summary>
		/// "Types" is read as comma-separated name=number pairs, for example "a=1,b=2" gives {a:1,
		/// b:2}. A repeated name, a pair without '=', or a number outside 0 to 255 throws, and then
		/// no map is stored. The finished map replaces the connection's ClientTypeMap whole.
		/// </summary>
		private void HandleClientTypeMapResponse (RouterControlMessage response)
		{
			if (_log.IsDebugEnabled) _log.Debug ("HandleClientTypeMapResponse:  IN - response=" + response);

			Dictionary<string, byte> types = new Dictionary<string, byte> ();
			string[] pairs = response.GetField ("Types").Split (',');

			foreach (string pair in pairs) {
				string[] parts = pair.Split ('=');
				types.Add (parts [0], byte.Parse (parts [1]));
			}

			_serverConnection.ClientTypeMap = types;

			if (_log.IsDebugEnabled) _log.Debug ("HandleClientTypeMapResponse:  OUT");
		}

		private void HandleRegisterClient (RouterControlMessage request)
		{
			if (_log.IsDebugEnabled) _log.Debug ("HandleRegisterClient:  IN - request=" + request);

			IIrisClient client = null;
			_mapPendingRegs.TryGetValue (request.GetField ("Message.Id"), out client);

			if (client != null) {
				// The pending entry is removed on success and failure alike, so each request id is
				// answered once.
				_mapPendingRegs.Remove (request.GetField ("Message.Id"));

				if (request.GetField ("Status").Equals ("Success")) {
					// The server-assigned id becomes the routing key in _mapClients. Add throws if
					// that id is already present.
					int clientId = int.Parse (request.GetField ("ClientId"));
					_mapClients.Add (clientId, client);
					// The client gets its id and this instance before OnRegistered runs, so it can
					// send from within that callback.
					client.SetRegistrationData (clientId, this);
					client.OnRegistered ();
				} else {
					_log.Warn ("HandleRegisterClient:  RegisterClient failed.  Status=" + request.GetField ("Status"));
					// Any Status other than "Success" is reported to the client as a
					// RegistrationError carrying that status text.
					client.OnError (new Error (IrisErrorType.RegistrationError, request.GetField ("Status")));
				}
			}
			else {
				_log.Error (string.Format ("HandleRegisterClient:  Received RegisterClient response for unknown client name '{0}'", request.GetField ("ClientName")));
			}

			if (_log.IsDebugEnabled) _log.Debug ("HandleRegisterClient:  OUT");
		}

		private void HandleDeregisterClient (Message m)
		{
			if (_log.IsDebugEnabled) _log.Debug ("HandleDeregisterClient:  IN - m=" + m);

			IIrisClient client = null;
			_mapClients.TryGetValue (m.Dest, out client);

			if (client != null) {
				client.OnDeregistered ();

				// A client whose RemoveOnDeregister is false stays in the map with its data
				// cleared. The count then cannot reach 0, and a waiting Disconnect runs to its
				// timeout.
				if (client.RemoveOnDeregister) {
					_mapClients.Remove (client.Id);
				}

				client.ClearRegistrationData ();

				if (_log.IsTraceEnabled) _log.Trace (string.Format ("HandleDeregisterClient:  _isDisconnecting={0}, _mapClients.Count={1}", _isDisconnecting, _mapClients.Count));
			
				// A pulse with no waiter is lost, which is why WaitForDisconnect checks the count
				// before it waits.
				if (_isDisconnecting && (_mapClients.Count == 0)) {
					_log.Trace ("HandleDeregisterClient:  Notifying disconnection wait object.");
				
					lock (_disconnectWaitObject) {
						System.Threading.Monitor.Pulse (_disconnectWaitObject);
					}
				}
			}
			else {
				_log.Warn ("HandleDeregisterClient:  Received DeregisterClient message for unkown client " + m.Dest);
			}

			if (_log.IsDebugEnabled) _log.Debug ("HandleDeregisterClient:  OUT");
		}

		/// <summary>
		/// Events are routed only by Dest; an event for an id not in the map is logged and dropped.
		/// </summary>
		private void HandleEvent (Message m)
		{
			if (_log.IsDebugEnabled) _log.Debug ("HandleEvent:  IN - m=" + m);

			IIrisClient client = null;
			_mapClients.TryGetValue (m.Dest, out client);

			if (client != null) {
				client.OnEvent (m);
			}
			else {
				_log.Error ("HandleEvent:  Received event for unkown client " + m.Dest);
			}
			
			if (_log.IsDebugEnabled) _log.Debug ("HandleEvenet:  OUT");
		}

		/// <summary>
		/// Errors with no returned message are ignored.
		/// </summary>
		private void HandleError (Error error)
		{
			if (_log.IsDebugEnabled) _log.Debug ("HandleError:  IN - error=" + error);

			if (error.Message != null) {
				// For ERR_NODEST, the unreachable id is read from the returned message's Source,
				// and its cached mapping is removed. If a name was cached for it, the body is
				// re-sent by name through the client named by Dest, so the name is resolved
				// afresh. If no name was cached, that client gets the error instead.
				if (error.Message.Error == Message.ERR_NODEST) {
					IIrisClient client = null;
					_mapClients.TryGetValue (error.Message.Dest, out client);

					string name = _nameCache.RemoveMapping (error.Message.Source, false);
				
					if (name != null) {
						if (client != null) {
							client.Send (name, error.Message.Body);
						}
					} else {
						if (client != null) {
							client.OnError (error);
						}
					}
				} else {
					// Other errors are reported to the client that sent the original message, which
					// the returned message names as its destination.
					IIrisClient client = null;
					_mapClients.TryGetValue (error.Message.Dest, out client);

					if (client != null) {
						client.OnError (error);
					}
				}
			}

			if (_log.IsDebugEnabled) _log.Debug ("HandleError:  OUT");
		}

		private void HandleNameResolutionResponse (RouterControlMessage m)
		{
			if (_log.IsDebugEnabled) _log.Debug ("HandleNameResolutionResponse:  IN - m=" + m);

			string name = m.GetField ("Name");
			// ClientId is parsed whatever the Status, so it must be numeric on failures too. A
			// parse failure throws out of this method before any callback runs.
			int? clientId = int.Parse (m.GetField ("ClientId"));
			bool nameFound = m.GetField ("Status").Equals ("Success");

			if (nameFound) {
				if (_log.IsTraceEnabled) _log.Trace (string.Format ("HandleNameResolutionResponse:  Adding mapping {0} -> {1}", name, clientId));
				_nameCache.AddMapping (name, (int)clientId);
			}
			else {
				// A failed lookup also removes any cached entry for the name, so later lookups go
				// to the server.
				_nameCache.RemoveMapping (name);
			}

			try {
				_log.Trace ("HandleNameResolutionResponse:  Acquiring _mapNameRequests lock...");
				HashSet<NameResolverCalback> callbacks;			

				// Callbacks are taken out under the lock but run after it is released, so slow
				// callbacks do not block ResolveName on other threads. A reply for a name with no
				// pending callbacks only updates the cache.
				lock (_mapNameRequests) {
					_log.Trace ("HandleNameResolutionResponse:  _mapNameRequests lock acquired.");
					_mapNameRequests.TryGetValue (name, out callbacks);
					_mapNameRequests.Remove (name);
				}

				_log.Trace ("HandleNameResolutionResponse:  _mapNameRequests lock released.");

				if (callbacks != null) {
					_log.Trace ("HandleNameResolutionResponse:  Callback count=" + callbacks.Count);

					foreach (NameResolverCalback callback in callbacks) {
						try {
							// Callbacks get null when the name was not found. A throwing callback
							// is logged and the remaining ones still run.
							callback (name, nameFound ? clientId : null);
						} catch (Exception ex) {
							_log.Error ("HandleNameResolutionResponse:  NameResolverCallback threw exception.  Continuing...", ex);
						}
					}
				}
			} catch (Exception ex) {
				_log.Error ("HandleNameResolutionResponse:  Received response message for unexpected name.", ex);
			}
			
			if (_log.IsDebugEnabled) _log.Debug ("HandleNameResolutionResponse:  OUT");
		}

		private void HandleServerPing (RouterControlMessage m)
		{
			if (_log.IsDebugEnabled) _log.Debug ("HandleServerPing:  IN");

			// The ping's "MessageId" is echoed in the response.
			string msgId = m.GetField ("MessageId");

			RouterControlMessage response = new ServerPingResponse (msgId);
			Message message = new Message (0, 0, "Unknown", 0, Message.FLG_CTRL, Message.ERR_NONE, response.asBytes ());
			_serverConnection.Send (message);

			if (_log.IsDebugEnabled) _log.Debug ("HandleServerPing:  OUT");
		}

		/// <summary>
		/// On a lost link, every registered client is told it is deregistered and its data is
		/// cleared, but it stays in _mapClients until Reconnect clears the maps. The listener's
		/// second argument is true for connects and for drops during a requested disconnect. It is
		/// false for any other drop, including the heartbeat-loss drop, which does not set the
		/// flag.
		/// </summary>
		private void ConnectionStatusChangeHandler (bool isConnected)
		{
			if (_log.IsDebugEnabled) _log.Debug ("ConnectionStatusChangeHandler:  IN - isConnected=" + isConnected);

			bool notifyStatusHandler = true;

			if (!isConnected) {
				_log.Info ("ConnectionStatusChangeHandler:  Connection terminated by server.");

				foreach (IIrisClient client in _mapClients.Values) {
					client.OnDeregistered ();
					client.ClearRegistrationData ();
				}

				notifyStatusHandler = _isDisconnecting;
			}

			if (_statusListener != null) {
				_statusListener.OnConnectionStatusChange (isConnected, notifyStatusHandler);
			}

			if (_log.IsDebugEnabled) _log.Debug ("ConnectionStatusChangeHandler:  OUT");
		}

		/// <summary>
		/// Any earlier timer is stopped and disposed first, so only one timer fires. AutoReset
		/// makes it fire once per period of silence, not just once.
		/// </summary>
		private void StartInactivityTimer ()
		{
			if (_log.IsDebugEnabled) _log.Debug ("StartInactivityTimer:  IN");
			
			if (_inactivityTimer != null)
			{
				StopInactivityTimer ();
			}

			_inactivityTimer = new System.Timers.Timer (_heartBeatPeriod);
			_inactivityTimer.AutoReset = true;
			_inactivityTimer.Elapsed += InactivityTimerEvent;
			_inactivityTimer.Enabled = true;
			
			if (_log.IsDebugEnabled) _log.Debug ("StartInactivityTimer:  OUT");
		}
		
		/// <summary>
		/// The field is nulled so that ResetInactivityTimer and StartInactivityTimer see no timer
		/// afterwards.
		/// </summary>
		private void StopInactivityTimer ()
		{
			if (_log.IsDebugEnabled) _log.Debug ("StopInactivityTimer:  IN");
			
			if (_inactivityTimer != null)
			{
				_inactivityTimer.Enabled = false;
				_inactivityTimer.Dispose ();
				_inactivityTimer = null;
			}
			
			if (_log.IsDebugEnabled) _log.Debug ("StopInactivityTimer:  OUT");
		}
		
		public void ResetInactivityTimer ()
		{
			if (_log.IsDebugEnabled) _log.Debug ("ResetInactivityTimer:  IN");
			
			if (_inactivityTimer != null)
			{
				// Setting Interval on an enabled System.Timers.Timer restarts its countdown, so
				// this pushes the next heartbeat a full HeartBeatPeriod away.
				_inactivityTimer.Interval = _heartBeatPeriod;
			}
			
			if (_log.IsDebugEnabled) _log.Debug ("ResetInactivityTimer:  OUT");
		}
		
		//Connection inactivity timer expired.  Send a heart beat.
		private void InactivityTimerEvent (object source, System.Timers.ElapsedEventArgs args)
		{
			if (_log.IsDebugEnabled) _log.Debug ("InactivityTimerEvent:  IN");
			
			// Runs on a timer thread. While not connected it sends nothing and leaves the count
			// unchanged, so the count carries over until the next incoming message.
			if (State == ConnectionState.Connected)
			{
				// Up to two heartbeats go out unanswered. If the timer fires a third time with no
				// traffic in between, the link is dropped. With the default 60000 ms HeartBeatPeriod
				// that is about 180 s of silence.
				if (_heartBeatCount < 2)
				{
					Send (new Message (0, 0, "Unknown", 0, Message.FLG_CTRL, Message.ERR_NONE, new HeartBeatMessage ().asBytes ()));
					_heartBeatCount++;
				}
				else
				{
					_log.Warn ("InactivityTimerEvent:  Disconnecting due to loss of heart beat.");
					// The link is closed directly with a 10000 ms timeout, without deregistering
					// clients or setting the disconnecting flag. Later firings find State not
					// Connected and do nothing.
					_serverConnection.Disconnect (10000);
				}
			}
			
			if (_log.IsDebugEnabled) _log.Debug ("InactivityTimerEvent:  OUT");
		}
		
		/// <summary>
		/// Runs on a timer thread under the same lock as ResolveName. Every pending name is re-sent
		/// with the first client in _mapClients as source. With no registered client nothing is
		/// sent and the timer stays on. Example: 2 names pending and one client with id 7 gives two
		/// requests from 7 every 3000 ms.
		/// </summary>
		private void NameResolverTimerCallback (object source, System.Timers.ElapsedEventArgs args)
		{
			if (_log.IsDebugEnabled) _log.Debug ("NameResolverTimerCallback:  IN"); 

			_log.Trace ("NameResolverTimerCallback:  Acquiring _mapNameRequests lock...");

			//We reissue ALL of our outstanding name requests if our timer expires.  We don't know which one caused us to miss
			//receipt of the response.  Choosing not to track a timer per name right now/
			lock (_mapNameRequests) {
				_log.Trace ("NameResolverTimerCallback:  _mapNameRequests lock acquired.");

				try {
					if (_mapNameRequests.Count > 0) {
						int clientId = 0;

						Dictionary<int, IIrisClient>.Enumerator enumerator = _mapClients.GetEnumerator ();
				
						if (enumerator.MoveNext ()) {
							clientId = enumerator.Current.Value.Id;

							foreach (string name in _mapNameRequests.Keys) {
								_log.Warn ("NameResolverCallback:  Re-sending name resolution request for name=" + name);
								_serverConnection.Send (new Message (0, clientId, "Unknown", 0, Message.FLG_CTRL, Message.ERR_NONE, new NameResolutionMessage (name).asBytes ()));
							}
						}
					} else {
						_nameResolverTimer.Enabled = false;
						if (_log.IsTraceEnabled) _log.Trace ("NameResolverTimerCallback:  Disabled timer.");
					}
				}
				catch (Exception ex) {
					_log.Error ("NameResolverTimerCallback:  ", ex);
				}
			}

			_log.Trace ("NameResolverTimerCallback:  _mapNameRequests lock released.");

			if (_log.IsDebugEnabled) _log.Debug ("NameResolverTimerCallback:  OUT"); 
		}

		/// <summary>
		/// Disables, disposes and nulls the name timer; only Dispose calls it.
		/// </summary>
		private void StopNameResolutionTimer ()
		{
			if (_log.IsDebugEnabled) _log.Debug ("StopInactivityTimer:  IN");
			
			if (_nameResolverTimer != null)
			{
				_nameResolverTimer.Enabled = false;
				_nameResolverTimer.Dispose ();
				_nameResolverTimer = null;
			}
			
			if (_log.IsDebugEnabled) _log.Debug ("StopInactivityTimer:  OUT");
		}
		#endregion
	}
}
