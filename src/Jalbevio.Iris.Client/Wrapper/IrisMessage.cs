using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jalbevio.Iris.Client.Wrapper
{
	public class IrisMessage : IrisMessageBase
	{
		/// <summary>
		/// Constructor that will generate a unique messageId for the message.
		/// </summary>
		/// <param name="messageType"></param>
		public IrisMessage(string messageType) : base(messageType)
		{
		}

		/// <summary>
		/// Constructor that will use a given message id for the message
		/// </summary>
		/// <param name="messageType"></param>
		/// <param name="messageId"></param>
		public IrisMessage(string messageType, string messageId) : base(messageType, messageId)
		{
		}

		/// <summary>
		/// Constructor that allows you to directly pass in a JObject.
		/// This is utilized by the Parse methods when creating a message from string data,
		/// and is principly intended for internal use.
		/// </summary>
		/// <param name="messageType"></param>
		/// <param name="messageId"></param>
		/// <param name="message"></param>
		public IrisMessage(string messageType, string messageId, JObject message) : base(messageType, messageId, message)
		{
		}

		/// <summary>
		/// Generates an empty response message in response to this message.
		/// It is intended that you will subsequently modify the body of the message before sending.
		/// </summary>
		/// <returns></returns>
		public virtual IrisResponseMessage GenerateResponse()
		{
			// The reply reuses the request's id so the requester can match it, and it is addressed
			// back to this message's source.
			return new IrisResponseMessage(MessageType, MessageId) { DestinationId = SourceId };
		}

		/// <summary>
		/// Decodes an Iris Message from a string
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		public static IrisMessage Parse(String str)
		{
			JObject d = JObject.Parse(str);
			string type = (string)d["message.type"];
			string id = (string)d["message.id"];
			// Dispatches on the ".re" suffix, so a type without it always parses as a plain
			// IrisMessage. A missing "message.type" makes this throw a NullReferenceException.
			if (type.EndsWith(ResponseSuffix))
			{
				// Narrowed through ushort and then byte to fit the byte-backed enum; 256 becomes 0
				// (Success). A missing "message.result" makes the ushort cast throw.
				IrisResultCode result = (IrisResultCode)(byte)(ushort)d["message.result"];
				return new IrisResponseMessage(type, id, d, result);
			}
 
			return new IrisMessage(type, id, d);
		}

		/// <summary>
		/// Decodes an Iris Message from an Iris Message
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		public static IrisMessage Parse(Core.Message message)
		{
			IrisMessage ret = Parse(Encoding.UTF8.GetString(message.Body));
			ret.DestinationId = message.Dest;
			ret.SourceId = message.Source;
			ret.SourceClientType = message.ClientType;
			return ret;
		}
	}
}
