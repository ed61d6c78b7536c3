/*
 * Wraps one lower-level connection object and a set of named client registrations, and offers
 * connect and disconnect, registration, subscription, one-way send and send-and-wait calls on top
 * of them. Public calls set a target status under one shared lock and queue
 * ConnectManagementAction on this instance's worker thread; each pass connects, disconnects or
 * waits out a reconnect interval, then decides whether to queue another pass. Registrations and
 * subscriptions are kept in dictionaries under _registrationLock, so every new connection can
 * replay them. Callers that need a server confirmation or a reply wait on a per-name or
 * per-message lock object, and the incoming callbacks fill in the result and pulse it. Incoming
 * messages, events and non-registration errors are handed to the worker thread before the public
 * events are raised.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using Common.Logging;
using Jalbevio.Iris.Client.Core;
using Jalbevio.Iris.Client.Core.Impl;
using Jalbevio.Iris.Client.Util;
using Jalbevio.Iris.ClientWrapper;

namespace Jalbevio.Iris.Client.Wrapper
{
    /// <summary>
    /// Implementation of the IrisMessenger interface.
    /// </summary>
    public class IrisMessenger : IIrisMessenger, IIrisMessageSender, IIrisStatusListener
    {
        /// <summary>
        /// One logger shared by every instance.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(IrisMessenger));
        /// <summary>
        /// Counts constructed instances; its value before the increment names the worker thread, so
        /// the first instance's thread is IrisMessenger-0.
        /// </summary>
        private static int _numClients = 0;
        
        #region Response Tracking
        // These objects must be synchronized with _responseSyncLock objet
        protected class ResponseLock
        {
            /// <summary>
            /// Monitor object that a SendMessageAndWait caller waits on; OnMessageAction and
            /// OnErrorAction pulse it after setting Response or Error, and DisconnectAction pulses
            /// it with neither set.
            /// </summary>
            public object Lock;
            /// <summary>
            /// Set when a response with the matching MessageId arrives; a non-null value after the
            /// wait means success, and it is checked before Error.
            /// </summary>
            public IrisResponseMessage Response;
            /// <summary>
            /// Set for an error whose message carries this MessageId; it is only thrown when
            /// Response is still null.
            /// </summary>
            public IrisError Error;
            
            public ResponseLock()
            {
                Lock = new object();
            }
        }
        // This dictionary must be synchronized with _responseSyncLock object
        private object _responseSyncLock;
        /// <summary>
        /// Keyed by MessageId and holding only sends that are still waiting, so a response whose
        /// MessageId is absent here is raised as a ResponseMessage event instead.
        /// </summary>
        private Dictionary<string, ResponseLock> _responseSync;
        #endregion

        #region Registration Tracking
        // These objects must be synchronized with _registrationSyncLock object
        protected class RegistrationLock
        {
            /// <summary>
            /// HandleRegistered completes only entries where this is true and HandleDeregistered
            /// only entries where it is false, so an event of the other kind leaves the waiter
            /// alone.
            /// </summary>
            public bool Registering;    // If true, we are in the "Register" state as opposed to the "Deregister" state
            public object Lock;
            /// <summary>
            /// Null while waiting, true once confirmed, false when HandleError reports a
            /// registration error; still null after the wait means timeout or disconnect.
            /// </summary>
            public bool? Success;
            public IrisError Error;
            
            public RegistrationLock(bool registering)
            {
                Registering = registering;
                Lock = new object();
                Success = null;
                Error = null;
            }
        }
        // This dictionary must be synchronized with _registrationSyncLock object
        private object _registrationLock;
        /// <summary>
        /// Registration name to client object; ConnectAction replays every entry after each new
        /// connection, and sends go through these clients.
        /// </summary>
        private Dictionary<string, IIrisClient> _registrations;
        /// <summary>
        /// Per registration name, the client types it subscribes to; replayed after that name
        /// registers successfully and dropped when the name is removed.
        /// </summary>
        private Dictionary<string, HashSet<string>> _subscriptions;
        /// <summary>
        /// Name used by every overload that takes no registration name; null only while no
        /// registration is held.
        /// </summary>
        private string _defaultName;
        private object _registrationSyncLock;
        /// <summary>
        /// At most one pending register or deregister per name; a second concurrent call for the
        /// same name throws instead of waiting.
        /// </summary>
        private Dictionary<string, RegistrationLock> _registrationSync;
        #endregion

        #region Connect State Machine

        /// <summary>
        /// Desired state that ConnectManagementAction steers toward, kept apart from
        /// ConnectionStatus, which records what actually happened. Closed cannot be left, because
        /// the TargetStatus setter refuses any change once it is set.
        /// </summary>
        public enum TargetStatuses
        {
            // The state machine will attempt to connect to the server. If the connect attempt
            // fails, the state machine will transition to the "Disconnected" state.
            ConnectOnce,
            
            // The state machine will attempt to connect to the server. If the connection
            // process fails, the state machine will trigger the back off algorithm to 
            // try to establish a connection to the server after some amount of timeout.
            Connected,
            
            // The state machine will cleanly disconnect from the server and not actively
            // attempt to reconnect.
            Disconnected,
            
            // The instance has been closed. The state machine will cease all operations.
            Closed,
        }

        // These properties must be synchronized with the _connectionStatus.Lock object
        private ThreadSafeValue<IrisConnectionStatus> _connectionStatus;
        /// <summary>
        /// Only changed through the TargetStatus property, which enforces that Closed cannot be
        /// left.
        /// </summary>
        private ThreadSafeValue<TargetStatuses> _targetStatus;
        /// <summary>
        /// True from the moment a pass is queued until ConnectManagementAction finishes it; the
        /// Trigger methods use it to choose between queuing a new pass and redirecting or waking
        /// the running one.
        /// </summary>
        private ThreadSafeValue<bool> _connectWorkInProgress;
        /// <summary>
        /// Marks that servers, credentials, registrations or subscriptions changed; ConnectAction
        /// clears it when an attempt starts, and a pass that ends Connected with it set queues an
        /// immediate reconnect.
        /// </summary>
        private ThreadSafeValue<bool> _connectionDataChanged;
        /// <summary>
        /// Reset when a pass is queued and set when the pass ends; Wait_IsConnected blocks on it
        /// for up to 30 seconds. It starts signaled, so a wait before any pass returns at once.
        /// </summary>
        private ManualResetEvent _connectCompleteEvent;
        /// <summary>
        /// Lets a pass that is waiting out the reconnect interval be woken early with Set; it
        /// starts signaled, so only a reset made by TriggerReconnect makes the next pass actually
        /// wait.
        /// </summary>
        private ManualResetEvent _reconnectWaitEvent;
        #endregion
        
        #region Reconnect and Registration Parameters
        /// <summary>
        /// Base delay in milliseconds before an automatic retry; ReconnectBehavior can replace it
        /// per attempt, and zero ends automatic retries.
        /// </summary>
        private int _reconnectInterval;
        #endregion

        #region Construction/Destruction
        /// <summary>
        /// Chains with no server list and empty credentials; Servers can be set afterwards.
        /// </summary>
        public IrisMessenger(string irisClientType)
            : this(null, irisClientType, "", "")
        {
        }
        /// <summary>
        /// Chains with empty username and password.
        /// </summary>
        public IrisMessenger(ServerData[] servers, string irisClientType)
            : this(servers, irisClientType, "", "")
        {
        }
        /// <summary>
        /// Builds all state and starts the worker thread at once, so each instance owns a thread
        /// from construction until Close; no connection is attempted here.
        /// </summary>
        public IrisMessenger(ServerData[] servers, string irisClientType, string username, string password)
        {
            // The defaults build Core.Iris and IrisClientEventImpl objects; both delegates can be
            // replaced before the first connect.
            GenerateIris = DefaultIrisGenerator;
            GenerateRegistration = DefaultRegistrationGenerator;
            _connectionStatus = new ThreadSafeValue<IrisConnectionStatus> { Value = IrisConnectionStatus.Disconnected };
            // Passing _connectionStatus.Lock makes the target status and both flags share one lock
            // with the connection status, which is what every lock (_connectWorkInProgress.Lock)
            // block relies on.
            _targetStatus = new ThreadSafeValue<TargetStatuses>(_connectionStatus.Lock) {Value = TargetStatuses.Disconnected};
            _connectWorkInProgress = new ThreadSafeValue<bool>(_connectionStatus.Lock) { Value = false };
            _connectionDataChanged = new ThreadSafeValue<bool>(_connectionStatus.Lock) { Value = false };
            // Both events start signaled, so nothing blocks until a pass has been queued.
            _connectCompleteEvent = new ManualResetEvent(true);
            _reconnectWaitEvent = new ManualResetEvent(true);
            _registrationLock = new object();
            _registrationSyncLock = new object();
            _registrationSync = new Dictionary<string, RegistrationLock>();
            _registrations = new Dictionary<string, IIrisClient>();
            _subscriptions = new Dictionary<string, HashSet<string>>();
            _clientType = irisClientType;
            _username = username;
            _password = password;
            _responseSyncLock = new object();
            _responseSync = new Dictionary<string, ResponseLock>();
            _servers = servers;
            // The name uses the counter before it is incremented.
            _worker = new WorkerThread(string.Format("IrisMessenger-{0}", _numClients));
            _worker.Start();
            _numClients++;
            // Defaults are 300000 ms (five minutes) between retries and 30000 ms (thirty seconds)
            // to wait for a registration confirmation.
            ReconnectInterval = 300000;
            RegistrationTimeout = 30000;
        }
        #endregion

        #region IIrisMessenger Connect Methods

        /// <summary>
        /// Synchronous connect function
        /// </summary>
        public bool Connect()
        {
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("Connect: IN")); }
            
            // Not in the background and without retries: the target becomes ConnectOnce, and the
            // call then blocks in Wait_IsConnected for up to 30 seconds. A failed attempt ends
            // Disconnected rather than scheduling a retry.
            bool success = TriggerConnect(false, false);
            
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("Connect: OUT - {0}", success)); }
            return success;
        }
        
        /// <summary>
        /// Asynchronous connect function
        /// </summary>
        public void ReconnectAsync()
        {
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("ReconnectAsync: IN")); }

            // Immediate, in the background and with retries: the target becomes Connected, and
            // either a new pass is queued or the running one is woken; the call returns without
            // waiting.
            TriggerReconnect(true, true, true);

            if (_log.IsDebugEnabled) { _log.Debug(string.Format("ReconnectAsync: OUT")); }
        }

        /// <summary>
        /// Disconnect function
        /// </summary>
        public void Disconnect()
        {
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("Disconnect: IN")); }
            
            // Returns at once; the disconnect itself runs as a pass on the worker thread.
            TriggerDisconnect();
            
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("Disconnect: OUT")); }
        }
        
        /// <summary>
        /// Destruction function, this will clean up resources without changing the target status.
        /// </summary>
        public bool Close()
        {
            if (_log.IsDebugEnabled) { _log.Debug("Close: IN"); }
            
            // A pass waiting out the reconnect interval is woken, and sees Closed, so the join
            // does not wait for it and it does not connect.
            ConnectionStatus = IrisConnectionStatus.Closed;
            _reconnectWaitEvent.Set();
            // The join is given 30000 ms, and its result becomes Close's return value.
            bool workerJoined = _worker.Join(30000);
            if (!workerJoined) { _log.Warn("Close: worker did not finish within 10 seconds"); }
            // Under the shared lock both statuses become Closed; because both setters refuse to
            // leave Closed, every Trigger method, ConnectAction and ConnectManagementAction return
            // early from here on.
            lock (_connectWorkInProgress.Lock)
            {
                ConnectionStatus = IrisConnectionStatus.Closed;
                TargetStatus = TargetStatuses.Closed;
            }
            // Releases any thread still blocked in Wait_IsConnected or in a reconnect wait, so it
            // returns instead of running out its timeout.
            _reconnectWaitEvent.Set();
            _connectCompleteEvent.Set();
            _connectWorkInProgress.Value = false;
            _connectionDataChanged.Value = false;
            // Pulses every pending SendMessageAndWait caller, which then throws TimeoutException,
            // and disposes the current connection.
            DisconnectAction(_iris);
            _iris = null;
            // Clears the delegates, so the instance holds no references to the caller's factories
            // or reconnect callback after Close.
            ReconnectBehavior = null;
            GenerateIris = null;
            GenerateRegistration = null;
            
            if (_log.IsDebugEnabled) { _log.Debug("Close: OUT"); }
            return workerJoined;
        }
        
        /// <summary>
        /// Dispose the object
        /// </summary>
        public void Dispose()
        {
            if (_log.IsDebugEnabled) { _log.Debug("Dispose:  IN"); }
            
            try
            {
                // An exception from Close is logged rather than rethrown, and Close's join result
                // is not passed on.
                Close();
            }
            catch (Exception err)
            {
                _log.Error("Dispose:  ", err);
            }
            
            if (_log.IsDebugEnabled) { _log.Debug("Dispose:  OUT"); }
        }

        /// <summary>
        /// Returns the time to wait before the next connect attempt, using the
        /// reconnect behavior when one is set.
        /// </summary>
        private int GetReconnectInterval()
        {
            // After Close the interval is 0, which ConnectManagementAction treats as "do not
            // retry".
            if (ConnectionStatus == IrisConnectionStatus.Closed)
            {
                return 0;
            }

            int interval = ReconnectInterval;
            if (ReconnectBehavior != null)
            {
                try
                {
                    // The behavior receives the base interval and the attempt number, which starts
                    // at 1 and is reset to 1 after a successful connect. For example, with the
                    // default 300000 and attempt 3, a behavior returning interval * attempt gives
                    // 900000 ms.
                    interval = ReconnectBehavior(ReconnectInterval, _attemptNumber);
                }
                catch (Exception err)
                {
                    // If the behavior throws, the base ReconnectInterval is used, so retries
                    // continue.
                    _log.Error(string.Format("ReconnectBehavior error"), err);
                }
            }
            return interval;
        }
        #endregion

        #region IIrisMessenger Registration Methods
        
        /// <summary>
        /// Adds an Iris register client.
        /// </summary>
        /// <param name="name">
        /// Unique name of client.
        /// </param> 
        public void AddRegistration(string name)
        {
            // Defaults to GroupType.Single and does not ask to become the default.
            AddRegistration(name, GroupType.Single, false);
        }
                
        /// <summary>
        /// Adds an Iris register client.
        /// </summary>
        /// <param name="name">
        /// Unique name of client.
        /// </param>
        /// <param name="isDefault">
        /// Specifies whether or not this client is the default when addressing
        /// messages to the server.
        /// </param>
        public void AddRegistration(string name, bool isDefault)
        {
            // Uses GroupType.Single.
            AddRegistration(name, GroupType.Single, isDefault);
        }   

        /// <summary>
        /// Adds an Iris register client.
        /// </summary>
        /// <param name="name">
        /// Unique name of client.
        /// </param>
        /// <param name="groupType">
        /// Defines the type of group this client is part of, or none to not register
        /// with a group.
        /// </param>
        public void AddRegistration(string name, GroupType groupType)
        {
            // Does not ask to become the default.
            AddRegistration(name, groupType, false);
        }

        /// <summary>
        /// Adds an Iris register client.
        /// </summary>
        /// <param name="name">
        /// Unique name of client.
        /// </param>
        /// <param name="isDefault">
        /// Specifies whether or not this client is the default when addressing
        /// messages to the server.
        /// </param>
        /// <param name="groupType">
        /// Defines the type of group this client is part of, or none to not register
        /// with a group.
        /// </param>
        public void AddRegistration(string name, GroupType groupType, bool isDefault)
        {
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("AddRegistration: IN - name={0}", name)); }
            
            // Checking the connection may block for up to 30 seconds while a pass runs. When
            // connected, the name is registered with the server and the call waits for
            // confirmation; otherwise the name is only recorded.
            if (IsFullyConnected)
            {
                // Implementation when connected, this will block, but will handle arbitrary locks/timeouts
                InternalConnectedAddRegistration(name, groupType, isDefault);
            }
            else
            {
                // Implementation when we are not connected, have to lock the registrations dictionary here to re-add the registration
                // after add the registration when in the disconnected state
                lock (_registrationLock)
                {
                    // Marks the change, so a pass that connects meanwhile reconnects afterwards
                    // and replays this registration.
                    _connectionDataChanged.Value = true;
                    // The new client is neither linked to handlers nor registered here;
                    // ConnectAction does both for every stored client once a connection succeeds.
                    IIrisClient client = GenerateRegistration(name, _clientType, groupType, _username, _password);
                    if (_registrations.ContainsKey(name))
                    {
                        // A replaced client has its handlers detached, so its events no longer
                        // reach this instance.
                        UnlinkRegistration(_registrations[name]);
                        _registrations[name] = client;
                    }
                    else
                    {
                        _registrations.Add(name, client);
                    }
                    // The first name added becomes the default even without isDefault; a later
                    // isDefault call moves the default to that name.
                    if (isDefault || _defaultName == null)
                    {
                        _defaultName = name;
                    }
                }
            }
            
            if (_log.IsDebugEnabled) { _log.Debug("AddRegistration: OUT"); }
        }
        
        /// <summary>
        /// Registers one name with the live connection and blocks until HandleRegistered or
        /// HandleError answers, or RegistrationTimeout passes, then replays that name's stored
        /// subscriptions. It throws when another register or deregister for the same name is
        /// pending, on timeout or disconnect, and with the server's error. ConnectAction also calls
        /// it for every stored registration after a new connection, passing isDefault as false.
        /// </summary>
        private void InternalConnectedAddRegistration(string name, GroupType groupType, bool isDefault)
        {
            // Lock the registration synchronization dictionary first
            RegistrationLock regLock = null;
            try
            {
                lock (_registrationSyncLock)
                {
                    // This is so we can sync up with the registration event
                    regLock = new RegistrationLock(true);
                    
                    // regLock is assigned before this throw, so the finally block sees a different
                    // object under the name and leaves the other call's entry in place.
                    if (_registrationSync.ContainsKey(name))
                    {
                        throw new Exception("Registration " + name + " already waiting");
                    }
                    _registrationSync.Add(name, regLock);
                }

                // Held from before the register is issued until the wait. A confirmation arriving
                // on another thread therefore blocks on this lock until Monitor.Wait releases it,
                // and cannot pulse before anyone is waiting.
                lock (regLock.Lock)
                {
                    // We are in the registration synchronization dictionary, do our thing...
                    lock (_registrationLock)
                    {
                        // A fresh client object is made on every call, including replays after a
                        // reconnect, using the current credentials.
                        IIrisClient client = GenerateRegistration(name, _clientType, groupType, _username, _password);
                        
                        if (_registrations.ContainsKey(name))
                        {
                            // The old client's handlers are detached, and it is deregistered
                            // without a wait, because this entry has Registering true and
                            // HandleDeregistered skips it.
                            UnlinkRegistration(_registrations[name]);
                            _iris.DeregisterClient(_registrations[name]);
                            _registrations[name] = client;
                        }
                        else
                        {
                            _registrations.Add(name, client);
                        }
                        
                        // Handlers are attached before RegisterClient, so the Registered event can
                        // reach HandleRegistered.
                        LinkRegistration(client);
                        _iris.RegisterClient(_registrations[name]);
                        if (isDefault || _defaultName == null)
                        {
                            _defaultName = name;
                        }
                    }
                    
                    // Our registration has been issued, now wait for the confirmation, also
                    // if we happen to get the confirmation here just skip the wait
                    if (!regLock.Success.HasValue)
                    {
                        try
                        {
                            // The wait releases regLock.Lock while sleeping. HandleRegistered or
                            // HandleError wake it with a result; OnConnectionStatusChange wakes it
                            // on disconnect with Success still null, which then becomes a
                            // TimeoutException.
                            Monitor.Wait(regLock.Lock, RegistrationTimeout, true);
                        }
                        catch (ThreadInterruptedException)
                        {
                            // Not a problem
                        }
                    }
                    // A null Success covers both a real timeout and the disconnect pulse.
                    if (!regLock.Success.HasValue)
                    {
                        throw new TimeoutException(string.Format("Timed out trying to register name [{0}] with server", name));
                    }
                    // HandleError sets Error together with Success false, so a server rejection is
                    // thrown here.
                    if (regLock.Error != null)
                    {
                        throw regLock.Error;
                    }
                    if (regLock.Success == true)
                    {
                        // Our registration has gone through successfully, handle any subscriptions required by the application
                        lock (_registrationLock)
                        {
                            // Replayed with connected true, so each stored subscription is sent to
                            // the server again.
                            if (_subscriptions.ContainsKey(name))
                            {
                                foreach (string irisClientType in _subscriptions[name])
                                {
                                    // We know we are connected here, all of our connected state assumptions have been met
                                    InternalSubscribe(irisClientType, name, true);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                lock (_registrationSyncLock)
                {
                    // Only this call's own entry is removed; a call still waiting for the name keeps
                    // its entry.
                    RegistrationLock pending;
                    if (_registrationSync.TryGetValue(name, out pending) && pending == regLock)
                    {
                        _registrationSync.Remove(name);
                    }
                }
            }
        }

        /// <summary>
        /// Removes an Iris register client.
        /// </summary>
        /// <param name="name">
        /// Unique name of client.
        /// </param>
        public void RemoveRegistration(string name)
        {
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("RemoveRegistration: IN - name={0}", name)); }

            // As in AddRegistration, this check may block for up to 30 seconds while a pass runs.
            if (IsFullyConnected)
            {
                // Lock the registration synchronization dictionary first
                RegistrationLock regLock = null;
                try
                {
                    lock (_registrationSyncLock)
                    {
                        // This is so we can sync up with the registration event
                        regLock = new RegistrationLock(false);
                        if (_registrationSync.ContainsKey(name))
                        {
                            throw new Exception("Registration " + name + " already waiting");
                        }
                        _registrationSync.Add(name, regLock);
                    }
                    lock (regLock.Lock)
                    {
                        // Only a name actually held causes a server deregister and a wait; an
                        // unknown name returns without error.
                        bool recordExisted = false;
                        
                        // We are in the registration synchronization dictionary, do our thing...
                        lock (_registrationLock)
                        {
                            if (_registrations.ContainsKey(name))
                            {
                                recordExisted = true;
                                // The client's handlers stay attached until HandleDeregistered
                                // confirms and detaches them.
                                _iris.DeregisterClient(_registrations[name]);
                                _registrations.Remove(name);
                                if (name == _defaultName)
                                {
                                    if (_registrations.Count != 0)
                                    {
                                        // The default moves to the first key in dictionary
                                        // enumeration order, or to null when no registration is
                                        // left.
                                        _defaultName = _registrations.Keys.First();
                                    }
                                    else
                                    {
                                        _defaultName = null;
                                    }
                                }
                                // Subscriptions go with the name, so adding the name again starts
                                // with none.
                                if (_subscriptions.ContainsKey(name))
                                {
                                    _subscriptions.Remove(name);
                                }
                            }
                        }
                        if (recordExisted)
                        {
                            // Our registration has been issued, now wait for the confirmation, also
                            // if we happen to get the confirmation here just skip the wait
                            if (!regLock.Success.HasValue)
                            {
                                try
                                {
                                    // Woken by HandleDeregistered, by HandleError for a
                                    // registration error, or by a disconnect, which leaves Success
                                    // null and becomes a TimeoutException.
                                    Monitor.Wait(regLock.Lock, RegistrationTimeout, true);
                                }
                                catch (ThreadInterruptedException)
                                {
                                    // Not a problem
                                }
                            }
                            if (!regLock.Success.HasValue)
                            {
                                throw new TimeoutException(string.Format("Timed out trying to deregister name [{0}] with server", name));
                            }
                            if (regLock.Error != null)
                            {
                                throw regLock.Error;
                            }
                        }
                    }
                }
                finally
                {
                    lock (_registrationSyncLock)
                    {
                        // Only this call's own entry is removed; a call still waiting for the name keeps
                        // its entry.
                        RegistrationLock pending;
                        if (_registrationSync.TryGetValue(name, out pending) && pending == regLock)
                        {
                            _registrationSync.Remove(name);
                        }
                    }
                }
            }
            else
            {
                lock (_registrationLock)
                {
                    if (_registrations.ContainsKey(name))
                    {
                        // Marks the change so a pass that connects meanwhile reconnects without
                        // this registration.
                        _connectionDataChanged.Value = true;
                        _registrations.Remove(name);
                        if (name == _defaultName)
                        {
                            if (_registrations.Count != 0)
                            {
                                _defaultName = _registrations.Keys.First();
                            }
                            else
                            {
                                _defaultName = null;
                            }
                        }
                        if (_subscriptions.ContainsKey(name))
                        {
                            _subscriptions.Remove(name);
                        }
                    }
                }
            }
            if (_log.IsDebugEnabled) { _log.Debug("RemoveRegistration: OUT"); }
        }

        /// <summary>
        /// Gets/sets the default registration name to address messages to when
        /// no name is specified.
        /// </summary>
        public string DefaultRegistration
        {
            get 
            {
                lock (_registrationLock)
                {
                    return _defaultName;
                }
            }
            set
            {
                if (_log.IsDebugEnabled) { _log.Debug(string.Format("DefaultRegistration_Set: IN - {0}", value)); }

                lock (_registrationLock)
                {
                    // Only a name already registered can become the default; a null value makes
                    // ContainsKey throw ArgumentNullException.
                    if (_registrations.ContainsKey(value))
                    {
                        _defaultName = value;
                    }
                    else
                    {
                        throw new Exception(string.Format("The name '{0}' is not in the registration collection", value));
                    }
                }

                if (_log.IsDebugEnabled) { _log.Debug("DefaultRegistration_Set: OUT"); }
            }
        }
        
        /// <summary>
        /// Requests the name from the server that match the given id. This
        /// method will block until the server responds or the client times out.
        /// </summary>
        public int? LookupRegistrationIdForName(string name)
        {
            if (_log.IsDebugEnabled) { _log.Debug("LookupRegistrationIdForName: IN"); }

            // Throws at once when not connected, after waiting for up to 30 seconds for any
            // running pass.
            if (!IsFullyConnected) throw new InvalidOperationException("Not Connected");
            // The result comes straight from the connection object.
            int? retVal = _iris.GetClientIdForName(name);
            
            if (_log.IsDebugEnabled) { _log.Debug("LookupRegistrationIdForName: OUT"); }
            return retVal;
        }

        /// <summary>
        /// Returns the name already resolved for the given id, or null when it is not known.
        /// </summary>
        public string LookupNameForRegistrationId(int id)
        {
            if (_log.IsDebugEnabled) { _log.Debug("LookupNameForRegistrationId: IN"); }

            if (!IsFullyConnected) throw new InvalidOperationException("Not Connected");
            // The result comes straight from the connection object.
            string retVal = _iris.GetNameForClientId(id);

            if (_log.IsDebugEnabled) { _log.Debug("LookupNameForRegistrationId: OUT"); }
            return retVal;
        }
        
        /// <summary>
        /// Returns the id for the given client.
        /// </summary>
        public int GetRegistrationId(string name)
        {
            if (_log.IsDebugEnabled) { _log.Debug("GetRegistrationId: IN"); }

            int id = 0;
            lock (_registrationLock)
            {
                if (_registrations.ContainsKey(name))
                {
                    // Returns the Id of the client object stored now; a reconnect replaces stored
                    // clients with new objects.
                    id = _registrations[name].Id;
                }
                else
                {
                    throw new Exception(string.Format("Invalid name - {0}", name));
                }
            }
            
            if (_log.IsDebugEnabled) { _log.Debug("GetRegistrationId: OUT"); }
            return id;
        }

        /// <summary>
        /// Links registration events to the client for this instance.
        /// </summary>
        private void LinkRegistration(IIrisClient client)
        {
            // Clients that do not implement IIrisClientEvent get no handlers, so their register
            // and deregister waits can only end by timeout or disconnect.
            if (client is IIrisClientEvent)
            {
                IIrisClientEvent clientEvent = client as IIrisClientEvent;
                // Every Link must be matched by one Unlink; linking twice would attach each
                // handler twice, and every event would then be handled twice.
                clientEvent.Message += this.HandleMessage;
                clientEvent.Registered += this.HandleRegistered;
                clientEvent.Deregistered += this.HandleDeregistered;
                clientEvent.Event += this.HandleEvent;
                clientEvent.Error += this.HandleError;
            }
        }

        /// <summary>
        /// Unlinks registration events to the client for this instance.
        /// </summary>
        private void UnlinkRegistration(IIrisClient client)
        {
            if (client is IIrisClientEvent)
            {
                IIrisClientEvent clientEvent = client as IIrisClientEvent;
                // Removing a handler that is not attached has no effect, so unlinking an already
                // unlinked client is harmless.
                clientEvent.Message -= this.HandleMessage;
                clientEvent.Registered -= this.HandleRegistered;
                clientEvent.Deregistered -= this.HandleDeregistered;
                clientEvent.Event -= this.HandleEvent;
                clientEvent.Error -= this.HandleError;
            }
        }
        #endregion

        #region IIrisMessageSender Send Methods - No Response Method
        /// <summary>
        /// Shared path for every no-reply send: a nonzero destinationId wins over destinationName.
        /// It throws when not connected or when the registration name is unknown; when no
        /// registration exists, _defaultName is null and ContainsKey throws ArgumentNullException
        /// instead.
        /// </summary>
        private void SendMessage(int destinationId, string destinationName, IrisMessage message, string registrationName)
        {
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("SendMessage: IN - registrationName={0}", registrationName)); }
            
            if (!IsFullyConnected) throw new InvalidOperationException("Not connected");
            lock (_registrationLock)
            {
                if (_registrations.ContainsKey(registrationName))
                {
                    if (_log.IsTraceEnabled) { _log.Trace(string.Format("SendMessage: {0}", message.ToString())); }
                    if (destinationId != 0)
                    {
                        // The send goes through the named registration's client, so the server
                        // sees that client as the sender.
                        _registrations[registrationName].Send(destinationId, message.ToBytes());
                    }
                    else
                    {
                        _registrations[registrationName].Send(destinationName, message.ToBytes());
                    }
                    // SourceId is set after the bytes have been produced for the send, and records
                    // the sending client's Id on the caller's message object.
                    message.SourceId = _registrations[registrationName].Id;
                }
                else
                {
                    throw new Exception(string.Format("Invalid registration name - {0}", registrationName));
                }
            }

            if (_log.IsDebugEnabled) { _log.Debug("SendMessage: OUT"); }
        }
        #endregion

        #region IIrisMessageSender Send Methods - Response Expected Methods
        /// <summary>
        /// Stores a ResponseLock under message.MessageId, sends as the no-reply path does, then
        /// waits up to timeout milliseconds for OnMessageAction or OnErrorAction to fill it in. It
        /// returns the response or throws the received error or a TimeoutException, and always
        /// removes its own entry.
        /// </summary>
        private IrisResponseMessage SendMessageAndWait(int destinationId, string destinationName, IrisMessage message, string registrationName, int timeout)
        {
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("SendMessageAndWait: IN - registrationName={0}", registrationName)); }
            
            if (!IsFullyConnected) throw new InvalidOperationException("Not connected");
            
            IrisResponseMessage response = null;
            ResponseLock responseLock = null;
            try
            {
                lock (_responseSyncLock)
                {
                    responseLock = new ResponseLock();
                    // Adding before the send means a reply that arrives quickly still finds a
                    // waiter; a second pending send with the same MessageId makes Add throw
                    // ArgumentException.
                    _responseSync.Add(message.MessageId, responseLock);
                }
                
                lock (_registrationLock)
                {
                    if (_registrations.ContainsKey(registrationName))
                    {
                        if (_log.IsTraceEnabled) { _log.Trace(string.Format("SendMessageAndWait: {0}", message.ToString())); }
                        if (destinationId != 0)
                        {
                            _registrations[registrationName].Send(destinationId, message.ToBytes());
                        }
                        else
                        {
                            _registrations[registrationName].Send(destinationName, message.ToBytes());
                        }
                        message.SourceId = _registrations[registrationName].Id;
                    }
                    else
                    {
                        throw new Exception(string.Format("Invalid registration name - {0}", registrationName));
                    }
                }
                
                // The reply may already have been handled between the send and this point; in that
                // case no wait happens.
                lock (responseLock.Lock)
                {
                    if (responseLock.Response != null)
                    {
                        response = responseLock.Response;
                    }
                    else
                    {
                        try
                        {
                            // Woken by a reply, an error or DisconnectAction's pulse; with timeout
                            // 5000 the caller waits at most about five seconds. A pulse that sets
                            // neither field ends in the TimeoutException below.
                            Monitor.Wait(responseLock.Lock, timeout, true);
                        }
                        catch (ThreadInterruptedException)
                        {
                            // Not a problem
                        }

                        // Response is checked before Error, so a reply wins over an error that
                        // arrives later.
                        if (responseLock.Response != null)
                        {
                            response = responseLock.Response;
                        }
                        else if (responseLock.Error != null)
                        {
                            throw responseLock.Error;
                        }
                        else
                        {
                            throw new TimeoutException(string.Format("Timed out waiting for message response: {0}", message.ToString()));
                        }
                    }
                }
            }
            finally
            {
                lock (_responseSyncLock)
                {
                    // This call's own entry is always removed, so a late response for this MessageId
                    // is raised as an ordinary ResponseMessage event. Another caller's entry for the
                    // same MessageId stays.
                    ResponseLock pending;
                    if (_responseSync.TryGetValue(message.MessageId, out pending) && pending == responseLock)
                    {
                        _responseSync.Remove(message.MessageId);
                    }
                }
            }

            if (_log.IsDebugEnabled) { _log.Debug("SendMessageAndWait: OUT"); }
            return response;
        }
        #endregion

        #region IIrisMessageSender Send Methods
        public void SendMessage(IrisMessage message)
        {
            if (_log.IsTraceEnabled) { _log.Trace("SendMessage: IN - default"); }
            // The destination is taken from the message, as in the overload below, using the
            // current default registration.
            SendMessage(message, _defaultName);
            if (_log.IsTraceEnabled) { _log.Trace("SendMessage: OUT"); }
        }
        
        public void SendMessage(IrisMessage message, string registrationName)
        {
            if (_log.IsTraceEnabled) { _log.Trace(string.Format("SendMessage: IN - name={0}", registrationName)); }
            // The name is checked first, so a message carrying both DestinationName and
            // DestinationId is sent by name.
            if (!string.IsNullOrEmpty(message.DestinationName))
            {
                SendMessage(0, message.DestinationName, message, registrationName);
            }
            else if (message.DestinationId != 0)
            {
                SendMessage(message.DestinationId, null, message, registrationName);
            }
            else
            {
                throw new Exception("Either Destination ID or Destination Name must be supplied");
            }
            if (_log.IsTraceEnabled) { _log.Trace("SendMessage: OUT"); }
        }
        
        public void SendMessage(int destinationId, IrisMessage message)
        {
            if (_log.IsTraceEnabled) { _log.Trace("SendMessage: IN - default"); }
            SendMessage(destinationId, null, message, _defaultName);
            if (_log.IsTraceEnabled) { _log.Trace("SendMessage: OUT"); }
        }
        
        public void SendMessage(string destinationName, IrisMessage message)
        {
            if (_log.IsTraceEnabled) { _log.Trace("SendMessage: IN - default"); }
            // Rejected here because a zero id sends the message by name in the shared path.
            if (string.IsNullOrEmpty(destinationName)) throw new Exception("Destination Name must not be null or empty");
            SendMessage(0, destinationName, message, _defaultName);
            if (_log.IsTraceEnabled) { _log.Trace("SendMessage: OUT"); }
        }
        
        public void SendMessage(int destinationId, IrisMessage message, string registrationName)
        {
            if (_log.IsTraceEnabled) { _log.Trace(string.Format("SendMessage: IN - name={0}", registrationName)); }
            SendMessage(destinationId, null, message, registrationName);
            if (_log.IsTraceEnabled) { _log.Trace("SendMessage: OUT"); }
        }
        
        public void SendMessage(string destinationName, IrisMessage message, string registrationName)
        {
            if (_log.IsTraceEnabled) { _log.Trace(string.Format("SendMessage: IN - name={0}", registrationName)); }
            if (string.IsNullOrEmpty(destinationName)) throw new Exception("Destination Name must not be null or empty");
            SendMessage(0, destinationName, message, registrationName);
            if (_log.IsTraceEnabled) { _log.Trace("SendMessage: OUT"); }
        }
        
        public IrisResponseMessage SendMessageAndWait(IrisMessage message, int timeout)
        {
            if (_log.IsTraceEnabled) { _log.Trace("SendMessageAndWait: IN - default"); }
            // The default registration name is read once, when the call starts.
            IrisResponseMessage retVal = SendMessageAndWait(message, _defaultName, timeout);
            if (_log.IsTraceEnabled) { _log.Trace("SendMessageAndWait: OUT"); }
            return retVal;
        }
        
        public IrisResponseMessage SendMessageAndWait(IrisMessage message, string registrationName, int timeout)
        {
            if (_log.IsTraceEnabled) { _log.Trace(string.Format("SendMessageAndWait: IN - name={0}", registrationName)); }
            IrisResponseMessage retVal = null;
            // Same precedence as SendMessage: DestinationName first, then a nonzero DestinationId.
            if (!string.IsNullOrEmpty(message.DestinationName))
            {
                retVal = SendMessageAndWait(0, message.DestinationName, message, registrationName, timeout);
            }
            else if (message.DestinationId != 0)
            {
                retVal = SendMessageAndWait(message.DestinationId, null, message, registrationName, timeout);
            }
            else
            {
                throw new Exception("Either Destination ID or Destination Name must be supplied");
            }
            if (_log.IsTraceEnabled) { _log.Trace("SendMessageAndWait: OUT"); }
            return retVal;
        }
        
        public IrisResponseMessage SendMessageAndWait(int destinationId, IrisMessage message, int timeout)
        {
            if (_log.IsTraceEnabled) { _log.Trace(string.Format("SendMessageAndWait: IN - name={0}", _defaultName)); }
            IrisResponseMessage retVal = SendMessageAndWait(destinationId, null, message, _defaultName, timeout);
            if (_log.IsTraceEnabled) { _log.Trace("SendMessageAndWait: OUT"); }
            return retVal;
        }
        
        public IrisResponseMessage SendMessageAndWait(string destinationName, IrisMessage message, int timeout)
        {
            if (_log.IsTraceEnabled) { _log.Trace(string.Format("SendMessageAndWait: IN - name={0}", _defaultName)); }
            // Rejected here because a zero id sends the message by name in the shared path.
            if (string.IsNullOrEmpty(destinationName)) throw new Exception("Destination Name must not be null or empty");
            IrisResponseMessage retVal = SendMessageAndWait(0, destinationName, message, _defaultName, timeout);
            if (_log.IsTraceEnabled) { _log.Trace("SendMessageAndWait: OUT"); }
            return retVal;
        }
        
        public IrisResponseMessage SendMessageAndWait(int destinationId, IrisMessage message, string registrationName, int timeout)
        {
            if (_log.IsTraceEnabled) { _log.Trace(string.Format("SendMessageAndWait: IN - name={0}", registrationName)); }
            IrisResponseMessage retVal = SendMessageAndWait(destinationId, null, message, registrationName, timeout);
            if (_log.IsTraceEnabled) { _log.Trace("SendMessageAndWait: OUT"); }
            return retVal;
        }
        
        public IrisResponseMessage SendMessageAndWait(string destinationName, IrisMessage message, string registrationName, int timeout)
        {
            if (_log.IsTraceEnabled) { _log.Trace(string.Format("SendMessageAndWait: IN - name={0}", registrationName)); }
            if (string.IsNullOrEmpty(destinationName)) throw new Exception("Destination Name must not be null or empty");
            IrisResponseMessage retVal = SendMessageAndWait(0, destinationName, message, registrationName, timeout);
            if (_log.IsTraceEnabled) { _log.Trace("SendMessageAndWait: OUT"); }
            return retVal;
        }
        #endregion

        #region IIrisMessageSender Subscription Methods
        public void Subscribe(string irisClientType)
        {
            if (_log.IsTraceEnabled) { _log.Trace("Subscribe: IN"); }
            // Uses the current default registration name.
            Subscribe(irisClientType, _defaultName);
            if (_log.IsTraceEnabled) { _log.Trace("Subscribe: OUT"); }
        }

        public void Subscribe(string irisClientType, string registrationName)
        {
            if (_log.IsDebugEnabled) { _log.Debug("Subscribe: IN"); }
            // The connection state is read before _registrationLock is taken, and reading it may
            // block for up to 30 seconds.
            bool connected = IsFullyConnected;
            InternalSubscribe(irisClientType, registrationName, connected);
            if (_log.IsDebugEnabled) { _log.Debug("Subscribe: OUT"); }
        }

        /// <summary>
        /// Records the subscription in _subscriptions in every case, but sends it to the server
        /// only when connected; otherwise it marks the data as changed so the next replay sends it.
        /// An unknown name throws, and if the server call throws nothing is recorded. The HashSet
        /// makes a repeated local add a no-op, although a connected repeat still calls the server
        /// each time.
        /// </summary>
        private void InternalSubscribe(string irisClientType, string registrationName, bool connected)
        {
            lock (_registrationLock)
            {
                if (_registrations.ContainsKey(registrationName))
                {
                    if (connected)
                    {
                        _registrations[registrationName].Subscribe(irisClientType);
                    }
                    else
                    {
                        _connectionDataChanged.Value = true;
                    }
                    if (!_subscriptions.ContainsKey(registrationName))
                    {
                        _subscriptions[registrationName] = new HashSet<string>();
                    }
                    _subscriptions[registrationName].Add(irisClientType);
                }
                else
                {
                    throw new Exception(string.Format("Invalid registration name - {0}", registrationName));
                }
            }
        }

        public void Unsubscribe(string irisClientType)
        {
            if (_log.IsTraceEnabled) { _log.Trace("Unsubscribe: IN"); }
            // Uses the current default registration name.
            Unsubscribe(irisClientType, _defaultName);
            if (_log.IsTraceEnabled) { _log.Trace("Unsubscribe: OUT"); }
        }

        public void Unsubscribe(string irisClientType, string registrationName)
        {
            if (_log.IsDebugEnabled) { _log.Debug("Unsubscribe: IN"); }
            
            // Read before the lock is taken; only a connected call rejects an unknown registration
            // name.
            bool connected = IsFullyConnected;
            lock (_registrationLock)
            {
                if (connected)
                {
                    if (_registrations.ContainsKey(registrationName))
                    {
                        _registrations[registrationName].Unsubscribe(irisClientType);
                    }
                    else
                    {
                        throw new Exception(string.Format("Invalid registration name - {0}", registrationName));
                    }
                }
                else
                {
                    _connectionDataChanged.Value = true;
                }
                // The local record is removed whether or not connected; an emptied set stays under
                // the name.
                if (_subscriptions.ContainsKey(registrationName))
                {
                    _subscriptions[registrationName].Remove(irisClientType);
                }
            }

            if (_log.IsDebugEnabled) { _log.Debug("Unsubscribe: OUT"); }
        }
        #endregion

        #region IIrisStatusListener Implementation
        /// <summary>
        /// Called by the connection object, which receives this instance as its status listener.
        /// Only loss of connection is acted on; ConnectManagementAction sets Connected itself.
        /// </summary>
        public void OnConnectionStatusChange(bool isConnected, bool isExpected)
        {
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("OnConnectionStatusChange: IN - connected={0}, expected={1}", isConnected, isExpected)); }

            if (!isConnected)
            {
                lock (_registrationSyncLock)
                {
                    // Every pending register or deregister wait is woken with Success still null,
                    // so each throws TimeoutException; clearing the dictionary leaves nothing for
                    // their finally blocks to remove.
                    foreach (RegistrationLock regLock in _registrationSync.Values)
                    {
                        lock (regLock.Lock)
                        {
                            Monitor.PulseAll(regLock.Lock);
                        }
                    }
                    _registrationSync.Clear();
                }
                
                if (ConnectionStatus != IrisConnectionStatus.Closed)
                {
                    if (!isExpected)
                    {
                        // An unexpected drop schedules a delayed reconnect: not immediate, so the
                        // next pass waits the reconnect interval first; if a pass is running, it
                        // is only marked to reconnect again.
                        TriggerReconnect(false, true, true);
                    }
                    else
                    {
                        // An expected drop only updates the status when no pass is running; a
                        // running pass sets the status itself.
                        if (!_connectWorkInProgress.Value)
                        {
                            ConnectionStatus = IrisConnectionStatus.Disconnected;
                        }
                    }
                }
            }
            
            if (_log.IsDebugEnabled) { _log.Debug("OnConnectionStatusChange: OUT"); }
        }
        #endregion
        
        #region Iris Event Handler Methods
        private void HandleError(object sender, Core.ErrorEventArgs e)
        {
            // The sender is cast to IIrisClient so its Name can find the pending registration or
            // name the error.
            IIrisClient client = sender as IIrisClient;
            
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("OnError: IN - {0}", client.Name)); }

            IrisError err = new IrisError(e.Error);
            // A registration error completes the pending register or deregister for that name with
            // Success false; with nothing pending for the name it raises no event. Any other error
            // goes to the worker thread.
            if (err.Type == IrisErrorType.RegistrationError)
            {
                lock (_registrationSyncLock)
                {
                    if (_registrationSync.ContainsKey(client.Name))
                    {
                        lock (_registrationSync[client.Name].Lock)
                        {
                            _registrationSync[client.Name].Error = err;
                            _registrationSync[client.Name].Success = false;
                            Monitor.PulseAll(_registrationSync[client.Name].Lock);
                        }
                    }
                }
            }
            else
            {
                _worker.QueueUserWorkItem(this.OnErrorAction, new object[] { client.Name, err });
            }
            
            if (_log.IsDebugEnabled) { _log.Debug("OnError: OUT"); }
        }
        
        private void HandleMessage(object sender, MessageEventArgs e)
        {
            IIrisClient client = sender as IIrisClient;
            
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("OnMessage: IN - {0}", client.Name)); }
            
            // Returns at once; parsing and the application's handlers run later on the worker
            // thread.
            _worker.QueueUserWorkItem(this.OnMessageAction, new object[] { client.Name, e.Message });
            
            if (_log.IsDebugEnabled) { _log.Debug("OnMessage: OUT"); }
        }

        private void HandleEvent(object sender, MessageEventArgs e)
        {
            IIrisClient client = sender as IIrisClient;
            
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("OnEvent: IN - {0}", client.Name)); }
            
            // Returns at once; parsing and the Event handlers run later on the worker thread.
            _worker.QueueUserWorkItem(this.OnEventAction, new object[] { client.Name, e.Message });
            
            if (_log.IsDebugEnabled) { _log.Debug("OnEvent: OUT"); }
        }

        private void HandleRegistered(object sender, EventArgs e)
        {
            IIrisClient client = sender as IIrisClient;
            
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("OnRegistered: IN - {0}", client.Name)); }
            
            lock (_registrationSyncLock)
            {
                // Only a pending register entry is completed; a Registered event while a
                // deregister waits is ignored.
                if (_registrationSync.ContainsKey(client.Name) && _registrationSync[client.Name].Registering)
                {
                    lock (_registrationSync[client.Name].Lock)
                    {
                        _registrationSync[client.Name].Success = true;
                        Monitor.PulseAll(_registrationSync[client.Name].Lock);
                    }
                }
            }
            
            if (_log.IsDebugEnabled) { _log.Debug("OnRegistered: OUT"); }
        }

        private void HandleDeregistered(object sender, EventArgs e)
        {
            IIrisClient client = sender as IIrisClient;

            if (_log.IsDebugEnabled) { _log.Debug(string.Format("OnDeregistered: IN - {0}", client.Name)); }
            
            lock (_registrationSyncLock)
            {
                if (_registrationSync.ContainsKey(client.Name) && !_registrationSync[client.Name].Registering)
                {
                    lock (_registrationSync[client.Name].Lock)
                    {
                        _registrationSync[client.Name].Success = true;
                        // Handlers are detached only once the server confirms, so the client's
                        // events reach this instance until then.
                        UnlinkRegistration(client);
                        Monitor.PulseAll(_registrationSync[client.Name].Lock);
                    }
                }
            }

            if (_log.IsDebugEnabled) { _log.Debug("OnDeregistered: OUT"); }
        }
        #endregion

        #region Properties
        #region Iris Generation Propert(y|ies)
        /// <summary>
        /// Called by ConnectAction on every connect attempt with the current servers and this
        /// instance as the status listener.
        /// </summary>
        public IrisGenerator GenerateIris { get; set; }
        #endregion

        #region Registration Generation Propert(y|ies)
        /// <summary>
        /// Called each time a registration is added or replayed after a reconnect, with the
        /// credentials current at that moment.
        /// </summary>
        public RegistrationGenerator GenerateRegistration { get; set; }
        #endregion

        #region Client Parameter Propert(y|ies)
        public string Username
        {
            get { return _username; }
            set
            {
                // Only a real change counts. With a Connected target it forces an immediate
                // reconnect, which replays registrations with the new value; with Disconnected or
                // ConnectOnce targets the value is used at the next connect.
                if (_username != value)
                {
                    _username = value;
                    _connectionDataChanged.Value = true;
                    // After Close the target is Closed and passes this test, but TriggerReconnect
                    // then returns at once.
                    if ((TargetStatus != TargetStatuses.Disconnected) &&
                        (TargetStatus != TargetStatuses.ConnectOnce))
                    {
                        TriggerReconnect(true, true, true);
                    }
                }
            }
        }
        
        private string _username;
        
        public string Password
        {
            get { return _password; }
            set
            {
                // Same rules as Username: a real change marks the data as changed, and a Connected
                // target reconnects at once.
                if (_password != value)
                {
                    _password = value;
                    _connectionDataChanged.Value = true;
                    if ((TargetStatus != TargetStatuses.Disconnected) &&
                        (TargetStatus != TargetStatuses.ConnectOnce))
                    {
                        TriggerReconnect(true, true, true);
                    }
                }
            }
        }
        
        private string _password;

        #endregion
        #region Reconnect/Registration Parameter Propert(y|ies)
        public int ReconnectInterval
        {
            get { return _reconnectInterval; }
            set
            {
                // Zero is allowed and means no automatic retry, unless ReconnectBehavior returns a
                // nonzero interval.
                if (value < 0)
                {
                    throw new Exception("ReconnectInterval must not be negative.");
                }
                _reconnectInterval = value;
            }
        }

        /// <summary>
        /// Milliseconds passed to Monitor.Wait for register and deregister confirmations; -1
        /// (Timeout.Infinite) waits without limit.
        /// </summary>
        public int RegistrationTimeout { get; set; }
        #endregion
        
        #region Connection Properties
        
        public IrisConnectionStatus ConnectionStatus
        {
            get
            {
                return _connectionStatus.Value;
            }
            private set
            {
                bool changed = false;
                lock (_connectionStatus.Lock)
                {
                    // A change is refused once the status is Closed. The event is raised only for
                    // a real change, after the lock has been released.
                    if (value != _connectionStatus.Value && _connectionStatus.Value != IrisConnectionStatus.Closed)
                    {
                        changed = true;
                        _connectionStatus.Value = value;
                    }
                }
                if (changed)
                {
                    OnConnectionChanged();
                }
            }
        }
        
        private TargetStatuses TargetStatus
        {
            get
            {
                return _targetStatus.Value;
            }
            set
            {
                lock (_targetStatus.Lock)
                {
                    // Closed cannot be left, so Close's target status holds even if a pass
                    // finishes afterwards.
                    if (value != _targetStatus.Value && _targetStatus.Value != TargetStatuses.Closed)
                    {
                        _targetStatus.Value = value;
                    }
                }
            }
        }
        
        private bool IsFullyConnected
        {
            get
            {
                // A pass waiting out a reconnect interval keeps _connectCompleteEvent reset for
                // that whole interval; returning false here spares callers a 30-second wait.
                if (ConnectionStatus == IrisConnectionStatus.WaitingToReconnect)
                {
                    return false;
                }
                return Wait_IsConnected;
            }
        }
        
        private bool Wait_IsConnected
        {
            get
            {
                // Waits up to 30000 ms for a running pass. The result is ignored, so after a
                // timeout the current state is reported, and Connecting counts as not connected.
                _connectCompleteEvent.WaitOne(30000);
                return (_iris != null && ConnectionStatus == IrisConnectionStatus.Connected);
            }
        }
        #endregion

        #region Other Properties

        /// <summary>
        /// Optional callback taking the base interval and the attempt number and returning the wait
        /// in milliseconds; if it throws, the base interval is used.
        /// </summary>
        public ReconnectBehaviorDelegate ReconnectBehavior { get; set; }

        public ServerData[] Servers
        {
            set
            {
                // Write-only; the new list is used at the next connect attempt, and with a
                // Connected target a reconnect starts at once.
                _servers = value;
                _connectionDataChanged.Value = true;
                if ((TargetStatus != TargetStatuses.Disconnected) &&
                    (TargetStatus != TargetStatuses.ConnectOnce))
                {
                    TriggerReconnect(true, true, true);
                }
            }
        }
        
        #endregion

        #endregion
        #region Internal Functions
        /// <summary>
        /// Sets the target to Disconnected. With no pass running it queues an immediate pass that
        /// disposes the connection and sets Disconnected. With a pass running it only wakes that
        /// pass's interval wait; that pass still finishes its own attempt, and its follow-up then
        /// queues the disconnect.
        /// </summary>
        private void TriggerDisconnect()
        {
            if (ConnectionStatus == IrisConnectionStatus.Closed)
            {
                return;
            }

            lock (_connectWorkInProgress.Lock)
            {
                TargetStatus = TargetStatuses.Disconnected;
                if (!_connectWorkInProgress.Value)
                {
                    _connectWorkInProgress.Value = true;
                    // Reset before queuing, so a Wait_IsConnected caller waits for this pass.
                    _connectCompleteEvent.Reset();
                    _worker.QueueUserWorkItem(o => ConnectManagementAction(true));
                }
                else
                {
                    _reconnectWaitEvent.Set();
                }
            }
        }
        
        /// <summary>
        /// Returns true at once when already Connected, without changing the target. With no pass
        /// running it hands off to TriggerReconnect as an immediate pass. Otherwise it only
        /// retargets the running pass and wakes its interval wait. A foreground call then waits up
        /// to 30 seconds for the result.
        /// </summary>
        private bool TriggerConnect(bool background, bool allowReconnect)
        {
            if (ConnectionStatus == IrisConnectionStatus.Connected)
            {
                return true;
            }

            if (ConnectionStatus == IrisConnectionStatus.Closed)
            {
                return false;
            }
            
            bool connected = false;
            
            lock (_connectWorkInProgress.Lock)
            {
                if (!_connectWorkInProgress.Value)
                {
                    // Always in the background here; a foreground wait happens below, once the
                    // lock has been released.
                    connected = TriggerReconnect(true, true, allowReconnect);
                }
                else
                {
                    if (!allowReconnect)
                    {
                        TargetStatus = TargetStatuses.ConnectOnce;
                    }
                    else
                    {
                        TargetStatus = TargetStatuses.Connected;
                    }
                    // Wakes a pass waiting out its interval so it connects now.
                    _reconnectWaitEvent.Set();
                }
            }

            if (!background)
            {
                connected = Wait_IsConnected;
            }
            return connected;
        }

        /// <summary>
        /// Shared scheduler: immediate skips the reconnect interval, background returns without
        /// waiting, and allowReconnect selects a Connected or a ConnectOnce target. The target is
        /// set even when a pass is already running; in that case the pass is marked to reconnect
        /// again once it connects and, if immediate, woken from its wait.
        /// </summary>
        private bool TriggerReconnect(bool immediate, bool background, bool allowReconnect)
        {
            if (ConnectionStatus == IrisConnectionStatus.Closed)
            {
                return false;
            }

            if (_log.IsDebugEnabled) { _log.Debug(string.Format("TriggerReconnect: IN")); }
            
            bool connected = false;
            
            lock (_connectWorkInProgress.Lock)
            {
                if (allowReconnect)
                {
                    TargetStatus = TargetStatuses.Connected;
                }
                else
                {
                    TargetStatus = TargetStatuses.ConnectOnce;
                }
                
                if (_connectWorkInProgress.Value == true)
                {
                    // Makes a pass that ends Connected queue another immediate reconnect, so it
                    // picks up the latest data.
                    _connectionDataChanged.Value = true;
                    if (immediate)
                    {
                        _reconnectWaitEvent.Set();
                    }
                }
                else
                {
                    if (!immediate)
                    {
                        // Without this reset the event could still be signaled from an earlier
                        // Set, and WaitOne would return at once, turning a delayed retry into an
                        // immediate one.
                        _reconnectWaitEvent.Reset();
                    }
                    _connectCompleteEvent.Reset();
                    _connectWorkInProgress.Value = true;
                    _worker.QueueUserWorkItem(o => ConnectManagementAction(immediate));
                }
            }
            if (!background)
            {
                connected = Wait_IsConnected;
            }
            
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("TriggerReconnect: OUT")); }
            return connected;
        }

        /// <summary>
        /// One pass of the state machine, always run on the worker thread. It does the work for the
        /// current target, then, under the shared lock, clears the in-progress flag, signals
        /// completion and chooses a follow-up from the pair of ConnectionStatus and TargetStatus.
        /// Exceptions from the work are logged, so the follow-up always runs.
        /// </summary>
        protected void ConnectManagementAction(bool immediateReconnect)
        {
            // After Close it releases every waiter and exits without a follow-up.
            if (ConnectionStatus == IrisConnectionStatus.Closed)
            {
                _connectWorkInProgress.Value = false;
                _connectCompleteEvent.Set();
                _reconnectWaitEvent.Set();
                return;
            }
            
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("ConnectManagementAction: IN")); }
            
            try
            {
                if (TargetStatus == TargetStatuses.Disconnected)
                {
                    // Disconnect regardless
                    if (_log.IsTraceEnabled) { _log.Trace(string.Format("ConnectManagementAction: Attempt to Disconnect")); }
                    // _iris is cleared before disposal, so Wait_IsConnected reports false from
                    // here on.
                    IIris temp = _iris;
                    _iris = null;
                    DisconnectAction(temp);
                    ConnectionStatus = IrisConnectionStatus.Disconnected;
                }
                else if (TargetStatus == TargetStatuses.ConnectOnce)
                {
                    if (_log.IsTraceEnabled) { _log.Trace(string.Format("ConnectManagementAction: Attempt to ConnectOnce")); }
                    ConnectionStatus = IrisConnectionStatus.Connecting;
                    // A single attempt. For example, Connect() against an unreachable server goes
                    // Connecting, then Disconnected; the follow-up turns the target into
                    // Disconnected, and no more passes are queued.
                    bool connected = ConnectAction();
                    if (connected)
                    {
                        ConnectionStatus = IrisConnectionStatus.Connected;
                    }
                    else
                    {
                        // Disconnect on failure
                        ConnectionStatus = IrisConnectionStatus.Disconnected;
                    }
                }
                else if  (TargetStatus == TargetStatuses.Connected)
                {
                    if (_log.IsTraceEnabled) { _log.Trace(string.Format("ConnectManagementAction: Attempt to Connect")); }
                    
                    int interval = GetReconnectInterval();
                    // A non-immediate pass with interval 0 gives up; an immediate pass connects
                    // whatever the interval.
                    if (interval != 0 || immediateReconnect)
                    {
                        // Wait for the interval or stop waiting if the reconnect event trips
                        if (!immediateReconnect)
                        {
                            if (_log.IsInfoEnabled) { _log.Info(string.Format("ConnectManagementAction: Will try to connect in {1} ms. This is attempt number {0}.", _attemptNumber, interval)); }
                            ConnectionStatus = IrisConnectionStatus.WaitingToReconnect;
                            // Returns early when a Trigger method or Close signals the event. The
                            // target is not read again afterwards, so a Disconnect during the wait
                            // is handled by the follow-up.
                            _reconnectWaitEvent.WaitOne(interval);
                        }
                        else if (_log.IsInfoEnabled)
                        {
                            _log.Info(string.Format("ConnectManagementAction: Connecting now. This is attempt number {0}.", _attemptNumber));
                        }
                        // Leaves the event signaled, so only a TriggerReconnect that resets it
                        // makes a later pass wait.
                        _reconnectWaitEvent.Set();
                        
                        // Run the actual connect
                        ConnectionStatus = IrisConnectionStatus.Connecting;
                        bool connected = ConnectAction();
                        // On failure the status stays Connecting, and the follow-up schedules a
                        // delayed retry; after the first failure _attemptNumber is 2 and feeds the
                        // next interval.
                        if (connected)
                        {
                            ConnectionStatus = IrisConnectionStatus.Connected;
                            _attemptNumber = 1;
                        }
                        else
                        {
                            _attemptNumber++;
                        }
                    }
                    else
                    {
                        _log.Info(string.Format("ConnectManagementAction: Reconnect interval is 0, not attempting to reconnect"));
                        // Only the target changes here. If the status is still Connected, the
                        // follow-up queues a disconnect; if it is Disconnected, nothing more
                        // happens.
                        TargetStatus = TargetStatuses.Disconnected;
                    }
                }
            }
            catch (Exception err)
            {
                _log.Error(string.Format("ConnectManagementAction error"), err);
            }
            
            // The Trigger calls below re-enter the shared lock and find the in-progress flag
            // already false, so each queues a fresh pass.
            lock (_connectWorkInProgress.Lock)
            {
                _connectWorkInProgress.Value = false;
                _connectCompleteEvent.Set();
                
                if (ConnectionStatus == IrisConnectionStatus.Connected)
                {
                    // Break out of Connecting/Retry
                    if (TargetStatus == TargetStatuses.ConnectOnce)
                    {
                        TargetStatus = TargetStatuses.Connected;
                    }
                    // If someone has asked for a reconnect after we started the connecting process
                    // trigger the reconnect again
                    if (TargetStatus == TargetStatuses.Connected && _connectionDataChanged.Value)
                    {
                        _log.Info(string.Format("ReconnectAction: Reconnect requested during last connection procedure, scheduling a reconnect"));
                        TriggerReconnect(true, true, true);
                    }
                    else if (TargetStatus == TargetStatuses.Disconnected)
                    {
                        TriggerDisconnect();
                    }
                }
                else if (ConnectionStatus == IrisConnectionStatus.Connecting || ConnectionStatus == IrisConnectionStatus.WaitingToReconnect)
                {
                    if (TargetStatus == TargetStatuses.ConnectOnce)
                    {
                        TargetStatus = TargetStatuses.Disconnected;
                    }
                    else if (TargetStatus == TargetStatuses.Connected)
                    {
                        // A delayed retry: not immediate, so the next pass waits the interval
                        // first.
                        TriggerReconnect(false, true, true);
                    }
                    // When ConnectOnce has just become Disconnected above, this queues a pass that
                    // disposes the failed connection object and sets Disconnected.
                    if (TargetStatus == TargetStatuses.Disconnected)
                    {
                        TriggerDisconnect();
                    }
                }
                else if (ConnectionStatus == IrisConnectionStatus.Disconnected)
                {
                    if (TargetStatus == TargetStatuses.ConnectOnce)
                    {
                        TargetStatus = TargetStatuses.Disconnected;
                    }
                    else if (TargetStatus == TargetStatuses.Connected)
                    {
                        // This is strange but possible:
                        // entering this another time means we failed to connect for some reason
                        TriggerReconnect(false, true, true);
                    }
                }
            }
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("ConnectManagementAction: OUT")); }
        }
        
        /// <summary>
        /// Starts at 1, grows by one for each failed attempt with a Connected target, returns to 1
        /// on success, and is passed to ReconnectBehavior; ConnectOnce failures do not change it.
        /// </summary>
        private int _attemptNumber = 1;

        /// <summary>
        /// Wakes every pending SendMessageAndWait caller first; with neither field set, each throws
        /// TimeoutException and removes its own entry. It then disposes the given connection under
        /// _registrationLock. Because ConnectAction calls this for the old connection, every
        /// reconnect also ends pending waits.
        /// </summary>
        protected void DisconnectAction(IIris iris)
        {
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("DisconnectAction: IN")); }

            lock (_responseSyncLock)
            {
                foreach (var kvp in _responseSync)
                {
                    lock (kvp.Value.Lock)
                    {
                        Monitor.PulseAll(kvp.Value.Lock);
                    }
                }
            }

            lock (_registrationLock)
            {
                try
                {
                    // A null connection is skipped; on the first connect there is no old
                    // connection.
                    if (iris != null)
                    {
                        iris.Dispose();
                    }
                }
                catch (Exception err)
                {
                    _log.Error(string.Format("DisconnectAction: Error disposing iris instance"), err);
                }
                if (_log.IsDebugEnabled) { _log.Debug(string.Format("DisconnectAction: OUT")); }
            }
        }

        /// <summary>
        /// Builds a new connection object on every attempt, detaches handlers from all stored
        /// clients, disposes the previous connection and connects. It then re-registers every
        /// stored name, which builds fresh client objects, links them and waits for each
        /// confirmation. Any exception, including one name's registration timeout or rejection,
        /// fails the whole attempt: the new connection is disconnected and an IrisError is raised
        /// as the Error event under the name being registered.
        /// </summary>
        protected bool ConnectAction()
        {
            if (ConnectionStatus == IrisConnectionStatus.Closed)
            {
                return false;
            }
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("ConnectAction: IN")); }
            
            string name = "";
            bool connectionSuccess = false;
            try
            {
                // Cleared at the start, so only changes made during this attempt trigger the
                // follow-up reconnect.
                _connectionDataChanged.Value = false;
                IIris oldConnection = _iris;
                // The new object becomes _iris before the old one is disposed, and receives this
                // instance as its status listener.
                _iris = GenerateIris(_servers, this);
                
                lock (_registrationLock)
                {
                    foreach (IIrisClient iic in _registrations.Values)
                    {
                        // The old client objects stop delivering events to this instance; the
                        // replay below links the fresh ones.
                        UnlinkRegistration(iic);
                    }
                }
                DisconnectAction(oldConnection);
                
                connectionSuccess = _iris.Connect();
                if (_log.IsDebugEnabled) { _log.Debug(string.Format("ConnectAction: connectionSuccess={0}", connectionSuccess)); }
                
                if (connectionSuccess)
                {
                    lock (_registrationLock)
                    {
                        // This is an IList<> to avoid collection modified error when 
                        // lower level code invokes HandleError and modifies 
                        // _registrationSync
                        var registrations = _registrations.Values.ToList();
                        foreach (IIrisClient registration in registrations)
                        {
                            // Records the name being replayed, so a failure is reported under it;
                            // it stays empty when the failure happens before any registration.
                            name = registration.Name;
                            if (_log.IsTraceEnabled) { _log.Trace(string.Format("ConnectAction: Re-registering [{0}]", name)); }
                            // Passing false keeps the current default. Since each name is already
                            // stored, its client is replaced by a freshly generated one and its
                            // subscriptions are replayed.
                            InternalConnectedAddRegistration(registration.Name, registration.GroupType, false);
                        }
                    }
                }
            }
            catch (Exception err)
            {
                try
                {
                    connectionSuccess = false;
                    _log.Error("ConnectAction: error", err);
                    if (_iris != null)
                    {
                        // _iris stays set, but the status will not be Connected, so
                        // Wait_IsConnected reports false.
                        _iris.Disconnect();
                    }
                    if (err is IrisError)
                    {
                        // Only an IrisError reaches the Error event; any other exception is only
                        // logged.
                        OnError(name, err as IrisError);
                    }
                }
                catch (Exception err2)
                {
                    _log.Error(string.Format("ConnectAction: double error"), err2);

                }
            }
            
            if (_log.IsDebugEnabled) { _log.Debug(string.Format("ConnectAction: OUT")); }
            return connectionSuccess;
        }
        
        /// <summary>
        /// Runs on the worker thread with state holding the client name and the IrisError. An error
        /// whose message has a pending wait for its MessageId goes to that waiter; any other error
        /// is raised as the Error event.
        /// </summary>
        protected void OnErrorAction(object state)
        {
            if (_log.IsDebugEnabled) { _log.Debug("OnErrorAction: IN"); }
            
            object[] args = (object[])state;
            string name = (string)args[0];
            IrisError err = (IrisError)args[1];
            if (_log.IsTraceEnabled) { _log.Trace(string.Format("OnErrorAction: {0}", err.ToString())); }

            ResponseLock responseLock = null;
            lock (_responseSyncLock)
            {
                if (err.IrisMessage != null && _responseSync.ContainsKey(err.IrisMessage.MessageId))
                {
                    responseLock = _responseSync[err.IrisMessage.MessageId];
                }
            }
            if (responseLock == null)
            {
                OnError(name, err);
            }
            else
            {
                if (_log.IsDebugEnabled) { _log.Debug("OnErrorAction: Catching error for synchronous message"); }
                lock (responseLock.Lock)
                {
                    // Response is left as it is; the waiter checks Response before Error.
                    responseLock.Error = err;
                    Monitor.PulseAll(responseLock.Lock);
                }
            }

            if (_log.IsDebugEnabled) { _log.Debug("OnErrorAction: OUT"); }
        }

        /// <summary>
        /// Runs on the worker thread with state holding the client name and the raw message. A
        /// parsed response with a pending wait for its MessageId goes to that waiter; every other
        /// message becomes a ResponseMessage or Message event. Parse failures are logged with the
        /// message source.
        /// </summary>
        protected void OnMessageAction(object state)
        {
            if (_log.IsDebugEnabled) { _log.Debug("OnMessageAction: IN"); }
            
            object[] args = (object[])state;
            string name = (string)args[0];
            Core.Message msg = (Core.Message)args[1];
            try
            {
                IrisMessage message = IrisMessage.Parse(msg);
                if (_log.IsTraceEnabled) { _log.Trace(string.Format("OnMessageAction: {0}", message.ToString())); }

                ResponseLock responseLock = null;
                lock (_responseSyncLock)
                {
                    // Only an IrisResponseMessage can complete a wait; another message type with
                    // the same MessageId is raised as a Message event.
                    if (_responseSync.ContainsKey(message.MessageId) && message is IrisResponseMessage)
                    {
                        responseLock = _responseSync[message.MessageId];
                    }
                }
                if (responseLock == null)
                {
                    if (message is IrisResponseMessage)
                    {
                        OnResponseMessage(name, message as IrisResponseMessage);
                    }
                    else
                    {
                        OnMessage(name, message);
                    }
                }
                else
                {
                    lock (responseLock.Lock)
                    {
                        // A second response for the same MessageId replaces the first if the
                        // waiter has not read it yet.
                        responseLock.Response = (IrisResponseMessage)message;
                        Monitor.PulseAll(responseLock.Lock);
                    }
                }
            }
            catch (Exception err)
            {
                _log.Error(string.Format("OnMessageAction: Error receiving message from source={0}", msg.Source), err);
            }

            if (_log.IsDebugEnabled) { _log.Debug("OnMessageAction: OUT"); }
        }

        protected void OnEventAction(object state)
        {
            if (_log.IsDebugEnabled) { _log.Debug("OnEventAction: IN"); }
            
            object[] args = (object[])state;
            string name = (string)args[0];
            Core.Message msg = (Core.Message)args[1];
            try
            {
                // Parse failures and handler exceptions are logged with the message source, and
                // nothing is rethrown.
                IrisEvent message = IrisEvent.Parse(msg);
                if (_log.IsTraceEnabled) { _log.Trace(string.Format("OnEventAction: {0}", message.ToString())); }
                OnEvent(name, message);
            }
            catch (Exception err)
            {
                _log.Error(string.Format("OnEventAction: Error recieving message from source={0}", msg.Source), err);
            }
            
            if (_log.IsDebugEnabled) { _log.Debug("OnEventAction: OUT"); }
        }

        protected void OnLog(bool isError, string logMessage)
        {
            try
            {
                // Exceptions from subscribers are logged and swallowed.
                if (Log != null)
                {
                    Log(this, new LogEventArgs { IsError = isError, Message = logMessage });
                }
            }
            catch (Exception err)
            {
                _log.Error(string.Format("OnLog error"), err);
            }
        }
        
        protected void OnEvent(string name, IrisEvent theEvent)
        {
            try
            {
                // Exceptions from subscribers are logged so they do not stop the worker thread's
                // loop.
                if (Event != null)
                {
                    Event(this, new IrisEventArgs { Name = name, Event = theEvent });
                }
            }
            catch (Exception err)
            {
                _log.Error(string.Format("OnEvent error"), err);
            }
        }

        protected void OnMessage(string name, IrisMessage message)
        {
            try
            {
                // Exceptions from subscribers are logged so they do not stop the worker thread's
                // loop.
                if (Message != null)
                {
                    Message(this, new IrisMessageEventArgs { Name = name, Message = message });
                }
            }
            catch (Exception err)
            {
                _log.Error(string.Format("OnMessage error"), err);
            }
        }

        protected void OnResponseMessage(string name, IrisResponseMessage message)
        {
            try
            {
                // Also reached by responses that arrive after their waiter has gone, for example
                // after a timeout.
                if (ResponseMessage != null)
                {
                    ResponseMessage(this, new IrisResponseMessageEventArgs { Name = name, Message = message });
                }
            }
            catch (Exception err)
            {
                _log.Error(string.Format("OnResponseMessage error"), err);
            }
        }

        protected void OnError(string name, IrisError err)
        {
            try
            {
                // Called from the worker thread and from ConnectAction; subscriber exceptions are
                // logged and swallowed.
                if (Error != null)
                {
                    Error(this, new IrisErrorEventArgs { Name = name, Error = err });
                }
            }
            catch (Exception err2)
            {
                _log.Error(string.Format("OnError error"), err2);
            }
        }

        protected void OnConnectionChanged()
        {
            try
            {
                if (ConnectionStatusChanged != null)
                {
                    // The status is read again here, so it can differ from the value that caused
                    // the event if another change happened in between.
                    ConnectionStatusChanged(this, new ConnectionEventArgs { Status = ConnectionStatus });
                }
            }
            catch (Exception err)
            {
                _log.Error(string.Format("OnConnectionChanged error"), err);
            }
        }

        #endregion
        #region Event Members
        
        #region Event Declarations
        /// <summary>
        /// Raised for non-registration errors with no pending wait and for an IrisError during a
        /// connect attempt.
        /// </summary>
        public event EventHandler<IrisErrorEventArgs> Error;
        /// <summary>
        /// Raised on the worker thread for parsed messages that are not responses to a pending
        /// wait.
        /// </summary>
        public event EventHandler<IrisMessageEventArgs> Message;
        /// <summary>
        /// Raised for responses with no pending wait, including late ones.
        /// </summary>
        public event EventHandler<IrisResponseMessageEventArgs> ResponseMessage;
        /// <summary>
        /// Raised on the worker thread for each parsed event.
        /// </summary>
        public event EventHandler<IrisEventArgs> Event;
        public event EventHandler<LogEventArgs> Log;
        /// <summary>
        /// Raised on the thread that changed the status, usually the worker, after the status lock
        /// has been released.
        /// </summary>
        public event EventHandler<ConnectionEventArgs> ConnectionStatusChanged;

        #endregion
        #endregion

        #region Internal Default Object Generation Functions
        /// <summary>
        /// Default RegistrationGenerator: one IrisClientEventImpl per call, which also supplies the
        /// events LinkRegistration attaches to.
        /// </summary>
        private IIrisClient DefaultRegistrationGenerator(string name, string irisClientType, GroupType groupType, string username, string password)
        {
            return new IrisClientEventImpl(name, irisClientType, groupType, username, password);
        }
        
        /// <summary>
        /// Default IrisGenerator: a Core.Iris that reports connection changes to the given
        /// listener, which is this instance.
        /// </summary>
        private IIris DefaultIrisGenerator(ServerData[] servers, IIrisStatusListener statusListener)
        {
            return new Core.Iris(servers, statusListener);
        }
        #endregion
        #region Internal State
        #region Internal Members
        /// <summary>
        /// Set by the constructor and by Servers, and read on every connect attempt.
        /// </summary>
        private ServerData[] _servers;
        /// <summary>
        /// Current connection; replaced by ConnectAction and cleared by a disconnect pass and by
        /// Close. Null counts as not connected.
        /// </summary>
        private IIris _iris;
        /// <summary>
        /// Client type given to every generated registration client.
        /// </summary>
        private string _clientType;
        
        /// <summary>
        /// The single thread that runs connect passes and all incoming message, event and error
        /// handling for this instance.
        /// </summary>
        private WorkerThread _worker;
        #endregion
        #endregion
    }
}
