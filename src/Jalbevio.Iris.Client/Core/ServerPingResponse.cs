using System.Collections.Generic;

namespace Jalbevio.Iris.Client.Core {
    /// <summary>
    /// Control message answering a ServerPing from Iris.
    /// </summary>
    public class ServerPingResponse : RouterControlMessage {
        /// <summary>
        /// Creates a new ServerPingResponse
        /// </summary>
        /// <param name="messageId">MessageId of the ServerPing being answered</param>
        public ServerPingResponse(string messageId) {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            fields.Add("Command", "ServerPingResponse");
            fields.Add("MessageId", messageId);
            Fields = fields;
        }
    }
}
