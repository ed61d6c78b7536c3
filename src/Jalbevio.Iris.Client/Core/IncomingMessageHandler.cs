namespace Jalbevio.Iris.Client.Core
{
    /// <summary>
    /// Notification for when a message is received in a server connection
    /// </summary>
    /// <param name="m">The Inbound message</param>
    public delegate void IncomingMessageHandler(Message m);
}
