using System.Collections.Generic;

namespace Jalbevio.Iris.Client.Core {
    /// <summary>
    /// Control message to resolve a client name to its client id.
    /// </summary>
    public class NameResolutionMessage : RouterControlMessage {
        /// <summary>
        /// Creates a new NameResolutionMessage
        /// </summary>
        /// <param name="name"></param>
        public NameResolutionMessage(string name) {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            // The answer uses the same command and carries Name, ClientId and Status.
            fields.Add("Command", "ResolveNames");
            fields.Add("Name", name);
            Fields = fields;
        }
    }
}
