using System.Collections.Generic;

namespace Jalbevio.Iris.Client.Core {
    /// <summary>
    /// Control message to receive the events published by a client type.
    /// </summary>
    public class SubscribeMessage : RouterControlMessage {
        /// <summary>
        /// Creates a new SubscribeMessage
        /// </summary>
        /// <param name="clientType"></param>
        public SubscribeMessage(string clientType) {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            // Iris sends no answer.
            fields.Add("Command", "Subscribe");
            fields.Add("ClientType", clientType);
            Fields = fields;
        }
    }
}
