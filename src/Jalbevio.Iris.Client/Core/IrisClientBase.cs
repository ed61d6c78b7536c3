using System;
using System.Collections.Generic;
using Common.Logging;

namespace Jalbevio.Iris.Client.Core {
    /// <summary>
    /// Base class for Iris clients.
    /// </summary>
    public abstract class IrisClientBase : IIrisClient {
        static readonly ILog _log = LogManager.GetLogger(typeof(IrisClientBase));

        /// <summary>
        /// Create an IrisClientBase object.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        /// <param name="groupType"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public IrisClientBase(string name, string type, GroupType groupType, string username, string password) {
            _name = name;
            _type = type;
            _groupType = groupType;
            _username = username;
            _password = password;
        }

        /// <summary>
        /// Create an IrisClientBase object with no GroupType set.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public IrisClientBase(string name, string type, string username, string password) :
            this(name, type, default(GroupType), username, password) {
        }

        #region Public API

        /// <summary>
        /// Client's Iris-assigned ID.  This will not be a valid value until you've registered.
        /// </summary>
        public int Id {
            get { return _id; }
            protected set { _id = value; }
        }

        /// <summary>
        /// Client's name.
        /// </summary>
        public string Name {
            get { return _name; }
        }

        /// <summary>
        /// Client's type.
        /// </summary>
        public string Type {
            get { return _type; }
        }

        /// <summary>
        /// Client's group type.
        /// </summary>
        public GroupType GroupType {
            get { return _groupType; }
        }

        /// <summary>
        /// Client's username for authentication by Iris server.
        /// </summary>
        public string Username {
            get { return _username; }
        }

        /// <summary>
        /// Client's password for authentication by Iris server.
        /// </summary>
        public string Password {
            get { return _password; }
        }

        /// <summary>
        /// Whether this client has been registered or not.
        /// </summary>
        public bool IsRegistered {
            // -1 is the sentinel for "not registered"; ClearRegistrationData restores it and the
            // field initializer starts there.
            get { return !(_id == -1); }
        }

        /// <summary>
        /// Amount of time (in seconds) a message can sit in the queue awaiting resolution of the destination
        /// name requested before it is considered "stuck" and discarded.
        /// </summary>
        public int StuckMessageTime {
            get { return _stuckMessageTime; }
            set { _stuckMessageTime = value; }
        }

        /// <summary>
        /// Whether or not to remove the client upon deregistering.  Defaults to true.
        /// </summary>
        public bool RemoveOnDeregister { get; set; }

        /// <summary>
        /// Sends data to a peer with the specified name.  Passing a name of "IRIS" will cause the message
        /// to be sent to Iris itself.
        /// </summary>
        /// <param name="name">Name of the peer.</param>
        /// <param name="body">Data to send.</param>
        public void Send(string name, byte[] body) {
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("Send:  IN - name={0}, bodyLength={1}", name, body.Length)); }

            // Checked before anything is queued, so a message is never held for a client that has
            // no connection to resolve names or send through.
            if (_iris == null || _iris.State != ConnectionState.Connected) {
                throw new Exception("Not connected.");
            }

            QueueOutgoingMessage(name, null, body);

            if (_log.IsDebugEnabled) { _log.Debug("Send:  OUT"); }
        }

        /// <summary>
        /// Sends a message to the peer with the specified ID.
        /// </summary>
        /// <param name="id">The ID of the peer to send to.</param>
        /// <param name="body">Data to send.</param>
        public void Send(int id, byte[] body) {
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("Send:  IN - id={0}, bodyLength={1}", id, body.Length)); }

            if (_iris == null || _iris.State != ConnectionState.Connected) {
                throw new Exception("Not connected.");
            }

            QueueOutgoingMessage(null, id, body);

            if (_log.IsDebugEnabled) { _log.Debug("Send:  OUT"); }
        }

        /// <summary>
        /// Send a message to a peer with the specified ID or name.  Queue the message for later
        /// sending if a name is specified and that name has not been resolved to an ID yet.
        /// </summary>
        /// <param name="destName"></param>
        /// <param name="destId"></param>
        /// <param name="body"></param>
        private void QueueOutgoingMessage(string destName, int? destId, byte[] body) {
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("QueueOutgoingMessage:  IN - destName={0}, destId={1}", destName, destId)); }

            // Logging and raising OnError do not return here; with neither destination set, the
            // lock block below takes no branch and nothing is queued or sent.
            if (!destId.HasValue && destName == null) {
                _log.Error("QueueOutgoingMesssage:  No destination specified.");
                OnError(new Error(IrisErrorType.DeliveryError, "No destination specified.", body));
            }

            _log.Trace("QueueOutgoingMessage:  Acquiring _outgoingMessageQueue lock...");
            lock (_outgoingMessageQueue) {
                _log.Trace("QueueOutgoingMessage:  _outgoingMessageQueue lock acquired.");
                // An explicit ID wins over a name; the name only travels along as a label on the
                // queued entry.
                if (destId.HasValue) {
                    SendOrQueue(destName, destId.Value, body);
                }
                else if (destName != null) {
                    // A name already known to the connection is sent by ID at once, skipping the
                    // resolve round trip.
                    int? clientId = _iris.GetClientIdForName(destName);

                    if (clientId.HasValue) {
                        SendOrQueue(destName, clientId.Value, body);
                    }
                    else {
                        // _destId stays null here, which marks the entry as waiting on resolution
                        // until NameCallback fills it in.
                        _outgoingMessageQueue.Enqueue(new OutgoingMessage() { _destName = destName, _destId = destId, msg = body, _timeQueued = DateTime.Now });
                        // Every unresolved send issues its own resolve request, so two sends to
                        // the same unknown name ask twice; NameCallback matches queued entries by
                        // name, so a repeated answer is harmless.
                        _iris.ResolveName(_id, destName, new NameResolverCalback(NameCallback));
                    }
                }
            }
            if (_log.IsDebugEnabled) { _log.Debug("QueueOutgoingMessage:  OUT"); }
        }

        /// <summary>
        /// Callback for the Iris.ResolveName() function.
        /// </summary>
        /// <param name="name">Name request.</param>
        /// <param name="clientId">Client ID for name, or null if resolution failed.</param>
        public void NameCallback(string name, int? clientId) {
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("NameCallback:  IN - name={0}, clientId={1}", name, clientId)); }

            List<OutgoingMessage> failedMessages = new List<OutgoingMessage>();

            _log.Trace("NameCallback:  Acquiring _outgoingMessageQueue lock...");
            lock (_outgoingMessageQueue) {
                _log.Trace("NameCallback:  _outgoingMessageQueue lock acquired.");
                // Resolution applies to every queued entry with a matching name, not just the one
                // that triggered the request.
                if (clientId.HasValue) {
                    // Successfully resolved.  Set the destination ID of the queued messages.
                    foreach (OutgoingMessage m in _outgoingMessageQueue) {
                        if (m._destName != null && m._destName.Equals(name)) {
                            m._destId = clientId;
                        }
                    }
                }
                else {
                    // Failed.  Pull off all relevant messages for this name and create onError messages for them.
                    foreach (OutgoingMessage m in _outgoingMessageQueue) {
                        if (m._destName != null && m._destName.Equals(name)) {
                            failedMessages.Add(m);
                            // Clearing the name marks the entry as failed; SendReadyMessages then
                            // drops it when it reaches the head of the queue, since both its ID
                            // and name are null.
                            m._destName = null;
                        }
                    }
                }
            }
            _log.Trace("NameCallback:  _outgoingMessageQueue lock released.");
            // OnError runs after the lock is released so a handler that calls Send cannot block on
            // or reenter the queue lock held here.
            foreach (OutgoingMessage m in failedMessages) {
                _log.Trace("NameCallback:  Calling OnError callback for m=" + m.msg);
                OnError(new Error(IrisErrorType.NameError, name, m.msg));
            }

            // Try to send any unblocked messages.
            SendReadyMessages();

            if (_log.IsDebugEnabled) { _log.Debug("NameCallback:  OUT"); }
        }

        /// <summary>
        /// Transmit any pending messages which are ready to be sent, and
        /// throw away any messages which are stuck.
        /// </summary>
        private void SendReadyMessages() {
            if (_log.IsDebugEnabled) { _log.Debug("SendReadyMessages:  IN"); }

            _log.Trace("SendReadyMessages:  Acquiring _outgoingMessageQueue lock...");
            // Lock is reentrant in .NET, so calls from SendOrQueue, which already holds it, do not
            // deadlock.
            lock (_outgoingMessageQueue) {
                _log.Trace("SendReadyMessages:  _outgoingMessageQueue lock acquired.");
                OutgoingMessage m;
                // Strict FIFO: the loop only looks at the head, so one entry still awaiting its
                // name holds back everything behind it to keep send order.
                while (_outgoingMessageQueue.Count > 0) {
                    m = _outgoingMessageQueue.Peek();
                    if (m._destId != null) {
                        if (_log.IsTraceEnabled) { _log.Trace(string.Format("NameCallback:  Sending message to {0}.", m._destId)); }
                        _outgoingMessageQueue.Dequeue();
                        Send(new Message(m._destId.Value, Id, Type, 0, Message.FLG_NONE, Message.ERR_NONE, m.msg));
                    }
                    else {
                        // If this message is not ready and has been stuck for too long, discard it.
                        if (m._timeQueued < DateTime.Now.AddSeconds(-StuckMessageTime)) {
                            if (_log.IsErrorEnabled) { _log.Error(string.Format("SendReadyMessages:  Found stuck message in outgoing queue.  m = {0}", m)); }
                            _outgoingMessageQueue.Dequeue();
                            continue;
                        }

                        // If this message is not ready and has not timed out, stop checking for messages ready to send.
                        if (m._destName != null) {
                            break;
                        }

                        _outgoingMessageQueue.Dequeue();
                        if (_log.IsDebugEnabled) { _log.Debug("NameCallback:  Discarding message for failed name resolution."); }
                        // This shouldn't happen, since these messages get removed from the queue when the callback for the
                        // name fails.  Debug message just in case...
                        continue;
                    }
                }
            }
            _log.Trace("SendReadyMessage:  _outgoingMessageQueue lock released.");

            if (_log.IsDebugEnabled) { _log.Debug("SendReadyMessages:  OUT"); }
        }

        private bool IsMsgReady(OutgoingMessage m) {
            // True when the entry has an ID, has failed resolution, or has been queued longer than
            // StuckMessageTime.
            return !(m._destId == null && m._destName != null) ||
                   m._timeQueued < DateTime.Now.AddSeconds(-StuckMessageTime);
        }

        /// <summary>
        /// Evaluate the message and determine if the destination is known.  If so,
        /// send it.  If not, queue it for delivery when we get the destination client ID.
        /// </summary>
        /// <param name="destName"></param>
        /// <param name="destId"></param>
        /// <param name="body"></param>
        private void SendOrQueue(string destName, int destId, byte[] body) {

            _log.Trace("SendOrQueue:  Acquiring _outgoingMessageQueue lock...");
            lock (_outgoingMessageQueue) {
                _log.Trace("SendOrQueue:  _outgoingMessageQueue lock acquired.");
                // If the outgoing queue is empty, just send it.
                if (_outgoingMessageQueue.Count == 0) {
                    Send(new Message(destId, _id, Type, 0, Message.FLG_NONE, Message.ERR_NONE, body));
                }
                else {
                    // Queue and try to send "ready" messages.
                    _outgoingMessageQueue.Enqueue(new OutgoingMessage() { _destId = destId, _destName = destName, msg = body, _timeQueued = DateTime.Now });
                    SendReadyMessages();
                }
            }
            _log.Trace("SendOrQueue:  _outgoingMessageQueue lock released.");
        }

        /// <summary>
        /// Sends a message to destination specified in msg.
        /// </summary>
        /// <param name="m"></param>
        private void Send(Message m) {
            if (_log.IsDebugEnabled) { _log.Debug("Send:  IN - m=" + m); }

            // Throws NullReferenceException if called after ClearRegistrationData, since _iris is
            // then null.
            _iris.Send(m);

            if (_log.IsDebugEnabled) { _log.Debug("Send:  OUT"); }
        }

        /// <summary>
        /// Publishes an event to all subscribing clients.
        /// </summary>
        /// <param name="body">Application event data.</param>
        public void Publish(byte[] body) {
            if (_log.IsDebugEnabled) { _log.Debug("Publish:  IN"); }

            if (_iris == null || _iris.State != ConnectionState.Connected) {
                throw new Exception("Not connected.");
            }

            // Destination 0 with FLG_EVENT lets the router relay the body to every subscriber of
            // this client's type.
            Send(new Message(0, _id, Type, 0, Message.FLG_EVENT, Message.ERR_NONE, body));

            if (_log.IsDebugEnabled) { _log.Debug("Publish:  OUT"); }
        }

        /// <summary>
        /// Subscribe to receive events from specified clientType.
        /// </summary>
        /// <param name="clientType">ClientType to receive events for.</param>
        public void Subscribe(string clientType) {
            if (_log.IsDebugEnabled) { _log.Debug("Subscribe:  IN - clientType=" + clientType); }

            // Recorded even while unregistered so SetRegistrationData can replay it; HashSet makes
            // repeat subscribes of the same type a no-op locally.
            _subscriptions.Add(clientType);
            if (IsRegistered) {
                // Destination 0 with FLG_CTRL addresses the router itself; the subscribed type is
                // passed in the clientType slot.
                _iris.Send(new Message(0, _id, clientType, 0, Message.FLG_CTRL, Message.ERR_NONE, new SubscribeMessage(clientType).asBytes()));
            }

            if (_log.IsDebugEnabled) { _log.Debug("Subscribe:  OUT"); }
        }

        /// <summary>
        /// Unsubscribe to receive events from a specified clientType.
        /// </summary>
        /// <param name="clientType">ClientType to unsubscribe from.</param>
        public void Unsubscribe(string clientType) {
            if (_log.IsDebugEnabled) { _log.Debug("Unsubscribe:  IN - clientType=" + clientType); }

            _subscriptions.Remove(clientType);
            if (IsRegistered) {
                _iris.Send(new Message(0, _id, clientType, 0, Message.FLG_CTRL, Message.ERR_NONE, new UnsubscribeMessage(clientType).asBytes()));
            }

            if (_log.IsDebugEnabled) { _log.Debug("Unsubscribe:  OUT"); }
        }

        /// <summary>
        /// Alias for the Deregister(bool remove) with remove set to default of true.  Deregisters,
        /// unsubscribes from all subscriptions, and if the RemoveOnDeregister property is true,
        /// Iris will remove this client from the routing table.
        /// </summary>
        public void Deregister() {
            Deregister(true);
        }

        /// <summary>
        /// Deregister with Iris.  If remove is true, Iris will remove this client from the
        /// routing table.  Reregistration may be possible without removal if another client
        /// with the same name isn't registered.
        /// </summary>
        /// <param name="remove"></param>
        public void Deregister(bool remove) {
            if (_log.IsDebugEnabled) { _log.Debug("Deregister:  IN - remove=" + remove); }

            // Stored even when not registered, so the flag is remembered for later use.
            RemoveOnDeregister = remove;
            if (IsRegistered) {
                _iris.Send(new Message(0, _id, _type, 0, Message.FLG_CTRL, Message.ERR_NONE, new DeregisterClientMessage(_id).asBytes()));
            }

            if (_log.IsDebugEnabled) { _log.Debug("Deregister:  OUT"); }
        }

        /// <summary>
        /// Called when a message is received.
        /// </summary>
        /// <param name="m">The message.</param>
        public virtual void OnEvent(Message m) {
            if (_log.IsDebugEnabled) { _log.Debug("OnEvent:  IN - message=" + m); }
            if (_log.IsDebugEnabled) { _log.Debug("OnEvent:  OUT"); }
        }
        #endregion

        #region IIrisClient Members

        /// <summary>
        /// Called when a message is received.
        /// </summary>
        /// <param name="m"></param>
        public abstract void OnMessage(Message m);

        /// <summary>
        /// Called on error.
        /// </summary>
        /// <param name="error"></param>
        public abstract void OnError(Error error);

        /// <summary>
        /// Called when registered with Iris.
        /// </summary>
        public abstract void OnRegistered();

        /// <summary>
        /// Called when deregistered with Iris.
        /// </summary>
        public abstract void OnDeregistered();

        /// <summary>
        /// Sets the ID and Iris object reference recieved upon registration.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="iris"></param>
        public void SetRegistrationData(int id, IIris iris) {
            if (_log.IsDebugEnabled) { _log.Debug("SetRegistrationData:  IN - id=" + id); }

            _id = id;
            _iris = iris;

            if (_log.IsTraceEnabled) { _log.Trace(string.Format("SetRegistrationData:  Resubscribing {0} subscriptions.", _subscriptions.Count)); }
            // Replays every saved subscription to the new connection; this must come after _iris
            // and _id are set, since Subscribe only sends when IsRegistered.
            foreach (string s in _subscriptions) {
                Subscribe(s);
            }

            if (_log.IsDebugEnabled) { _log.Debug("SetRegistrationData:  OUT"); }
        }

        /// <summary>
        /// Clears the assigned ID and Iris object reference after being deregistered.
        /// </summary>
        public void ClearRegistrationData() {
            // Puts the client back in the unregistered state; the subscription set is kept so it
            // can be replayed on the next registration.
            _id = -1;
            _iris = null;
        }

        #endregion

        #region Private Members
        private int _id = -1;
        private string _name;
        private string _username;
        private string _password;
        private string _type;
        private GroupType _groupType;

        private HashSet<string> _subscriptions = new HashSet<string>();

        private class OutgoingMessage {
            public int? _destId = null;
            public string _destName;
            public byte[] msg;
            public DateTime _timeQueued;
        }
        /// <summary>
        /// Seconds; read on each SendReadyMessages pass, so changes apply to entries already
        /// queued.
        /// </summary>
        private int _stuckMessageTime = 5;

        private IIris _iris;

        // Queue of messages stored while awaiting name resolution.
        private Queue<OutgoingMessage> _outgoingMessageQueue = new Queue<OutgoingMessage>();
        #endregion
    }
}
