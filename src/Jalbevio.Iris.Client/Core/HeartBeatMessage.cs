using System.Collections.Generic;

namespace Jalbevio.Iris.Client.Core {
    /// <summary>
    /// Control message sent when the link has been silent; Iris answers with the same command.
    /// </summary>
    public class HeartBeatMessage : RouterControlMessage {
        /// <summary>
        /// Creates a new HeartBeatMessage
        /// </summary>
        public HeartBeatMessage() {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            fields.Add("Command", "HeartBeat");
            Fields = fields;
        }
    }
}
