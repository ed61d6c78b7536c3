/*
 * Wraps an IIrisMessenger so subclasses get guarded sending and inbound callbacks. Every
 * SendMessage and SendMessageAndWait overload passes its arguments to the messenger through
 * SendWrapper or SendAndWaitWrapper. These refuse the call when no messenger is set or it reports
 * Disconnected. Assigning IrisMessenger moves the five event subscriptions from the old messenger
 * to the new one, and raises StatusChanged when the swap changes Status. Subclasses implement the
 * four abstract handlers that receive messages, responses, events and errors.
 */
using System;
using Jalbevio.Iris.Client.Wrapper;
using Common.Logging;

namespace Jalbevio.Iris.Client.Service
{
    public abstract class IrisServiceBase : IIrisService
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(IrisServiceBase));
        /// <summary>
        /// Current messenger; null means sends are refused and Status reads Disconnected. Only the
        /// IrisMessenger setter assigns it, which keeps the five event subscriptions attached to
        /// whichever instance is held.
        /// </summary>
        private IIrisMessenger _iris;
        /// <summary>
        /// Parameterless send callbacks: each overload captures its arguments in a lambda of one of
        /// these types, so a single guard method covers every overload.
        /// </summary>
        protected delegate void SendAction();
        protected delegate IrisResponseMessage SendAndWaitAction();

        #region IIrisMessageSender
        /// <summary>
        /// The messenger call is deferred into a lambda, so the null and disconnected checks in
        /// SendAndWaitWrapper run before _iris is touched.
        /// </summary>
        public virtual void SendMessage(IrisMessage message)
        {
            SendWrapper(() => _iris.SendMessage(message));
        }
        public virtual void SendMessage(IrisMessage message, string registrationName)
        {
            SendWrapper(() => _iris.SendMessage(message, registrationName));
        }
        public virtual void SendMessage(int destinationId, IrisMessage message)
        {
            SendWrapper(() => _iris.SendMessage(destinationId, message));
        }
        public virtual void SendMessage(String destinationName, IrisMessage message)
        {
            SendWrapper(() => _iris.SendMessage(destinationName, message));
        }
        public virtual void SendMessage(int destinationId, IrisMessage message, string registrationName)
        {
            SendWrapper(() => _iris.SendMessage(destinationId, message, registrationName));
        }
        public virtual void SendMessage(string destinationName, IrisMessage message, string registrationName)
        {
            SendWrapper(() => _iris.SendMessage(destinationName, message, registrationName));
        }
        /// <summary>
        /// The timeout is passed through unchanged; its handling and the returned response come
        /// from the messenger, and the response is handed back as is.
        /// </summary>
        public virtual IrisResponseMessage SendMessageAndWait(IrisMessage message, int timeout)
        {
            return SendAndWaitWrapper(() => _iris.SendMessageAndWait(message, timeout));
        }
        public virtual IrisResponseMessage SendMessageAndWait(IrisMessage message, string registrationName, int timeout)
        {
            return SendAndWaitWrapper(() => _iris.SendMessageAndWait(message, registrationName, timeout));
        }
        public virtual IrisResponseMessage SendMessageAndWait(int destinationId, IrisMessage message, int timeout)
        {
            return SendAndWaitWrapper(() => _iris.SendMessageAndWait(destinationId, message, timeout));
        }
        public virtual IrisResponseMessage SendMessageAndWait(String destinationName, IrisMessage message, int timeout)
        {
            return SendAndWaitWrapper(() => _iris.SendMessageAndWait(destinationName, message, timeout));
        }
        public virtual IrisResponseMessage SendMessageAndWait(int destinationId, IrisMessage message, string registrationName, int timeout)
        {
            return SendAndWaitWrapper(() => _iris.SendMessageAndWait(destinationId, message, registrationName, timeout));
        }
        public virtual IrisResponseMessage SendMessageAndWait(String destinationName, IrisMessage message, string registrationName, int timeout)
        {
            return SendAndWaitWrapper(() => _iris.SendMessageAndWait(destinationName, message, registrationName, timeout));
        }
        #endregion IIrisMessageSender

        #region IIrisConnectionStatus
        /// <summary>
        /// Backing delegate for StatusChanged, raised both for status reports from the messenger
        /// and for status changes caused by swapping the messenger.
        /// </summary>
        private EventHandler<ConnectionEventArgs> statusChanged;
        public event EventHandler<ConnectionEventArgs> StatusChanged
        {
            // Synchronized makes each accessor lock on this instance, so concurrent add and remove
            // calls cannot lose a subscriber while the delegates are combined.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                statusChanged += value;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                statusChanged -= value;
            }
        }
        #endregion IIrisConnectionStatus

        public IIrisMessenger IrisMessenger
        {
            get
            {
                return _iris;
            }
            set
            {
                // Assigning the same instance again does nothing, which keeps handlers from being
                // attached twice.
                if (!object.ReferenceEquals(_iris, value))
                {
                    // Status is read before the swap because afterwards it reflects the new
                    // messenger, or Disconnected when value is null.
                    IrisConnectionStatus oldStatus = this.Status;
                    if (_iris != null)
                    {
                        // Detaching from the old messenger first means it can no longer route
                        // messages, errors or status changes into this service.
                        _iris.Error -= OnErrorReceived;
                        _iris.Event -= OnEventReceived;
                        _iris.Message -= OnMessageReceived;
                        _iris.ResponseMessage -= OnResponseMessageReceived;
                        _iris.ConnectionStatusChanged -= OnConnectionStatusChanged;
                    }

                    _iris = value;

                    if (_iris != null)
                    {
                        _iris.Error += OnErrorReceived;
                        _iris.Event += OnEventReceived;
                        _iris.Message += OnMessageReceived;
                        _iris.ResponseMessage += OnResponseMessageReceived;
                        _iris.ConnectionStatusChanged += OnConnectionStatusChanged;
                    }

                    // The messenger reports nothing about being replaced, so the change is raised
                    // here; for example, replacing a connected messenger with null yields one
                    // StatusChanged carrying Disconnected.
                    if (oldStatus != this.Status)
                    {
                        this.OnConnectionStatusChanged(this, new ConnectionEventArgs { Status = this.Status });
                    }
                }
            }
        }
        public IrisConnectionStatus Status
        {
            get
            {
                // Without a messenger the service counts as Disconnected, which also makes
                // SendAndWaitWrapper reject calls.
                return _iris != null ? _iris.ConnectionStatus : IrisConnectionStatus.Disconnected;
            }
        }

        public virtual void Dispose()
        {
            // The reference is kept before the property is cleared. Setting null detaches the
            // handlers and may raise StatusChanged with Disconnected. Only then is the old
            // messenger disposed, so nothing it raises while disposing reaches this service. A
            // second call finds null and does nothing.
            if (IrisMessenger != null)
            {
                IIrisMessenger iris = IrisMessenger;
                IrisMessenger = null;
                iris.Dispose();
            }
        }

        private void OnConnectionStatusChanged(object sender, ConnectionEventArgs e)
        {
            // Exceptions from subscribers are logged and not returned to the messenger that raised
            // the event; a throwing subscriber ends the invocation list at that point.
            try
            {
                if (statusChanged != null)
                    statusChanged(this, e);
            }
            catch (Exception err)
            {
                _log.Error(string.Format("StatusChanged error"), err);
            }
        }

        protected virtual void SendWrapper(SendAction action)
        {
            // A void send is adapted to the returning form with a null result, so both forms share
            // one set of checks.
            SendAndWaitWrapper(() => {action(); return null;});
        }
        protected virtual IrisResponseMessage SendAndWaitWrapper(SendAndWaitAction action)
        {
            // The null check comes first because Status would also report Disconnected for a
            // missing messenger, and this gives the more specific message. Any status other than
            // Disconnected lets the action run.
            if (IrisMessenger == null)
                throw new InvalidOperationException("IrisMessenger is null");
            else if (Status == IrisConnectionStatus.Disconnected)
                throw new InvalidOperationException("Iris is disconnected");
            else
            {
                return action();
            }
        }

        /// <summary>
        /// Invoked from the messenger's events while a messenger is assigned; implementations
        /// decide what to do with each inbound item.
        /// </summary>
        protected abstract void OnResponseMessageReceived(object sender, IrisResponseMessageEventArgs e);
        protected abstract void OnMessageReceived(object sender, IrisMessageEventArgs e);
        protected abstract void OnEventReceived(object sender, IrisEventArgs e);
        protected abstract void OnErrorReceived(object sender, IrisErrorEventArgs e);
    }
}
