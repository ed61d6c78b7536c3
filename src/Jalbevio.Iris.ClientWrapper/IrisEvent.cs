using System.Text;

namespace Jalbevio.Iris.ClientWrapper
{
    using Jalbevio.Iris.Client.Core;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// An event message; its client type is taken from the "clientTypeString" key when parsed, the
    /// key the setter writes.
    /// </summary>
    public class IrisEvent : IrisMessageBase
    {

        private string clientType;

        public IrisEvent(string clientType, string messageType, string messageId, JObject message)
            : base(messageType, messageId, message)
        {
            // Assigns only the field; the body is not given a "clientTypeString" key here.
            this.clientType = clientType;
        }

        public string ClientType
        {
            get
            {
                return clientType;
            }
            set
            {
                clientType = value;
                message["clientTypeString"] = value;
            }
        }

        public static IrisEvent parse(string str)
        {
            JObject json = JObject.Parse(str);
            string messageType = (string)json["message.type"];
            string messageId = (string)json["message.id"];
            string clientTypeString = (string)json["clientTypeString"];

            return new IrisEvent(clientTypeString, messageType, messageId, json);
        }

        /// <summary>
        /// Body bytes are decoded as UTF-8; routing data (destination, source, device type) comes
        /// from the core Message, not from the JSON.
        /// </summary>
        public static IrisEvent parse(Message message)
        {
            IrisEvent irisMessage = parse(Encoding.UTF8.GetString(message.Body));
            irisMessage.DestinationId = message.Dest;
            irisMessage.SourceId = message.Source;
            irisMessage.SourceDeviceType = message.ClientType;
            return irisMessage;
        }
    }
}
