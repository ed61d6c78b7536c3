using System;

namespace Jalbevio.Iris.Client.Core.Impl {
    /// <summary>
    /// An implementation of IIrisClient that delivers messages on C# events.
    /// </summary>
    public class IrisClientEventImpl : IrisClientBase, IIrisClientEvent {

        /// <summary>
        /// An implementation of IIrisClient that delivers messages on C# events.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        /// <param name="groupType"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public IrisClientEventImpl(string name, string type, GroupType groupType, string username, string password) :
            base(name, type, groupType, username, password) {
        }

        /// <summary>
        /// An implementation of IIrisClient that delivers messages on C# events.  GroupType is automatically set.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public IrisClientEventImpl(string name, string type, string username, string password) :
            base(name, type, username, password) {
        }

        #region Implementation of IIrisClientEvent Members

        /// <summary>
        /// Called when a message is received, and just delivers on the Message event.
        /// </summary>
        /// <param name="m"></param>
        public override void OnMessage(Message m) {
            // Each handler is invoked synchronously on the thread that delivered the message.
            if (Message != null) {
                Message(this, new MessageEventArgs(m));
            }
        }

        /// <summary>
        /// Called when an event is received, and just delivers on the Event event.
        /// </summary>
        /// <param name="m"></param>
        public override void OnEvent(Message m) {
            // Overrides the base OnEvent, which only logs, so arrival reaches subscribers as an
            // event.
            if (Event != null) {
                Event(this, new MessageEventArgs(m));
            }
        }

        /// <summary>
        /// Called when an error occurs, and just delivers on the Error event.
        /// </summary>
        /// <param name="error"></param>
        public override void OnError(Error error) {
            // With no Error subscribers, errors raised from the base class, such as failed name
            // resolution, are dropped silently.
            if (Error != null) {
                Error(this, new ErrorEventArgs(error));
            }
        }

        /// <summary>
        /// Called when the client is registered, and just delivers on the Registered event.
        /// </summary>
        public override void OnRegistered() {
            // Registered fires with empty EventArgs; the new ID is read from the Id property.
            if (Registered != null) {
                Registered(this, new EventArgs());
            }
        }

        /// <summary>
        /// Called when the client is deregistered, and just delivers on the Deregistered event.
        /// </summary>
        public override void OnDeregistered() {
            // Deregistered also fires with empty EventArgs; Id is read from the property.
            if (Deregistered != null) {
                Deregistered(this, new EventArgs());
            }
        }

        /// <summary>
        /// Raised when the client is registered with Iris.
        /// </summary>
        public event EventHandler Registered;

        /// <summary>
        /// Raised when the client is deregistered with Iris.
        /// </summary>
        public event EventHandler Deregistered;

        /// <summary>
        /// Raised on message arrival.
        /// </summary>
        public event EventHandler<MessageEventArgs> Message;

        /// <summary>
        /// Raised on error.
        /// </summary>
        public event EventHandler<ErrorEventArgs> Error;

        /// <summary>
        /// Raised on event arrival.
        /// </summary>
        public event EventHandler<MessageEventArgs> Event;

        #endregion
    }
}
