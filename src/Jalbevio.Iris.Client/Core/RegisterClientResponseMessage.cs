using System.Collections.Generic;

namespace Jalbevio.Iris.Client.Core {
    /// <summary>
    /// Iris control message for response to RegisterClient.
    /// </summary>
    public class RegisterClientResponseMessage : RouterControlMessage {
        /// <summary>
        /// Creates a new RegisterClientResponseMessage
        /// </summary>
        /// <param name="clientId"></param>
        /// <param name="status"></param>
        /// <param name="name"></param>
        /// <param name="clientType"></param>
        /// <param name="groupType"></param>
        /// <param name="messageId"></param>
        public RegisterClientResponseMessage(int clientId, string status, string name, string clientType, GroupType groupType, string messageId) {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            // The response reuses the RegisterClient command name; Status distinguishes it from
            // the request.
            fields.Add("Command", "RegisterClient");
            // ClientId is stored as its decimal string, since all fields are strings.
            fields.Add("ClientId", "" + clientId);
            fields.Add("Status", status);
            fields.Add("ClientName", name);
            fields.Add("ClientType", clientType.ToString());
            fields.Add("GroupType", groupType.ToString());
            fields.Add("Message.Id", messageId);
            
            Fields = fields;
        }
    }
}
