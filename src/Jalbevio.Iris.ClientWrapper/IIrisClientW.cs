/*
 * Declares the contract for a wrapper client and the callback interface its per-registration core
 * clients report through. IIrisClientW extends both IIrisStatusListener and
 * IIrisClientImplListener, so an object implementing it can be handed to IRegistrationGenerator as
 * the listener of each client it creates. The members cover connecting, registering names, sending
 * and subscribing. Results come back as the typed wrapper messages through the events at the end
 * of the interface. Most send and subscribe operations have overloads that take a
 * registrationName, and each send can address its destination by id or by name.
 */
namespace Jalbevio.Iris.ClientWrapper
{
    using Jalbevio.Iris.Client.Core;

    /// <summary>
    /// Each callback carries the name of the registration that raised it; IrisClientImpl fills it
    /// from its own Name.
    /// </summary>
    public interface IIrisClientImplListener
    {
        void OnDeregistered(string name);
        void OnError(string name, Error error);
        void OnMessage(string name, Message message);
        void OnRegistered(string name);
        void OnEvent(string name, Message message);
    }

    public interface IIrisClientW : IIrisStatusListener, IIrisClientImplListener
    {

        event OnErrorHandler OnErrorEvent;
        event OnMessageHandler OnMessageEvent;
        event OnResponseMessageHandler OnResponseMessageEvent;
        event OnEventHandler OnEventEvent;
        event OnReconnectedHandler OnReconnectedEvent;
        event OnLogHandler OnLogEvent;

        bool Connect();
        bool Connect(ServerData[] servers);
        bool Close();
        void AddRegistration(string name);
        void AddRegistration(string name, bool isDefault);
        void AddRegistration(string name, GroupType groupType);
        void AddRegistration(string name, GroupType groupType, bool isDefault);
        void RemoveRegistration(string name);
        void SetDefault(string name);
        /// <summary>
        /// The nullable return lets a lookup report a name with no id, unlike GetRegistrationId,
        /// which returns a plain int.
        /// </summary>
        int? LookupRegistrationIdForName(string name);
        int GetRegistrationId(string name);
        string LookupNameForRegistrationId(int id);
        ConnectionState State { get; }
        void SendMessage(IrisMessage message);
        void SendMessage(IrisMessage message, string registrationName);
        void SendMessage(int destinationId, IrisMessage message);
        void SendMessage(string destinationName, IrisMessage message);
        void SendMessage(int destinationId, IrisMessage message, string registrationName);
        void SendMessage(string destinationName, IrisMessage message, string registrationName);

        /// <summary>
        /// Each waiting overload mirrors a SendMessage overload and returns the reply as an
        /// IrisResponseMessage.
        /// </summary>
        IrisResponseMessage SendMessageAndWait(IrisMessage message, int timeout);
        IrisResponseMessage SendMessageAndWait(IrisMessage message, string registrationName, int timeout);
        IrisResponseMessage SendMessageAndWait(int destinationId, IrisMessage message, int timeout);
        IrisResponseMessage SendMessageAndWait(string destinationName, IrisMessage message, int timeout);
        IrisResponseMessage SendMessageAndWait(int destinationId, IrisMessage message, string registrationName, int timeout);
        IrisResponseMessage SendMessageAndWait(string destinationName, IrisMessage message, string registrationName, int timeout);

        void Subscribe(string type);
        void Subscribe(string type, string registrationName);
        void Unsubscribe(string type);
        void Unsubscribe(string type, string registrationName);
        void Dispose();

        int ReconnectInterval { get; set; }
        IIris Iris { get; set; }
        IRegistrationGenerator Generator { get; set; }
        string Username { get; set; }
        string Password { get; set; }

    }

    /// <summary>
    /// Every data handler receives the registration name first, matching the listener callbacks
    /// above.
    /// </summary>
    public delegate void OnErrorHandler(string clientName, Error theError);
    public delegate void OnMessageHandler(string clientName, IrisMessage theMessage);
    public delegate void OnResponseMessageHandler(string clientName, IrisResponseMessage theMessage);
    public delegate void OnEventHandler(string clientName, IrisEvent theEvent);
    public delegate void OnReconnectedHandler();
    public delegate void OnLogHandler(bool isError, string logMessage);
}
