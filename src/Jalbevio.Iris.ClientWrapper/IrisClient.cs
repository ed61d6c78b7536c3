using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Jalbevio.Iris.Client.Core;

namespace Jalbevio.Iris.ClientWrapper
{
    /// <summary>
    /// Client over one IIris connection that keeps any number of named registrations. Blocking
    /// calls wait on per-key lock objects that the listener callbacks fill in and pulse. User
    /// handlers run on a single worker thread, in the order the callbacks were queued.
    /// </summary>
    public class IrisClient : IIrisClientW, IIrisStatusListener, IIrisClientImplListener
    {
        /* Variables */
        private static int numClients = 0;
        private static readonly Common.Logging.ILog _log = Common.Logging.LogManager.GetLogger(typeof(IrisClient));
        private int reconnectInterval;
        private IRegistrationGenerator generator = new DefaultRegistrationGenerator();
        private IIris iris;
        private Object registrationLock = new Object();
        private Dictionary<string, IIrisClient> registrations;
        private string clientType;
        private WorkerThread worker;
        private string defaultName = null;

        private string username=null;
        private string password=null;

        /// <summary>
        /// Counts reconnection attempts since the last success. It picks the delay in
        /// ReconnectAction and is reset to 1 once an attempt succeeds or reconnection is disabled.
        /// </summary>
        private int attemptNumber = 1;

        /*  
         *  Synchronization used for responses to synchronous messages
         */
        private Dictionary<string, ResponseLock> responseSync = new Dictionary<string, ResponseLock>();
        private object responseSyncLock = new Object();
        /* Class to store responses */
        protected class ResponseLock
        {
            /// <summary>
            /// Waiter and callback both lock this object. A result set under it, followed by
            /// PulseAll, is seen by the waiter after its Wait returns.
            /// </summary>
            public Object _lock;
            /// <summary>
            /// Set when a response message with the waiting MessageId arrives. It is checked before
            /// error, so a response wins if both are set.
            /// </summary>
            public IrisResponseMessage response;
            public Error error;

            /// <summary>
            /// One instance for each pending SendMessageAndWait, keyed by MessageId in
            /// responseSync.
            /// </summary>
            public ResponseLock()
            {
                this._lock = new Object();
            }
        }


        /*  
         *  Synchronization used for callbacks after (de)registering
         */
        private Dictionary<string, RegistrationLock> registrationSync = new Dictionary<string, RegistrationLock>();
        private object registrationSyncLock = new Object();
        /* Class to store registration status */
        protected class RegistrationLock
        {
            /// <summary>
            /// Tells OnRegistered from OnDeregistered which pending operation an acknowledgement
            /// may complete.
            /// </summary>
            public bool registering;
            public Object _lock;
            /// <summary>
            /// null means no answer yet, true means acknowledged, false means the registration
            /// failed (error holds the cause). A disconnect pulses without setting it, so the
            /// waiter still sees null.
            /// </summary>
            public bool? success;
            public Error error;

            /// <summary>
            /// One instance for each pending AddRegistration or RemoveRegistration, keyed by name
            /// in registrationSync.
            /// </summary>
            public RegistrationLock(bool registering)
            {
                this.registering = registering;
                this._lock = new Object();
                this.success = null;
                this.error = null;
            }
        }


        /*  
         *  Synchronization used to prevent two reconnection threads from starting
         */
        private Object reconnectLock = new Object();

        // Set by Close; a reconnection attempt that sees it ends the chain.
        private bool closed = false;
        


        /*=================================================================================*/
        /* ------------------------ Events & Handler types ------------------------------- */
        /* ----------------- for user-specified behavior --------------------------------- */
        /*=================================================================================*/

        public event OnErrorHandler OnErrorEvent;
        public event OnMessageHandler OnMessageEvent;
        public event OnResponseMessageHandler OnResponseMessageEvent;
        public event OnEventHandler OnEventEvent;
        public event OnReconnectedHandler OnReconnectedEvent;
        public event OnLogHandler OnLogEvent;



        /*=================================================================================*/
        /* ------------------------ Client Controls -------------------------------------- */
        /* ---------------- Connection to server, Registration ---------------------------*/
        /*=================================================================================*/

        public IrisClient(ServerData[] servers, string clientType) : this(servers,clientType,"","") {}

        public IrisClient(ServerData[] servers, string clientType, string username, string password)
        {
            // The static count gives each client's worker thread a distinct name, e.g.
            // "IrisClient-0", "IrisClient-1".
            this.worker = new WorkerThread(String.Format("IrisClient-{0}", numClients));
            this.worker.Start();
            numClients++;
            this.clientType = clientType;
            this.registrations = new Dictionary<string, IIrisClient>();
            // This client is passed as the status listener, so connection changes arrive in
            // OnConnectionStatusChange.
            this.iris = new global::Jalbevio.Iris.Client.Core.Iris(servers, this);
            // Goes through the property so the non-negative check applies. 300000 ms is 5 minutes
            // between later reconnection attempts.
            this.ReconnectInterval = 300000;
            this.username = username;
            this.password = password;
        }

        public bool Connect()
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("Connect: IN");
            }

            bool connectStatus = iris.Connect();
                        
            if (_log.IsDebugEnabled)
            {
                _log.Debug("Connect: OUT");
            }

            return connectStatus;
        }

        public bool Connect(ServerData[] servers)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("Connect: IN");
            }

            bool connectStatus = iris.Connect(servers);

            if (_log.IsDebugEnabled)
            {
                _log.Debug("Connect: OUT");
            }

            return connectStatus;
        }

        public bool Close()
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("Close: IN");
            }

            // A reconnection attempt still waiting out its delay is ended before the join, so the
            // join does not wait for it and it does not reconnect.
            lock (this.reconnectLock)
            {
                this.closed = true;
                Monitor.PulseAll(this.reconnectLock);
            }

            // Waits up to 10 s for the worker thread. The result becomes the return value even
            // though the shutdown below still runs.
            bool closeStatus = worker.Join(10000);
            if (!closeStatus)
            {
                _log.Warn("Close: worker did not finish within 10 seconds");
            }

            /* interrupt any reconnection attempts */
            lock (this.reconnectLock)
            {
                // Ends a reconnection delay that is still waiting in ReconnectAction, so the
                // attempt does not sit out the full interval.
                Monitor.PulseAll(this.reconnectLock);
            }


            /* interrupt any synchronous waits */
            // Unblock any threads waiting on 'SendMessageAndWait'
            lock (this.responseSyncLock)
            {
                foreach (var kvp in this.responseSync)
                {
                    lock (kvp.Value._lock)
                    {
                        // Wakes waiters with no response or error set, so their SendMessageAndWait
                        // ends in a TimeoutException.
                        Monitor.PulseAll(kvp.Value._lock);
                    }
                }
            }
            // Disconnect is done under registrationLock so it cannot interleave with a register,
            // deregister or send that holds the same lock.
            lock (this.registrationLock)
            {
                if (this.iris != null)
                {
                    this.iris.Disconnect();
                }
            }


            // After this, State reports Disconnected, and any call that uses iris directly fails.
            this.iris = null;

            if (_log.IsDebugEnabled)
            {
                _log.Debug("Close: OUT");
            }
            return closeStatus;
        }


        /*=================================================================================*/
        /* ------------------------ Client Controls -------------------------------------- */
        /* ----------------------- Register/Deregister ---------------------------------- */
        /*=================================================================================*/

        /// <summary>
        /// Add Registration
        ///     adds a new registration [name] to the client and waits (blocking call) until the server 
        ///     acknowledges it.  If the server doesn't reply within 10 seconds, the function throws a 
        ///     TimeoutException
        /// </summary>
        /// <param name="name">name to register</param>
        public void AddRegistration(string name)
        {
            // default(GroupType) is the enum's zero value. The registration does not become the
            // default unless none exists yet.
            this.AddRegistration(name, default(GroupType), false);
        }

        /// <summary>
        /// Add Registration - method overload
        /// </summary>
        /// <param name="name">name to register</param>
        /// <param name="isDefault">whether this is now the default registration</param>
        public void AddRegistration(string name, bool isDefault)
        {
            this.AddRegistration(name, default(GroupType), isDefault);
        }

        /// <summary>
        /// Add Registration - method overload
        /// </summary>
        /// <param name="name">name to register</param>
        /// <param name="groupType">group type of the registration</param>
        public void AddRegistration(string name, GroupType groupType)
        {
            this.AddRegistration(name, groupType, false);
        }

        /// <summary>
        /// Add Registration
        ///     adds a new registration [name] to the client and waits (blocking call) until the server 
        ///     acknowledges it.  If the server doesn't reply within 10 seconds, the function throws a 
        ///     TimeoutException
        /// </summary>
        /// <param name="name">name to register</param>
        /// <param name="groupType">group type of the registration</param>
        /// <param name="isDefault">whether this is now the default registration</param>
        public void AddRegistration(string name, GroupType groupType, bool isDefault)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug(String.Format("AddRegistration: IN - name={0}", name));
            }

            RegistrationLock regLock = null;
            try
            {
                /* add RegistrationLock in synchronized context */
                lock (this.registrationSyncLock)
                {
                    // registering = true lets only OnRegistered, not OnDeregistered, complete this
                    // wait.
                    regLock = new RegistrationLock(true);

                    // no duplicate registrations while waiting
                    if (this.registrationSync.ContainsKey(name))
                    {
                        throw new Exception("Registration " + name + " already waiting");
                    }
                    // The entry must exist before RegisterClient is called below. Otherwise an
                    // acknowledgement that arrives quickly finds no entry and is lost, and the
                    // wait times out.
                    this.registrationSync.Add(name, regLock);
                }

                // This lock is held from before the request is sent until Monitor.Wait releases
                // it. OnRegistered, OnError and the disconnect handler need the same lock to set
                // success and pulse, so their pulse cannot come before this thread is waiting.
                lock (regLock._lock)
                {
                    /* We need to create a new client and add it to the internal registrations because the old one (if it exists )is invalid */
                    IIrisClient client;

                    /* Register client atomically */
                    lock(this.registrationLock)
                    {
                        // A fresh client object is created even when the name is already
                        // registered, and it replaces the stored one. ReconnectAction relies on
                        // this to re-register after the connection is rebuilt.
                        client = this.generator.generate(name, this.clientType, this, groupType, this.username, this.password);
                        if (this.registrations.ContainsKey(name))
                        {
                            // The old client is deregistered before it is replaced, so the server
                            // does not keep two clients under one name. The deregistration
                            // acknowledgement is not awaited.
                            this.iris.DeregisterClient(this.registrations[name]);
                            this.registrations[name] = client;
                        }
                        else
                        {
                            this.registrations.Add(name, client);
                        }

                        this.iris.RegisterClient(this.registrations[name]);
                        // The first registration becomes the default when none is set, so the
                        // overloads without a name work after a single AddRegistration.
                        if (isDefault || (this.defaultName == null))
                        {
                            this.defaultName = name;
                        }
                    }

                    // Waits only if no result was recorded while this thread held the lock.
                    if (regLock.success == null)
                    {
                        try
                        {
                            // Wait takes milliseconds, so the limit is 10 s. Wake-ups come from
                            // OnRegistered (success = true), OnError (success = false with error)
                            // and OnConnectionStatusChange on disconnect (success left null).
                            Monitor.Wait(regLock._lock, 10000, true);
                        }
                        catch (ThreadInterruptedException e)
                        {
                            /* continue; treat as a spurious wakeup */
                        }
                    }

                    // A null result covers both the 10 s timeout and a disconnect during the wait.
                    // Both are reported as TimeoutException.
                    if (regLock.success == null)
                    {
                        throw new TimeoutException(String.Format("Timed out trying to register name [{0}] with server", name));
                    }
                    else if ((regLock.error != null) && (regLock.error.Exception != null))
                    {
                        throw regLock.error.Exception;
                    }
                    else if (regLock.error != null)
                    {
                        throw new Exception(regLock.error.Description);
                    }
                }
            }
            finally
            {
                /* remove RegistrationLock in synchronized context */
                lock (this.registrationSyncLock)
                {
                    // Runs on every exit path, including the duplicate check above, and removes
                    // only this call's own entry, so a call still waiting for the name keeps its
                    // entry. A name that is already gone is left alone, for example after the
                    // disconnect handler cleared the map.
                    RegistrationLock pending;
                    if (this.registrationSync.TryGetValue(name, out pending) && (pending == regLock))
                    {
                        this.registrationSync.Remove(name);
                    }
                }
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug("AddRegistration: OUT");
            }
        }

        /// <summary>
        /// Remove Registration
        ///     removes a existing registration [name] from the client and waits until the server 
        ///     acknowledges it.  If the server doesn't reply within 10 seconds, the function throws a 
        ///     TimeoutException
        /// </summary>
        /// <param name="name">name to remove</param>
        public void RemoveRegistration(string name)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug(String.Format("RemoveRegistration: IN - name={0}", name));
            }

            RegistrationLock regLock = null;
            try
            {
                /* add RegistrationLock in synchronized context */
                lock (this.registrationSyncLock)
                {
                    // registering = false lets only OnDeregistered complete this wait.
                    regLock = new RegistrationLock(false);

                    // no duplicate registrations while waiting
                    if (this.registrationSync.ContainsKey(name))
                    {
                        throw new Exception("Registration " + name + " already waiting");
                    }
                    this.registrationSync.Add(name, regLock);
                }


                lock (regLock._lock)
                {
                    bool shouldWait = false;

                    /* Deregister client atomically */
                    lock(this.registrationLock)
                    {
                        // An unknown name is not an error. shouldWait stays false and the call
                        // returns without contacting the server.
                        if (this.registrations.ContainsKey(name))
                        {
                            shouldWait = true;

                            // The local entry is removed before the server acknowledges. Even if
                            // the wait below times out, the name is no longer used for sending or
                            // counted in State.
                            this.iris.DeregisterClient(this.registrations[name]);
                            this.registrations.Remove(name);

                            // Removing the default falls back to another remaining name. Which one
                            // is taken is not tied to the order the names were registered. With
                            // none left the default becomes null, and the overloads that use it
                            // then fail.
                            if (name == this.defaultName)
                            {
                                if (this.registrations.Count != 0)
                                {
                                    this.defaultName = this.registrations.Keys.First();
                                }
                                else
                                {
                                    this.defaultName = null;
                                }
                            }
                        }
                    }

                    if (shouldWait)
                    {
                        if (regLock.success == null)
                        {
                            try
                            {
                                // Same 10 s limit and wake-up sources as AddRegistration. Only
                                // OnDeregistered sets success to true here.
                                Monitor.Wait(regLock._lock, 10000, true);
                            }
                            catch (ThreadInterruptedException e)
                            {
                                /* continue; treat as a spurious wakeup */
                            }
                        }

                        if (regLock.success == null)
                        {
                            throw new TimeoutException(String.Format("Timed out trying to deregister name [{0}] with server", name));
                        }
                        else if ((regLock.error != null) && (regLock.error.Exception != null))
                        {
                            throw regLock.error.Exception;
                        }
                        else if (regLock.error != null)
                        {
                            throw new Exception(regLock.error.Description);
                        }

                    }
                }
            }
            finally
            {
                /* remove RegistrationLock in synchronized context */
                lock (this.registrationSyncLock)
                {
                    RegistrationLock pending;
                    if (this.registrationSync.TryGetValue(name, out pending) && (pending == regLock))
                    {
                        this.registrationSync.Remove(name);
                    }
                }
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug("RemoveRegistration: OUT");
            }
        }

        /// <summary>
        /// Set Default Name
        ///     enables default behavior wherever a name is not entered for a required parameter
        /// </summary>
        /// <param name="name">default name to use</param>
        public void SetDefault(string name)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug(String.Format("SetDefault: IN - {0}", name));
            }

            lock (this.registrationLock)
            {
                // The default may only name a registration held by this client. It is changed
                // under registrationLock so senders never see a half-changed value.
                if (this.registrations.ContainsKey(name))
                {
                    this.defaultName = name;
                }
                else
                {
                    throw new Exception(String.Format("The name '{0}' is not in the registration collection", name));
                }
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug("SetDefault: OUT");
            }
        }

        /// <summary>
        /// Lookup Registration Id
        ///     sends a request to find a registration not part of the client
        ///     returns the id assigned to the registration if found, null otherwise
        /// </summary>
        /// <param name="name">name of registration to do a query lookup</param>
        /// <returns>id of target registration if found, null otherwise</returns>
        public int? LookupRegistrationIdForName(string name)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("LookupRegistrationIdForName: IN");
            }

            // Asks the server. null means no registration with that name is known.
            int? id = this.iris.GetClientIdForName(name);

            if (_log.IsDebugEnabled)
            {
                _log.Debug("LookupRegistrationIdForName: OUT");
            }

            return id;
        }

        /// <summary>
        /// Get Registration Id
        ///     gets the id assigned to a registration in the registrations collection
        /// </summary>
        /// <param name="name">name to obtain id for</param>
        /// <returns>registration id used by the server for inter-client communication</returns>
        public int GetRegistrationId(string name)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("GetRegistrationId: IN");
            }

            int regId = 0;

            lock (this.registrationLock)
            {
                if (this.registrations.ContainsKey(name))
                {
                    // The id the server assigned to this registration. Other clients can use it as
                    // DestinationId.
                    regId = this.registrations[name].Id;
                }
                else
                {
                    throw new Exception(String.Format("Invalid name - {0}", name));
                }
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug("GetRegistrationId: OUT");
            }

            return regId;
        }


        public string LookupNameForRegistrationId(int id)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("LookupNameForRegistrationId: IN");
            }

            string name = this.iris.GetNameForClientId(id);

            if (_log.IsDebugEnabled)
            {
                _log.Debug("LookupNameForRegistrationId: OUT");
            }

            return name;
        }

        /// <summary>
        /// State
        ///     connection state of the client; while connected, any registration that is not
        ///     registered makes the client report itself as not connected
        /// </summary>
        public ConnectionState State
        {
            // No iris (after Close) counts as Disconnected.
            get
            {
                ConnectionState state = ConnectionState.Disconnected;

                if (this.iris != null)
                {
                    state = this.iris.State;
                }

                // While connected, any registration the server has not acknowledged makes the
                // client report Disconnected. With no registrations at all, the state stays
                // Connected.
                if (state == ConnectionState.Connected)
                {
                    lock (this.registrationLock)
                    {
                        foreach (IIrisClient client in this.registrations.Values)
                        {
                            if (!client.IsRegistered)
                            {
                                state = ConnectionState.Disconnected;
                                break;
                            }
                        }
                    }
                }

                return state;
            }
        }


        /*=================================================================================*/
        /* ------------------------ Client Controls -------------------------------------- */
        /* ---------------------- Send/Receive/Subscribe -------------------------------- */
        /*=================================================================================*/

        /// <summary>
        /// Send Message
        ///     sends a message to another client, determined by the pieces built into the message itself
        ///     uses whatever registration is currently in the 'defaultName' field
        /// </summary>
        /// <param name="message"></param>
        public void SendMessage(IrisMessage message)
        {
            if (_log.IsTraceEnabled)
            {
                _log.Trace("SendMessage: IN - default");
            }

            // registrationLock is taken before defaultName is read, so the default cannot change
            // between the read and the send. The lock is re-entrant, so the nested locks below do
            // not block this thread.
            lock (this.registrationLock)
            {
                this.SendMessage(message, this.defaultName);
            }

            if (_log.IsTraceEnabled)
            {
                _log.Trace("SendMessage: OUT");
            }
        }

        /// <summary>
        /// Send Message With Specified Source Name
        ///     sends a message to another client, determined by the pieces built in to the message itself
        ///     uses the specified registration name
        /// </summary>
        /// <param name="message">the message to send</param>
        /// <param name="registrationName">the name of the outbound registration</param>
        public void SendMessage(IrisMessage message, string registrationName)
        {
            if (_log.IsTraceEnabled)
            {
                _log.Trace(String.Format("SendMessage: IN - name={0}", registrationName));
            }

            // When both are set, DestinationName takes precedence over DestinationId. A
            // DestinationId of 0 counts as not set.
            if (!String.IsNullOrEmpty(message.DestinationName))
            {
                lock (this.registrationLock)
                {
                    this.SendMessage(0, message.DestinationName, message, registrationName);
                }
            }
            else if (message.DestinationId != 0)
            {
                lock (this.registrationLock)
                {
                    this.SendMessage(message.DestinationId, null, message, registrationName);
                }
            }
            else
            {
                throw new Exception("Either Destination ID or Destination Name must be supplied");
            }

            if (_log.IsTraceEnabled)
            {
                _log.Trace("SendMessage: OUT");
            }
        }

        /// <summary>
        /// Send Message to Id
        ///     sends a message to another client, determined by the registration id passed in
        ///     uses whatever registration is currently in the 'defaultName' field
        /// </summary>
        /// <param name="destinationId">registration id of target</param>
        /// <param name="message">the message to send</param>
        public void SendMessage(int destinationId, IrisMessage message)
        {
            if (_log.IsTraceEnabled)
            {
                _log.Trace("SendMessage: IN - default");
            }

            lock (this.registrationLock)
            {
                this.SendMessage(destinationId, null, message, this.defaultName);
            }

            if (_log.IsTraceEnabled)
            {
                _log.Trace("SendMessage: OUT");
            }
        }

        /// <summary>
        /// Send Message to Name
        ///     sends a message to another client, determined by the registration name passed in
        ///     uses whatever registration is currently in the 'defaultName' field
        /// </summary>
        /// <param name="destinationName">registration name of target</param>
        /// <param name="message">the message to send</param>
        public void SendMessage(string destinationName, IrisMessage message)
        {
            if (_log.IsTraceEnabled)
            {
                _log.Trace("SendMessage: IN - default");
            }

            // Only the name is checked here. An empty name would otherwise make the internal
            // overload send by id 0.
            if (String.IsNullOrEmpty(destinationName))
            {
                throw new Exception("Destination Name must not be null or empty");
            }

            lock (this.registrationLock)
            {
                this.SendMessage(0, destinationName, message, this.defaultName);
            }

            if (_log.IsTraceEnabled)
            {
                _log.Trace("SendMessage: OUT");
            }
        }

        /// <summary>
        /// Send Message to Id using specified Source Name
        ///     sends a message to another client, determined by the registration id passed in for target
        ///     uses specified registration name
        /// </summary>
        /// <param name="destinationId">registration id of target</param>
        /// <param name="message">the message to send</param>
        /// <param name="registrationName">the name of the outbound registration</param>
        public void SendMessage(int destinationId, IrisMessage message, string registrationName)
        {
            if (_log.IsTraceEnabled)
            {
                _log.Trace(String.Format("SendMessage: IN - name={0}", registrationName));
            }

            lock (this.registrationLock)
            {
                this.SendMessage(destinationId, null, message, registrationName);
            }

            if (_log.IsTraceEnabled)
            {
                _log.Trace("SendMessage: OUT");
            }
        }

        /// <summary>
        /// Send Message to Name using Specified Source Name
        ///     sends a message to another client, determined by the registration name passed in for target
        ///     uses the specified registration name
        /// </summary>
        /// <param name="destinationName">registration name of target</param>
        /// <param name="message">the mesage to send</param>
        /// <param name="registrationName">the name of the outbound registration</param>
        public void SendMessage(string destinationName, IrisMessage message, string registrationName)
        {
            if (_log.IsTraceEnabled)
            {
                _log.Trace(String.Format("SendMessage: IN - name={0}", registrationName));
            }

            if (String.IsNullOrEmpty(destinationName))
            {
                throw new Exception("Destination Name must not be null or empty");
            }

            lock (this.registrationLock)
            {
                this.SendMessage(0, destinationName, message, registrationName);
            }

            if (_log.IsTraceEnabled)
            {
                _log.Trace("SendMessage: OUT");
            }
        }

        /// <summary>
        /// Internal Send Message
        ///     contains all the common code between the exported versions of SendMessage
        ///     sends a message to another client, determined by the pieces built in to the
        ///     message itself and registration name passed in
        /// </summary>
        /// <param name="destinationId">id of the target registration ( possibly 0 )</param>
        /// <param name="destinationName">name of the target registration ( possibly null)</param>
        /// <param name="message">the message to send</param>
        /// <param name="registrationName">the name of the outbound registration</param>
        private void SendMessage(int destinationId, string destinationName, IrisMessage message, string registrationName)
        {
            // The shared send path. A nonzero destinationId wins, and destinationName is used only
            // when the id is 0.
            if (_log.IsDebugEnabled)
            {
                _log.Debug(String.Format("SendMessage: IN - registrationName={0}", registrationName));
            }

            lock (this.registrationLock)
            {
                // The registration must belong to this client. A null name (no default yet) makes
                // Dictionary.ContainsKey throw ArgumentNullException instead of reaching the
                // exception below.
                if (this.registrations.ContainsKey(registrationName))
                {
                    if (_log.IsTraceEnabled)
                    { _log.Trace(String.Format("SendMessage: {0}", message.ToString())); }

                    if (destinationId != 0)
                    {
                        this.registrations[registrationName].Send(destinationId, message.toBytes());
                    }
                    else
                    {
                        this.registrations[registrationName].Send(destinationName, message.toBytes());
                    }

                    // SourceId is assigned after toBytes, so the bytes sent by this call do not
                    // carry it. It is left on the object for the caller.
                    message.SourceId = this.registrations[registrationName].Id;
                }
                else
                {
                    throw new Exception(String.Format("Invalid registration name - {0}", registrationName));
                }
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug("SendMessage: OUT");
            }
        }

        /// <summary>
        /// Send Message and Wait
        ///     sends a message to another client, determined by the registration id passed in
        ///     uses whatever registration is currently in the 'defaultName' field
        ///     waits for a response from the target
        /// </summary>
        /// <param name="message">the message to send</param>
        public IrisResponseMessage SendMessageAndWait(IrisMessage message, int timeout)
        {
            if (_log.IsTraceEnabled)
            {
                _log.Trace("SendMessageAndWait: IN - default");
            }

            IrisResponseMessage response = null;

            lock (this.registrationLock)
            {
                response = this.SendMessageAndWait(message, this.defaultName, timeout);
            }

            if (_log.IsTraceEnabled)
            {
                _log.Trace("SendMessageAndWait: OUT");
            }

            return response;
        }

        /// <summary>
        /// Send Message with Specified Source Name and Wait
        ///     sends a message to another client, determined by the registration id passed in
        ///     uses specified registration name
        ///     waits for a response from the target
        /// </summary>
        /// <param name="message">the message to send</param>
        /// <param name="registrationName">the name of the outbound registration</param>
        public IrisResponseMessage SendMessageAndWait(IrisMessage message, string registrationName, int timeout)
        {
            if (_log.IsTraceEnabled)
            {
                _log.Trace(String.Format("SendMessageAndWait: IN - name={0}", registrationName));
            }

            IrisResponseMessage response = null;

            if (!String.IsNullOrEmpty(message.DestinationName))
            {
                lock (this.registrationLock)
                {
                    response = this.SendMessageAndWait(0, message.DestinationName, message, registrationName, timeout);
                }
            }
            else if (message.DestinationId != 0)
            {
                lock (this.registrationLock)
                {
                    response = this.SendMessageAndWait(message.DestinationId, null, message, registrationName, timeout);
                }
            }
            else
            {
                throw new Exception("Either Destination ID or Destination Name must be supplied");
            }

            if (_log.IsTraceEnabled)
            {
                _log.Trace("SendMessageAndWait: OUT");
            }

            return response;
        }

        /// <summary>
        /// Send Message to Id and Wait
        ///     sends a message to another client, determined by the registration id passed in
        ///     uses whatever registration is currently in the 'defaultName' field
        ///     waits for a response from the target
        /// </summary>
        /// <param name="destinationId">registration id of target</param>
        /// <param name="message">the message to send</param>
        public IrisResponseMessage SendMessageAndWait(int destinationId, IrisMessage message, int timeout)
        {
            if (_log.IsTraceEnabled)
            {
                _log.Trace(String.Format("SendMessageAndWait: IN - name={0}", this.defaultName));
            }

            IrisResponseMessage response = null;

            lock (this.registrationLock)
            {
                response = SendMessageAndWait(destinationId, null, message, this.defaultName, timeout);
            }

            if (_log.IsTraceEnabled)
            {
                _log.Trace("SendMessageAndWait: OUT");
            }

            return response;
        }

        /// <summary>
        /// Send Message to Name and Wait
        ///     sends a message to another client, determined by the registration name passed in
        ///     uses whatever registration is currently in the 'defaultName' field
        ///     waits for a response from the target
        /// </summary>
        /// <param name="destinationName">registration name of target</param>
        /// <param name="message">the message to send</param>
        public IrisResponseMessage SendMessageAndWait(string destinationName, IrisMessage message, int timeout)
        {
            if (_log.IsTraceEnabled)
            {
                _log.Trace(String.Format("SendMessageAndWait: IN - name={0}", this.defaultName));
            }

            if (String.IsNullOrEmpty(destinationName))
            {
                throw new Exception("Destination Name must not be null or empty");
            }

            IrisResponseMessage response = null;

            lock (this.registrationLock)
            {
                response = this.SendMessageAndWait(0, destinationName, message, this.defaultName, timeout);
            }

            if (_log.IsTraceEnabled)
            {
                _log.Trace("SendMessageAndWait: OUT");
            }

            return response;
        }

        /// <summary>
        /// Send Message to Id with Specified Source Name and Wait
        ///     sends a message to another client, determined by the registration id passed in
        ///     uses specified registration name
        ///     waits for a response from the target
        /// </summary>
        /// <param name="destinationId">registration id of target</param>
        /// <param name="message">the message to send</param>
        /// <param name="registrationName">the name of the outbound registration</param>
        public IrisResponseMessage SendMessageAndWait(int destinationId, IrisMessage message, string registrationName, int timeout)
        {
            if (_log.IsTraceEnabled)
            {
                _log.Trace(String.Format("SendMessageAndWait: IN - name={0}", registrationName));
            }

            IrisResponseMessage response = null;

            lock (this.registrationLock)
            {
                response = this.SendMessageAndWait(destinationId, null, message, registrationName, timeout);
            }

            if (_log.IsTraceEnabled)
            {
                _log.Trace("SendMessageAndWait: OUT");
            }

            return response;
        }

        /// <summary>
        /// Send Message to Name with Specified Source Name and Wait
        ///     sends a message to another client, determined by the registration name passed in
        ///     uses the specified registration name
        ///     waits for a response from the target
        /// </summary>
        /// <param name="destinationName">registration name of target</param>
        /// <param name="message">the message to send</param>
        /// <param name="registrationName">the name of the outbound registration</param>
        public IrisResponseMessage SendMessageAndWait(string destinationName, IrisMessage message, string registrationName, int timeout)
        {
            if (_log.IsTraceEnabled)
            {
                _log.Trace(String.Format("SendMessageAndWait: IN - name={0}", registrationName));
            }

            if (String.IsNullOrEmpty(destinationName))
            {
                throw new Exception("Destination Name must not be null or empty");
            }

            IrisResponseMessage response = null;

            lock (this.registrationLock)
            {
                response = this.SendMessageAndWait(0, destinationName, message, registrationName, timeout);
            }

            if (_log.IsTraceEnabled)
            {
                _log.Trace("SendMessageAndWait: OUT");
            }

            return response;
        }

        /// <summary>
        /// Internal Send Message and Wait
        ///     contains all the common code between the exported versions of SendMessageAndWait
        ///     sends a message to another client, determined by the pieces built in to the
        ///     message itself and registration name passed in
        ///     waits for a response from the target
        /// </summary>
        /// <param name="destinationId">id of the target registration ( possibly 0 )</param>
        /// <param name="destinationName">name of the target registration ( possibly null)</param>
        /// <param name="message">the message to send</param>
        /// <param name="registrationName">the name of the outbound registration</param>
        private IrisResponseMessage SendMessageAndWait(int destinationId, string destinationName, IrisMessage message, string registrationName, int timeout)
        {
            // A response is matched to this call only by the outgoing message's MessageId. The
            // replying side must echo it in its response.
            if (_log.IsDebugEnabled)
            {
                _log.Debug(String.Format("SendMessageAndWait: IN - registrationName={0}", registrationName));
            }

            IrisResponseMessage response = null;
            ResponseLock respLock = null;

            try
            {
                /* add ResponseLock in synchronized context */
                lock (this.responseSyncLock)
                {
                    // The waiter entry is registered before the message is sent, so a reply that
                    // arrives at once can still be matched.
                    respLock = new ResponseLock();
                    // Dictionary.Add throws if a wait is already pending for the same MessageId.
                    // Each concurrent synchronous send needs a distinct id.
                    responseSync.Add(message.MessageId, respLock);
                }


                // If the send throws, for example for an unknown registration name, the finally
                // block still removes the waiter entry.
                lock (this.registrationLock)
                {
                    if (this.registrations.ContainsKey(registrationName))
                    {
                        if (_log.IsTraceEnabled)
                        { _log.Trace(String.Format("SendMessageAndWait: {0}", message.ToString())); }

                        if (destinationId != 0)
                        {
                            this.registrations[registrationName].Send(destinationId, message.toBytes());
                        }
                        else
                        {
                            this.registrations[registrationName].Send(destinationName, message.toBytes());
                        }

                        message.SourceId = this.registrations[registrationName].Id;
                    }
                    else
                    {
                        throw new Exception(String.Format("Invalid registration name - {0}", registrationName));
                    }
                }


                // Unlike registration, the send has already happened by the time this lock is
                // taken. OnMessageAction may therefore have stored the response already, and the
                // check below catches that case.
                lock (respLock._lock)
                {
                    /* condition where response thread return before this thread enters wait */
                    if (respLock.response != null)
                    {
                        response = respLock.response;
                    }
                    /* normal case - wait for pulse */
                    else
                    {
                        try
                        {
                            /* wait for pulse only if response hasn't already been set */
                            /* (to allow for spurious wakeups */
                            Monitor.Wait(respLock._lock, timeout, true);
                        }
                        catch (ThreadInterruptedException e)
                        {
                            // continue; treat as a spurious wakeup
                        }


                        // The response is checked first, then a server error routed by
                        // OnErrorAction. Anything else is treated as a timeout.
                        if (respLock.response != null)
                        {
                            response = respLock.response;

                        }
                        else if ((respLock.error != null) && (respLock.error.Exception != null))
                        {
                            throw respLock.error.Exception;
                        }
                        else if (respLock.error != null)
                        {
                            throw new Exception(respLock.error.Description);
                        }
                        else
                        {
                            throw new TimeoutException(String.Format("Timed out waiting for message response: {0}", message.ToString()));
                        }
                    }
                }

            }
            finally
            {
                /* remove RespLock in synchronized context */
                lock (this.responseSyncLock)
                {
                    // After removal, a response that arrives late is no longer matched. It goes to
                    // OnResponseMessageEvent instead. Another caller's entry for the same MessageId
                    // stays.
                    ResponseLock pending;
                    if (this.responseSync.TryGetValue(message.MessageId, out pending) && (pending == respLock))
                    {
                        this.responseSync.Remove(message.MessageId);
                    }
                }
            }


            if (_log.IsDebugEnabled)
            {
                _log.Debug("SendMessageAndWait: OUT");
            }

            return response;
        }

        /// <summary>
        /// Subscribe
        ///     subscribes to a message type on this registration
        ///     uses whatever registration is currently in the 'defaultName' field
        /// </summary>
        /// <param name="type">subscribed message type</param>
        public void Subscribe(string type)
        {
            if (_log.IsTraceEnabled)
            {
                _log.Trace("Subscribe: IN");
            }

            lock (this.registrationLock)
            {
                this.Subscribe(type, this.defaultName);
            }

            if (_log.IsTraceEnabled)
            {
                _log.Trace("Subscribe: OUT");
            }
        }

        /// <summary>
        /// Subscribe 
        ///     subscribes to a message type on this specified registration
        /// </summary>
        /// <param name="type">subscribed message type</param>
        public void Subscribe(string type, string registrationName)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("Subscribe: IN");
            }

            lock (this.registrationLock)
            {
                // The subscription belongs to one registration, so each name subscribes
                // separately. A null name throws ArgumentNullException from ContainsKey.
                if (this.registrations.ContainsKey(registrationName))
                {
                    this.registrations[registrationName].Subscribe(type);
                }
                else
                {
                    throw new Exception(String.Format("Invalid registration name - {0}", registrationName));
                }
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug("Subscribe: OUT");
            }
        }

        /// <summary>
        /// Unsubscribe
        ///     subscribe from a message type on this registration
        ///     uses whatever registration is currently in the 'defaultName' field
        /// </summary>
        /// <param name="type">unsubscribed message type</param>
        public void Unsubscribe(string type)
        {
            if (_log.IsTraceEnabled)
            {
                _log.Trace("Unsubscribe: IN");
            }

            lock (this.registrationLock)
            {
                this.Unsubscribe(type, this.defaultName);
            }

            if (_log.IsTraceEnabled)
            {
                _log.Trace("Unsubscribe: OUT");
            }
        }

        /// <summary>
        /// Unsubscribe 
        ///     unsubscribes to a message type on this specified registration
        /// </summary>
        /// <param name="type">unsubscribed message type</param>
        public void Unsubscribe(string type, string registrationName)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("Unsubscribe: IN");
            }

            lock (this.registrationLock)
            {
                if (this.registrations.ContainsKey(registrationName))
                {
                    this.registrations[registrationName].Unsubscribe(type);
                }
                else
                {
                    throw new Exception(String.Format("Invalid registration name - {0}", registrationName));
                }
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug("Unsubscribe: OUT");
            }
        }


        public void Dispose()
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("Dispose:  IN");
            }

            try
            {
                // Iris is captured before Close, because Close sets the field to null. Exceptions
                // from either step are logged, not thrown.
                IIris irisToDispose = this.Iris;

                /* Remove registrations safely */
                this.Close();

                /* Dispose of iris object safely */
                if (irisToDispose != null)
                {
                    irisToDispose.Dispose();
                }
            }
            catch (Exception e)
            {
                _log.Error("Dispose:  ", e);
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug("Dispose:  OUT");
            }
        }

        /*=================================================================================*/
        /* ------------------------ Client Controls --------------------------------------*/
        /* ---------------- Event Action Methods: methods specified by interfaces ---------*/
        /*=================================================================================*/


        public void OnConnectionStatusChange(bool isConnected, bool isExpected)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug(String.Format("OnConnectionStatusChange: IN - connected={0}, expected={1}", isConnected, isExpected));
            }

            // Any loss of connection, expected or not, ends every pending add or remove. Their
            // success stays null, so the callers get TimeoutException.
            if (!isConnected)
            {
                /* Unblock any threads waiting on 'AddRegistration' and 'RemoveRegistration' */
                /* syncLock is locked around entire body of this method to ensure no registrationLocks are re-added after this clearing operation is complete */
                lock (this.registrationSyncLock)
                {
                    foreach (RegistrationLock regSync in this.registrationSync.Values)
                    {
                        lock (regSync._lock)
                        {
                            Monitor.PulseAll(regSync._lock);
                        }
                    }
                    // The map is cleared while registrationSyncLock is held. A new wait is added
                    // only after this, and the callers' finally blocks then find their own entries
                    // gone and leave the map as it is.
                    this.registrationSync.Clear();
                }
            }


            /* reconnect */
            if ((!isConnected) && (!isExpected) && (this.ReconnectInterval != 0))
            {
                OnLog(true, "Iris connection lost unexpectedly. Attempting reconnection...");
                this.worker.QueueUserWorkItem(ReconnectAction);
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug("OnConnectionStatusChange: OUT");
            }
        }


        /// <summary>
        /// OnError
        ///     called when an unanticipated error needs to be handled by the client.
        /// </summary>
        /// <param name="error"></param>
        public void OnError(string name, Error error)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug(String.Format("OnError: IN - {0}", name));
            }

            /* Unblock any threads waiting on 'AddRegistration' and 'RemoveRegistration' */
            if (error.Type == IrisErrorType.RegistrationError)
            {
                lock (this.registrationSyncLock)
                {
                    if (this.registrationSync.ContainsKey(name))
                    {
                        lock (this.registrationSync[name]._lock)
                        {
                            // error is set before success = false, and both under the lock, so the
                            // waiter sees a complete result.
                            this.registrationSync[name].error = error;
                            this.registrationSync[name].success = false;

                            Monitor.PulseAll(this.registrationSync[name]._lock);
                        }
                    }
                }
            }
            else
            {
                // Other errors go through the worker queue, where OnErrorAction may match them to
                // a pending synchronous send.
                this.worker.QueueUserWorkItem(OnErrorAction, new Object[] { name, error });
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug("OnError: OUT");
            }
        }


        /// <summary>
        /// OnMessage
        ///     called when a message is received from another registration.
        /// </summary>
        /// <param name="message">message that was sent to a registration.</param>
        public void OnMessage(string name, Message message)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug(String.Format("OnMessage: IN - {0}", name));
            }

            // Parsing and handlers run on the worker thread, in the order received, not on the
            // caller's thread.
            this.worker.QueueUserWorkItem(OnMessageAction, new Object[] { name, message });

            if (_log.IsDebugEnabled)
            {
                _log.Debug("OnMessage: OUT");
            }
        }

        /// <summary>
        /// OnEvent
        ///     called when a server side event is received from another registration.
        /// </summary>
        /// <param name="message">event that was sent to a registration.</param>
        public void OnEvent(string name, Message message)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug(String.Format("OnEvent: IN - {0}", name));
            }

            this.worker.QueueUserWorkItem(OnEventAction, new Object[] { name, message });

            if (_log.IsDebugEnabled)
            {
                _log.Debug("OnEvent: OUT");
            }
        }

        /// <summary>
        /// OnRegistered
        ///     called when a registration is acknowledged by the server as registered
        /// </summary>
        /// <param name="name">registration name that was registered</param>
        public void OnRegistered(string name)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug(String.Format("OnRegistered: IN - {0}", name));
            }

            /* wakeup any threads waiting on registration */
            lock (this.registrationSyncLock)
            {
                // Only a pending add (registering = true) is completed. An acknowledgement with no
                // matching wait is ignored.
                if (this.registrationSync.ContainsKey(name) && this.registrationSync[name].registering)
                {
                    lock (this.registrationSync[name]._lock)
                    {
                        this.registrationSync[name].success = true;

                        Monitor.PulseAll(this.registrationSync[name]._lock);
                    }
                }
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug("OnRegistered: OUT");
            }
        }

        /// <summary>
        /// OnDeregistered
        ///     called when a registration is acknowledged by the server as deregistered
        /// </summary>
        /// <param name="name">registration name that was deregistered</param>
        public void OnDeregistered(string name)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug(String.Format("OnDeregistered: IN - {0}", name));
            }

            /* wakeup any threads waiting on deregistration */
            lock (this.registrationSyncLock)
            {
                // Only a pending remove (registering = false) is completed.
                if (this.registrationSync.ContainsKey(name) && !this.registrationSync[name].registering)
                {
                    lock (this.registrationSync[name]._lock)
                    {
                        this.registrationSync[name].success = true;

                        Monitor.PulseAll(this.registrationSync[name]._lock);
                    }
                }
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug("OnDeregistered: OUT");
            }
        }


        /*=================================================================================*/
        /* ------------------------ Class Properties ------------------------------------- */
        /* ------------------------ client controls -------------------------------------- */
        /*=================================================================================*/

        /// <summary>
        /// ReconnectInterval
        ///     getter/setter for the amount of time between repeated reconnection attempts
        ///     set ReconnectInterval to 0 to disable automatic reconnection
        /// </summary>
        public int ReconnectInterval
        {
            get { return this.reconnectInterval; }
            set
            {
                // 0 is allowed and disables automatic reconnection. Any negative value is
                // rejected.
                if (value < 0)
                {
                    throw new Exception("ReconnectInterval must not be negative.");
                }

                this.reconnectInterval = value;
            }
        }


        /// <summary>
        /// ReconnectAction
        ///     reconnects to the server, then reconstructs all previous registrations to the
        ///     server.  The first attempt waits a random delay of up to 10 seconds, the second a
        ///     random delay of up to the reconnect interval, later attempts the full interval.
        ///     If the reconnection fails, another attempt is queued.
        ///     Invokes the user's OnReconnect function on success
        /// </summary>
        protected void ReconnectAction(object state)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("ReconnectAction: IN");
            }

            // Attempt 1 waits 1..9999 ms, because Random.Next excludes the upper bound. Attempt 2
            // waits 1..ReconnectInterval-1 ms, e.g. up to 299999 ms by default. Attempt 3 and
            // later wait the full interval.
            int delay;
            // A new Random seeded from the clock on each attempt spreads the first retries of many
            // clients, so they do not all hit the server together.
            Random random = new Random();
            if (this.attemptNumber == 1)
            {
                delay = random.Next(1, 10000);
            }
            else if (this.attemptNumber == 2)
            {
                delay = random.Next(1, this.ReconnectInterval);
            }
            else
            {
                delay = this.ReconnectInterval;
            }

            if (_log.IsWarnEnabled)
            {
                _log.Warn(String.Format("ReconnectAction: This is attempt number {0}. Will try to reconnect in {1} ms.", this.attemptNumber, delay));
            }

            // wait the chosen delay before attempting
            lock (this.reconnectLock)
            {
                try
                {
                    // Close pulses reconnectLock, which ends this delay early, and the attempt
                    // then ends the chain without reconnecting.
                    if (!this.closed)
                    {
                        Monitor.Wait(this.reconnectLock, delay, true);
                    }
                }
                catch (ThreadInterruptedException e)
                {
                    /* continue; treat as a spurious wakeup */
                }
            }

            if (this.closed)
            {
                return;
            }

            bool reconn = false;

            try
            {
                reconn = this.iris.Reconnect();

                if (_log.IsDebugEnabled)
                {
                    _log.Debug(String.Format("ReconnectAction: reconn={0}", reconn));
                }

                if (reconn)
                {
                    List<IIrisClient> regList;
                    lock (this.registrationLock)
                    {
                        // convert to list since registration collection will get modified during re-registration
                        regList = this.registrations.Values.ToList();

                        // re-register all registrations
                        foreach (IIrisClient client in regList)
                        {
                            // Each name is registered again and blocks up to 10 s for the server.
                            // The first failure or timeout jumps to the catch block, which
                            // disconnects and queues another attempt.
                            this.AddRegistration(client.Name, client.GroupType);
                        }

                        // no need to restore the default name, since it is within the registration collection and has been preserved
                    }

                    // The handler runs only after every registration has been confirmed again.
                    if (this.OnReconnectedEvent != null)
                    {
                        this.OnReconnectedEvent();
                    }

                    OnLog(false, "Iris reconnection successful.");
                }
            }
            catch (Exception e)
            {
                reconn = false;
                _log.Error("ReconnectAction: error", e);

                // The connection is dropped so the next attempt starts from a disconnected state.
                // iris is null once Close has run.
                if (this.iris != null)
                {
                    this.iris.Disconnect();
                }
            }
            finally
            {
                // A failed attempt queues the next one on the same worker thread, so attempts
                // never run in parallel. Setting the interval to 0 stops the chain.
                if (!reconn && (this.ReconnectInterval != 0))
                {
                    this.attemptNumber++;
                    this.worker.QueueUserWorkItem(ReconnectAction);
                }
                else
                {
                    this.attemptNumber = 1;
                }
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug("ReconnectAction: OUT");
            }
        }


        /// <summary>
        /// OnErrorAction
        ///     what happens on an error
        ///     - Try to cast the message and if there's a matching resplock, assume it was for a synchronous message
        ///     - Otherwise, to user.
        /// </summary>
        /// <param name="state"></param>
        protected void OnErrorAction(Object state)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("OnErrorAction: IN");
            }

            // state is the object[] { name, error } queued by OnError.
            object[] stateArr = (object[])state;
            string name = (string)stateArr[0];
            Error error = (Error)stateArr[1];

            if (_log.IsTraceEnabled)
            { _log.Trace(String.Format("OnErrorAction: {0}", error.ToString())); }

            ResponseLock respLock = null;

            /* Test if this is response to sync message */
            lock (this.responseSyncLock)
            {
                // An error matches a pending synchronous send only if it carries the original
                // message and that message's MessageId is still waiting. Everything else goes to
                // OnErrorEvent.
                if (error.Message != null)
                {
                    IrisMessage origMessage = IrisMessage.parse(error.Message);

                    if (this.responseSync.ContainsKey(origMessage.MessageId))
                    {
                        respLock = this.responseSync[origMessage.MessageId];
                    }
                }
            }


            if (respLock == null)
            {
                /* Normal handling of asynchronous event */
                if (this.OnErrorEvent != null)
                {
                    this.OnErrorEvent(name, error);
                }
            }
            else
            {
                if (_log.IsDebugEnabled)
                {
                    _log.Debug("OnErrorAction: Catching error for synchronous message");
                }

                /* Signal original calling thread for sync message */
                lock (respLock._lock)
                {
                    // Only error is set. The waiter in SendMessageAndWait turns it into an
                    // exception.
                    respLock.error = error;
                    Monitor.PulseAll(respLock._lock);
                }
            }


            if (_log.IsDebugEnabled)
            {
                _log.Debug("OnErrorAction: OUT");
            }
        }

        /// <summary>
        /// OnMessageAction
        /// </summary>
        /// <param name="state"></param>
        protected void OnMessageAction(Object state)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("OnMessageAction: IN");
            }

            // state is the object[] { name, message } queued by OnMessage.
            object[] stateArr = (object[])state;
            string name = (string)stateArr[0];
            Message message = (Message)stateArr[1];

            try
            {
                IrisMessage iMessage = IrisMessage.parse(message);

                if (_log.IsTraceEnabled)
                { _log.Trace(String.Format("OnMessageAction: {0}", iMessage.ToString())); }


                ResponseLock respLock = null;

                /* test if message is response to sync message */
                lock (this.responseSyncLock)
                {
                    // Only a response message can complete a synchronous wait. An ordinary message
                    // with the same MessageId still goes to OnMessageEvent.
                    if (this.responseSync.ContainsKey(iMessage.MessageId) && (iMessage is IrisResponseMessage))
                    {
                        respLock = this.responseSync[iMessage.MessageId];
                    }
                }

                // A response with no matching wait, including one that arrives after its wait
                // timed out, goes to OnResponseMessageEvent.
                if (respLock == null)
                {
                    /* Normal handling of asynchronous event */
                    if (iMessage is IrisResponseMessage)
                    {
                        IrisResponseMessage response = (IrisResponseMessage)iMessage;

                        if (this.OnResponseMessageEvent != null)
                        {
                            this.OnResponseMessageEvent(name, response);
                        }
                    }
                    else if (this.OnMessageEvent != null)
                    {
                        this.OnMessageEvent(name, iMessage);
                    }
                }
                else
                {
                    /* Signal original calling thread for sync message */
                    lock (respLock._lock)
                    {
                        respLock.response = (IrisResponseMessage)iMessage;
                        Monitor.PulseAll(respLock._lock);
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(String.Format("OnMessageAction: Error receiving message from source={0}", message.Source), e);
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug("OnMessageAction: OUT");
            }
        }

        /// <summary>
        /// OnEventAction
        /// </summary>
        /// <param name="state"></param>
        protected void OnEventAction(Object state)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("OnEventAction: IN");
            }

            // state is the object[] { name, message } queued by OnEvent.
            object[] stateArr = (object[])state;
            string name = (string)stateArr[0];
            Message message = (Message)stateArr[1];

            try
            {
                IrisEvent iEvent = IrisEvent.parse(message);

                if (_log.IsTraceEnabled)
                { _log.Trace(String.Format("OnEventAction: {0}", iEvent.ToString())); }

                if (this.OnEventEvent != null)
                {
                    this.OnEventEvent(name, iEvent);
                }
            }
            catch (Exception e)
            {
                _log.Error(String.Format("OnEventAction: Error recieving message from source={0}", message.Source), e);
            }


            if (_log.IsDebugEnabled)
            {
                _log.Debug("OnEventAction: OUT");
            }
        }

        /// <summary>
        /// OnLog
        ///     calls user's OnLog function
        /// </summary>
        /// <param name="isError">error status of message</param>
        /// <param name="logMessage">message to log</param>
        protected void OnLog(bool isError, string logMessage)
        {
            // Runs on whichever thread calls it. Reconnection messages come from both the listener
            // callback and the worker thread.
            if (this.OnLogEvent != null)
            {
                this.OnLogEvent(isError, logMessage);
            }
        }


        /*=================================================================================*/
        /* ------------------------ Default Registration Generator ----------------------- */
        /*=================================================================================*/
        public class DefaultRegistrationGenerator: IRegistrationGenerator
        {
            /// <summary>
            /// Used for every AddRegistration, including re-registration after a reconnect. It must
            /// return a new client each time, because the old one is deregistered.
            /// </summary>
            public IIrisClient generate(string name, string clientType, IIrisClientImplListener listener, GroupType groupType, string username, string password)
            {
                return new IrisClientImpl(name, clientType, listener, groupType, username, password);
            }
        }


        /*=================================================================================*/
        /* ------------------------ Class Properties ------------------------------------- */
        /* ------------------------ communication couplings ------------------------------ */
        /*=================================================================================*/
  
        public IIris Iris
        {
            get { return this.iris; }
            // The connection object can be replaced. Close and Dispose act on the current value,
            // and Close sets it to null.
            set { this.iris = value; }
        }

        public IRegistrationGenerator Generator
        {
            get { return this.generator; }
            // Affects only registrations added after the change.
            set { this.generator = value; }
        }

        public string Username
        {
            get { return this.username; }
            // Read when each registration's client is generated, so a change applies to later
            // registrations and to re-registration after a reconnect.
            set { this.username = value; }
        }

        public string Password
        {
            get { return this.password; }
            set { this.password = value; }
        }
    }
}
