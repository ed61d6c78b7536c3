/*
 * A message whose content lives in a JObject, with typed put/get helpers over its keys. The type
 * and id live both in fields and in the JSON under "message.type" and "message.id". Their setters
 * write both, while the three-argument constructor stores a parsed body as given without touching
 * it. ToString restores either key from its field if it is missing, so serialized output always
 * carries the type and id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jalbevio.Iris.ClientWrapper
{

    using System;
    using System.Text;
    using System.Collections.Generic;
    using Jalbevio.Iris.Client.Core;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public abstract class IrisMessageBase
    {
        /// <summary>
        /// The suffix appended to the message type of a response.
        /// </summary>
        public static readonly string responseSuffix = ".re";

        private string messageType;
        private string messageId;
        /// <summary>
        /// Protected so subclasses can write their own keys, such as "message.result", into the
        /// same body.
        /// </summary>
        protected JObject message;

        /// <summary>
        /// A new message gets a fresh GUID string as its id, so callers need not supply one.
        /// </summary>
        public IrisMessageBase(string messageType)
        {
            this.message = new JObject();
            MessageType = messageType;
            MessageId = Guid.NewGuid().ToString();
        }

        public IrisMessageBase(string messageType, string messageId)
        {
            this.message = new JObject();
            MessageType = messageType;
            MessageId = messageId;
        }

        /// <summary>
        /// Assigns the fields directly rather than through the setters, leaving the passed body
        /// unchanged.
        /// </summary>
        public IrisMessageBase(string messageType, string messageId, JObject message)
        {
            this.message = message;
            this.messageType = messageType;
            this.messageId = messageId;
        }

        /// <summary>
        /// The IRIS client name this message is destined for.
        /// </summary>
        public string DestinationName { get; set; }

        /// <summary>
        /// The IRIS client id this message is destined for;
        /// </summary>
        public int DestinationId { get; set; }

        /// <summary>
        /// The IRIS client id this message originated from.
        /// </summary>
        public int SourceId { get; set; }

        /// <summary>
        /// The IRIS client device type this message originated from.
        /// </summary>
        public string SourceDeviceType { get; set; }

        public String MessageId
        {
            get
            {
                return messageId;
            }
            set
            {
                messageId = value;
                // Writing both places keeps the field and the JSON body in agreement; after a
                // remove() the field alone still holds the value.
                message["message.id"] = value;
            }
        }

        public string MessageType
        {
            get
            {
                return messageType;
            }
            set
            {
                messageType = value;
                message["message.type"] = value;
            }
        }

        public bool has(string key)
        {
            JToken t;
            return message.TryGetValue(key, out t);
        }

        public void put(string key, bool value)
        {
            message[key] = value;
        }

        public void put(string key, int value)
        {
            message[key] = value;
        }

        public void put(string key, long value)
        {
            message[key] = value;
        }

        public void put(string key, double value)
        {
            message[key] = value;
        }

        public void put(string key, string value)
        {
            message[key] = value;
        }

        public void put(string key, List<object> value)
        {
            // The list is copied into a new JArray, so later changes to the list do not reach the
            // body. A null list throws.
            message[key] = new JArray(value.ToArray());
        }

        public void put(string key, JObject value)
        {
            message[key] = value;
        }

        public bool getBoolean(string key)
        {
            return message.Value<bool>(key);
        }

        public bool getBoolean(string key, bool dfault)
        {
            // The defaulted getters return dfault only when the key is absent; a key that is
            // present, even with a JSON null, goes through the Value<T> conversion instead.
            if (has(key))
            {
                return message.Value<bool>(key);
            }
            else
            {
                return dfault;
            }
        }

        public int getInt(string key)
        {
            return message.Value<int>(key);
        }

        public int getInt(string key, int dfault)
        {
            if (has(key))
            {
                return message.Value<int>(key);
            }
            else
            {
                return dfault;
            }
        }

        public long getLong(string key)
        {
            return message.Value<long>(key);
        }

        public long getLong(string key, long dfault)
        {
            if (has(key))
            {
                return message.Value<long>(key);
            }
            else
            {
                return dfault;
            }
        }

        public double getDouble(string key)
        {
            return message.Value<double>(key);
        }

        public double getDouble(string key, double dfault)
        {
            if (has(key))
            {
                return message.Value<double>(key);
            }
            else
            {
                return dfault;
            }
        }

        public string getString(string key)
        {
            return message.Value<string>(key);
        }

        public string getString(string key, string dfault)
        {
            if (has(key))
            {
                return message.Value<string>(key);
            }
            else
            {
                return dfault;
            }
        }

        public JArray getJSONArray(string key)
        {
            return message.Value<JArray>(key);
        }

        public JObject getJSONObject(string key)
        {
            return message.Value<JObject>(key);
        }

        /// <summary>
        /// Returns the removed token, or null when the key was not present; in that case Remove
        /// does nothing.
        /// </summary>
        public JToken remove(string key)
        {
            JToken node = message[key];
            message.Remove(key);
            return node;
        }

        /// <summary>
        /// Example: after remove("message.id"), has() is false, so the MessageId setter writes the
        /// stored id back before serializing. This repair changes the body permanently, not just
        /// the output.
        /// </summary>
        public override string ToString()
        {
            if (!has("message.type"))
            {
                MessageType = messageType;
            }
            if (!has("message.id"))
            {
                MessageId = messageId;
            }
            return message.ToString();
        }

        /// <summary>
        /// Uses UTF-8, the same encoding the parse methods decode with, so toBytes output parses
        /// back into an equal message.
        /// </summary>
        public byte[] toBytes()
        {
            return System.Text.Encoding.UTF8.GetBytes(ToString());
        }
    }
}
