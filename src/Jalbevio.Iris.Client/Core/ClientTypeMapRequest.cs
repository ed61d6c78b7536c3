using System.Collections.Generic;

namespace Jalbevio.Iris.Client.Core {
    /// <summary>
    /// Control message asking Iris for its map of client type names to wire values.
    /// </summary>
    public class ClientTypeMapRequest : RouterControlMessage {
        /// <summary>
        /// Creates a new ClientTypeMapRequest
        /// </summary>
        public ClientTypeMapRequest() {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            // Iris answers with Command "ClientTypeMapResponse" and "Types" as "Name=number" pairs.
            fields.Add("Command", "ClientTypeMapRequest");
            Fields = fields;
        }
    }
}
