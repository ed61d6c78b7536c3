/*
 * Routes inbound Iris traffic to delegates registered by key: messages by message type, responses
 * by the response type derived from a request type, and events by client type. The subscribe and
 * unsubscribe methods edit three dictionaries of handler sets, all guarded by one lock. When the
 * base class forwards a messenger callback, the matching set is copied under the lock and each
 * handler is invoked outside it. A handler's exceptions are logged so the others still run. Errors
 * are only logged, and Dispose detaches from the messenger before emptying all registrations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalbevio.Iris.Client.Wrapper;
using Common.Logging;

namespace Jalbevio.Iris.Client.Service
{
    public class SimpleRoutingIrisService : IrisServiceBase, IRoutingIrisService
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(SimpleRoutingIrisService));
        /// <summary>
        /// Keyed by MessageType. A HashSet holds one entry per equal delegate, so subscribing the
        /// same handler twice under one key registers it once, and one unsubscribe removes it.
        /// </summary>
        readonly Dictionary<string, HashSet<IrisMessageHandler>> _messageHandlers;
        readonly Dictionary<string, HashSet<IrisResponseMessageHandler>> _responseHandlers;
        readonly Dictionary<string, HashSet<IrisEventHandler>> _eventHandlers;
        /// <summary>
        /// Single lock for all three dictionaries and their sets, taken by every subscribe,
        /// unsubscribe, dispatch snapshot and Dispose.
        /// </summary>
        readonly object _lock;

        public SimpleRoutingIrisService()
        {
            _messageHandlers = new Dictionary<string, HashSet<IrisMessageHandler>>();
            _responseHandlers = new Dictionary<string, HashSet<IrisResponseMessageHandler>>();
            _eventHandlers = new Dictionary<string, HashSet<IrisEventHandler>>();
            _lock = new object();
        }

        public void SubscribeToMessage(string messageType, IrisMessageHandler handler)
        {
            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("SubscribeToMessage: IN - {0}", messageType));

            lock (_lock)
            {
                // Sets are created lazily per key; unsubscribing later leaves an empty set in
                // place rather than removing the key.
                if (!_messageHandlers.ContainsKey(messageType))
                {
                    _messageHandlers.Add(messageType, new HashSet<IrisMessageHandler>());
                }
                _messageHandlers[messageType].Add(handler);
            }

            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("SubscribeToMessage: OUT"));
        }
        public void UnsubscribeFromMessage(string messageType, IrisMessageHandler handler)
        {
            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("UnsubscribeFromMessage: IN - {0}", messageType));

            lock (_lock)
            {
                // Unknown keys, and handlers not in the set, are ignored.
                if (_messageHandlers.ContainsKey(messageType))
                {
                    _messageHandlers[messageType].Remove(handler);
                }
            }

            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("UnsubscribeFromMessage: OUT"));
        }
        public void UnsubscribeFromMessages(IrisMessageHandler handler)
        {
            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("UnsubscribeFromMessages: IN"));

            lock (_lock)
            {
                // Removes the handler from every message type it was registered under, in one pass
                // under the lock.
                foreach (HashSet<IrisMessageHandler> value in _messageHandlers.Values)
                {
                    value.Remove(handler);
                }
            }

            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("UnsubscribeFromMessages: OUT"));
        }

        public void SubscribeToResponse(string messageType, IrisResponseMessageHandler handler)
        {
            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("SubscribeToResponse: IN - {0}", messageType));
            // Handlers are stored under the derived response type, not the request type, because
            // incoming responses are looked up by their own MessageType in
            // OnResponseMessageReceived. UnsubscribeFromResponse applies the same derivation, so
            // callers pass the request type to both.
            string responseType = IrisMessageBase.GetResponseType(messageType);
            lock (_lock)
            {
                if (!_responseHandlers.ContainsKey(responseType))
                {
                    _responseHandlers.Add(responseType, new HashSet<IrisResponseMessageHandler>());
                }
                _responseHandlers[responseType].Add(handler);
            }

            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("SubscribeToResponse: OUT"));
        }
        public void UnsubscribeFromResponse(string messageType, IrisResponseMessageHandler handler)
        {
            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("UnsubscribeFromResponse: IN - {0}", messageType));

            string responseType = IrisMessageBase.GetResponseType(messageType);
            lock (_lock)
            {
                if (_responseHandlers.ContainsKey(responseType))
                {
                    _responseHandlers[responseType].Remove(handler);
                }
            }

            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("UnsubscribeFromResponse: OUT"));
        }
        public void UnsubscribeFromResponses(IrisResponseMessageHandler handler)
        {
            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("UnsubscribeFromResponses: IN"));

            lock (_lock)
            {
                foreach (HashSet<IrisResponseMessageHandler> value in _responseHandlers.Values)
                {
                    value.Remove(handler);
                }
            }

            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("UnsubscribeFromResponses: OUT"));
        }

        /// <summary>
        /// Events are keyed by client type and matched against the incoming event's ClientType on
        /// arrival.
        /// </summary>
        public void SubscribeToEvent(string irisClientType, IrisEventHandler handler)
        {
            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("SubscribeToEvent: IN - {0}", irisClientType));

            lock (_lock)
            {
                if (!_eventHandlers.ContainsKey(irisClientType))
                {
                    _eventHandlers.Add(irisClientType, new HashSet<IrisEventHandler>());
                }
                _eventHandlers[irisClientType].Add(handler);
            }

            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("SubscribeToEvent: OUT"));
        }
        public void UnsubscribeFromEvent(string irisClientType, IrisEventHandler handler)
        {
            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("UnsubscribeFromEvent: IN - {0}", irisClientType));

            lock (_lock)
            {
                if (_eventHandlers.ContainsKey(irisClientType))
                {
                    _eventHandlers[irisClientType].Remove(handler);
                }
            }

            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("UnsubscribeFromEvent: OUT"));
        }
        public void UnsubscribeFromEvents(IrisEventHandler handler)
        {
            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("UnsubscribeFromEvents: IN"));

            lock (_lock)
            {
                foreach (HashSet<IrisEventHandler> value in _eventHandlers.Values)
                {
                    value.Remove(handler);
                }
            }

            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("UnsubscribeFromEvents: OUT"));
        }

        /// <summary>
        /// Each delegate is routed by its runtime type to the matching bulk unsubscribe; null
        /// entries and delegates of any other type are skipped. The nested methods take _lock
        /// again, which works because a C# lock can be re-entered by the thread holding it. Holding
        /// the lock across the loop means no dispatch snapshot sees a partly applied list.
        /// </summary>
        public void UnsubscribeAll(IEnumerable<Delegate> handlers)
        {
            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("UnsubscribeAll: IN"));

            lock (_lock)
            {
                foreach (Delegate handler in handlers)
                {
                    if (handler is IrisMessageHandler)
                    {
                        this.UnsubscribeFromMessages(handler as IrisMessageHandler);
                    }
                    else if (handler is IrisResponseMessageHandler)
                    {
                        this.UnsubscribeFromResponses(handler as IrisResponseMessageHandler);
                    }
                    else if (handler is IrisEventHandler)
                    {
                        this.UnsubscribeFromEvents(handler as IrisEventHandler);
                    }
                }
            }

            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("UnsubscribeAll: OUT"));
        }

        protected override void OnMessageReceived(object sender, IrisMessageEventArgs e)
        {
            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("OnMessageReceived: IN"));

            // The matching set is copied under the lock and the handlers are called after it is
            // released. A handler can therefore subscribe or unsubscribe while running without
            // altering the set being enumerated, and slow handlers do not block registration. A
            // handler removed after the copy still receives this message. HashSet order is not
            // defined, so call order cannot be relied on.
            HashSet<IrisMessageHandler> handlers = new HashSet<IrisMessageHandler>();
            lock (_lock)
            {
                if (_messageHandlers.ContainsKey(e.Message.MessageType))
                {
                    handlers.UnionWith(this._messageHandlers[e.Message.MessageType]);
                }
            }

            if (handlers.Any())
            {
                foreach (IrisMessageHandler handler in handlers)
                {
                    // Each call is isolated: an exception is logged with the handler's method
                    // name, and the remaining handlers still run.
                    try
                    {
                        handler(e.Message);
                    }
                    catch (Exception ex)
                    {
                        _log.Error(string.Format("OnMessageReceived: {0} threw an exception handling message {1}", handler.Method.Name, e.Message), ex);
                    }
                }
            }
            else
            {
                // A message with no subscribers for its type is dropped with a warning.
                _log.Warn(string.Format("OnMessageReceived: No handlers set up to receive messages for messageType: {0}", e.Message.MessageType));
            }

            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("OnMessageReceived: OUT"));
        }

        protected override void OnResponseMessageReceived(object sender, IrisResponseMessageEventArgs e)
        {
            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("OnResponseMessageReceived: IN"));

            HashSet<IrisResponseMessageHandler> handlers = new HashSet<IrisResponseMessageHandler>();
            lock (_lock)
            {
                // Lookup uses the response's own MessageType, which matches the derived key stored
                // by SubscribeToResponse.
                if (_responseHandlers.ContainsKey(e.Message.MessageType))
                {
                    handlers.UnionWith(this._responseHandlers[e.Message.MessageType]);
                }
            }

            if (handlers.Any())
            {
                foreach (IrisResponseMessageHandler handler in handlers)
                {
                    try
                    {
                        handler(e.Message);
                    }
                    catch (Exception ex)
                    {
                        _log.Error(string.Format("OnResponseMessageReceived: {0} threw an exception handling response message {1}", handler.Method.Name, e.Message), ex);
                    }
                }
            }
            else
            {
                _log.Warn(string.Format("OnResponseMessageReceived: No handlers set up to receive responses for messageType: {0}", e.Message.MessageType));
            }

            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("OnResponseMessageReceived: OUT"));
        }

        protected override void OnEventReceived(object sender, IrisEventArgs e)
        {
            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("OnEventReceived: IN"));

            HashSet<IrisEventHandler> handlers = new HashSet<IrisEventHandler>();
            lock (_lock)
            {
                // Routing uses the event's ClientType, with the same copy-then-invoke pattern as
                // messages.
                if (_eventHandlers.ContainsKey(e.Event.ClientType))
                {
                    handlers.UnionWith(this._eventHandlers[e.Event.ClientType]);
                }
            }

            if (handlers.Any())
            {
                foreach (IrisEventHandler handler in handlers)
                {
                    try
                    {
                        handler(e.Event);
                    }
                    catch (Exception ex)
                    {
                        _log.Error(string.Format("OnEventReceived: {0} threw an exception handling event {1}", handler.Method.Name, e.Event), ex);
                    }
                }
            }
            else
            {
                _log.Warn(string.Format("OnEventReceived: No handlers set up to receive events for clientType: {0}", e.Event.ClientType));
            }

            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("OnEventReceived: OUT"));
        }

        protected override void OnErrorReceived(object sender, IrisErrorEventArgs e)
        {
            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("OnErrorReceived: IN"));

            // Errors are not routed to any subscriber; they are only logged with the reported name
            // and exception.
            _log.Error(string.Format("OnErrorReceived - from:{0}", e.Name), e.Error);

            if (_log.IsDebugEnabled)
                _log.Debug(string.Format("OnErrorReceived: OUT"));
        }

        public override void Dispose()
        {
            // Base disposal runs first, so the messenger's events are detached before
            // registrations are cleared; a dispatch already holding its copied set still
            // completes.
            base.Dispose();

            lock (_lock)
            {
                // All registrations are removed under the lock. A later subscribe recreates its
                // key, but with the messenger detached nothing is dispatched until a new one is
                // assigned.
                foreach (var value in _messageHandlers.Values)
                {
                    value.Clear();
                }
                foreach (var value in _responseHandlers.Values)
                {
                    value.Clear();
                }
                foreach (var value in _eventHandlers.Values)
                {
                    value.Clear();
                }

                _messageHandlers.Clear();
                _responseHandlers.Clear();
                _eventHandlers.Clear();
            }
        }
    }
}
