using System.Collections.Generic;

namespace Jalbevio.Iris.Client.Core {
    /// <summary>
    /// Control message to register with Iris.
    /// </summary>
    public class RegisterClientMessage : RouterControlMessage {
        /// <summary>
        /// Creates a new RegisterClientMessage
        /// </summary>
        /// <param name="name"></param>
        /// <param name="clientType"></param>
        /// <param name="groupType"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="messageId"></param>
        public RegisterClientMessage(string name, string clientType, GroupType groupType, string username, string password, string messageId) {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            fields.Add("Command", "RegisterClient");
            fields.Add("ClientName", name);
            // ClientType and GroupType go out as strings; GroupType uses its enum name. Null
            // clientType throws here.
            fields.Add("ClientType", clientType.ToString());
            fields.Add("GroupType", groupType.ToString());
            fields.Add("Username", username);
            fields.Add("Password", password);
            // The key holds a literal dot; it is a flat field name, not a nested path.
            fields.Add("Message.Id", messageId);

            Fields = fields;
        }
    }
}
