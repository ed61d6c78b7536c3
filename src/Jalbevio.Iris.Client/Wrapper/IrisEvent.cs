using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Jalbevio.Iris.Client.Core;

namespace Jalbevio.Iris.Client.Wrapper
{
	/// <summary>
	/// Wrapper class for the a published Event.  Represents an event message published as part of the
	/// Iris Event System.
	/// 
	/// Events are messages sent to a given iris client type (e.g. REM.Actual.Updates) that multiple services
	/// may register for.  Whenever a message is published on a given client type, all services who have registered
	/// for events on that client type will receive an IrisEvent message over iris containing the event body.
	/// 
	/// System.Dispatch is an example of an Event pattern service.  It can take most iris messages published on it
	/// and relay them to their intended Iris registration as if sent by the original message source.  Dispatch
	/// accomplishes this by publishing the dispatch message wrapped in an IrisEvent envelope of type
	/// "System.Dispatch.Send" on the "System.Dispatch" client type.
	/// </summary>
	public class IrisEvent : IrisMessageBase
	{
		/// <summary>
		/// Kept outside the JSON until ClientType is set. The setter writes key "clientTypeString",
		/// the key Parse reads.
		/// </summary>
		private string clientType;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="clientType"></param>
		/// <param name="messageType"></param>
		/// <param name="messageId"></param>
		/// <param name="message"></param>
		public IrisEvent(string clientType, string messageType, string messageId, JObject message)
			: base(messageType, messageId, message)
		{
			this.clientType = clientType;
		}

		/// <summary>
		/// Client Type
		/// </summary>
		public string ClientType
		{
			get
			{
				return this.clientType;
			}
			set
			{
				this.clientType = value;
				_message["clientTypeString"] = value;
			}
		}

		/// <summary>
		/// Decodes an Event Message from a string
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		public static IrisEvent Parse(String str)
		{
			JObject d = JObject.Parse(str);
			// Missing header keys cast to null here and do not throw; only malformed JSON throws.
			string type = (string)d["message.type"];
			string id = (string)d["message.id"];
			// Taken from the body's "clientTypeString" key. SourceClientType is left to the
			// overload that has routing data.
			string sourceClientType = (string)d["clientTypeString"];
			return new IrisEvent(sourceClientType, type, id, d);
		}

		/// <summary>
		/// Decodes an Event Message from an Iris Message
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		public static IrisEvent Parse(Core.Message message)
		{
			// The body gives the JSON; routing ids and client type come from the transport
			// envelope and overwrite the fields on the result.
			IrisEvent ret = Parse(Encoding.UTF8.GetString(message.Body));
			ret.DestinationId = message.Dest;
			ret.SourceId = message.Source;
			ret.SourceClientType = message.ClientType;
			return ret;
		}
	}
}
