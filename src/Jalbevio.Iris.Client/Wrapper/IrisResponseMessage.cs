using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System;

namespace Jalbevio.Iris.Client.Wrapper
{
	/// <summary>
	/// Wrapper that represents an Iris Response Message
	/// </summary>
	public class IrisResponseMessage : IrisMessage
	{
		private IrisResultCode result;

		/// <summary>
		/// Constructor that will generate a response message type from the given message type.
		/// </summary>
		/// <param name="messageType"></param>
		/// <param name="messageId"></param>
		internal IrisResponseMessage(string messageType, string messageId) : base(GetResponseType(messageType), messageId)
		{
			// Set through the property so "message.result" is written to the body with a value of
			// 0.
			Result = IrisResultCode.Success;
		}

		/// <summary>
		/// Constructor that allows you to directly pass in a JObject.
		/// This is utilized by the Parse methods when creating a message from string data,
		/// and is principly intended for internal use.
		/// </summary>
		/// <param name="messageType"></param>
		/// <param name="messageId"></param>
		/// <param name="message"></param>
		/// <param name="result"></param>
		public IrisResponseMessage(string messageType, string messageId, JObject message, IrisResultCode result) : base(messageType, messageId, message)
		{
			// The field is set directly, so a parsed body keeps its own "message.result" key as it
			// is.
			this.result = result;
		}

		/// <summary>
		/// Result Code of the Response
		/// </summary>
		public IrisResultCode Result
		{
			get
			{
				return result;
			}
			set
			{
				this.result = value;
				// Written as a number, the form Parse reads back through the ushort cast.
				_message["message.result"] = (ushort)(byte)value;
			}
		}

		/// <summary>
		/// Generates an empty response message in response to this message.
		/// It is intended that you will subsequently modify the body of the message before sending.
		/// </summary>
		/// <returns></returns>
		public override IrisResponseMessage GenerateResponse()
		{
			// Responses are never answered; only requests produce a reply.
			throw new NotSupportedException("Response cannot be generated from an IrisResponseMessage");
		}

		/// <summary>
		/// Returns a JSON string representing the message
		/// </summary>
		/// <returns></returns>
		public override String ToString()
		{
			// Puts the result code back if Remove took it out, before the base class restores type
			// and id.
			if (!Has("message.result"))
			{
				Result = this.result;
			}
			return base.ToString();
		}
	}
}
