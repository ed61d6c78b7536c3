using System.Collections.Generic;

namespace Jalbevio.Iris.Client.Core {
    /// <summary>
    /// Control message to deregister a client from Iris.
    /// </summary>
    public class DeregisterClientMessage : RouterControlMessage {
        /// <summary>
        /// Creates a new DeregisterClientMessage
        /// </summary>
        /// <param name="clientId"></param>
        public DeregisterClientMessage(int clientId) {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            // The answer uses the same command and is addressed to the deregistered id.
            fields.Add("Command", "DeregisterClient");
            fields.Add("ClientId", "" + clientId);
            Fields = fields;
        }
    }
}
