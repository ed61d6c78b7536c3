/*
 * A general request message and the entry point for parsing received ones. parse(string) reads the
 * type and id from the JSON body. When the type ends in the response suffix, it returns an
 * IrisResponseMessage with its result code, so one call yields the right subclass. parse(Message)
 * decodes the body as UTF-8 and copies the routing fields from the core message.
 */
using System;
using System.Text;

namespace Jalbevio.Iris.ClientWrapper
{
    using System;
    using Jalbevio.Iris.Client.Core;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class IrisMessage : IrisMessageBase
    {

        public IrisMessage(string messageType)
            : base(messageType)
        {
        }

        public IrisMessage(string messageType, string messageId)
            : base(messageType, messageId)
        {
        }

        public IrisMessage(string messageType, string messageId, JObject message)
            : base(messageType, messageId, message)
        {
        }

        public virtual IrisResponseMessage generateResponse()
        {
            // The response constructor appends ".re" and keeps this id, so a request "ping" with
            // id "7" gets reply "ping.re"/"7", sent back to SourceId.
            IrisResponseMessage rm = new IrisResponseMessage(MessageType, MessageId);
            rm.DestinationId = SourceId;
            return rm;
        }

        public static IrisMessage parse(string str)
        {
            JObject json = JObject.Parse(str);
            string messageType = (string)json["message.type"];
            string messageId = (string)json["message.id"];

            // If the body has no "message.type", messageType is null and this call throws. For
            // "ping.re", "message.result" is read as a ushort and cast to the byte-based enum.
            if (messageType.EndsWith(IrisMessageBase.responseSuffix))
            {
                IrisResultCode result = (IrisResultCode)((ushort)json["message.result"]);
                return new IrisResponseMessage(messageType, messageId, json, result);
            }

            return new IrisMessage(messageType, messageId, json);
        }

        public static IrisMessage parse(Message message)
        {
            IrisMessage irisMessage = parse(Encoding.UTF8.GetString(message.Body));
            irisMessage.DestinationId = message.Dest;
            irisMessage.SourceId = message.Source;
            irisMessage.SourceDeviceType = message.ClientType;
            return irisMessage;
        }
    }
}
