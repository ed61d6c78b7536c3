using System.Collections.Generic;

namespace Jalbevio.Iris.Client.Core {
    /// <summary>
    /// Control message to stop receiving the events published by a client type.
    /// </summary>
    public class UnsubscribeMessage : RouterControlMessage {
        /// <summary>
        /// Creates a new UnsubscribeMessage
        /// </summary>
        /// <param name="clientType"></param>
        public UnsubscribeMessage(string clientType) {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            // Iris sends no answer.
            fields.Add("Command", "Unsubscribe");
            fields.Add("ClientType", clientType);
            Fields = fields;
        }
    }
}
