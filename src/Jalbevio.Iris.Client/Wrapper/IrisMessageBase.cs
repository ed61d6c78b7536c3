using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jalbevio.Iris.Client.Wrapper
{
	/// <summary>
	/// Base class all Iris Messages must inherit from
	/// </summary>
	public abstract class IrisMessageBase
	{
		/// <summary>
		/// Defines the suffix appended to the message type to for the response message type
		/// Currently this is defined as ".re"
		/// </summary>
		public const string ResponseSuffix = ".re";

		/// <summary>
		/// Generates the response message type for the given message type
		/// Currently this will just append a ".re" suffix to the message type
		/// </summary>
		/// <param name="messageType"></param>
		/// <returns></returns>
		public static string GetResponseType(string messageType)
		{
			// Idempotent: a type already ending in ".re" is returned unchanged, so "Foo.re" never
			// becomes "Foo.re.re". This lets IrisResponseMessage pass either a request type or a
			// response type.
			if (messageType.EndsWith(ResponseSuffix))
			{
				return messageType;
			}
			return messageType + ResponseSuffix;
		}

		/// <summary>
		/// These fields mirror the "message.type" and "message.id" keys in _message; the property
		/// setters keep both in step.
		/// </summary>
		private string _messageType;
		private string _messageId;
		/// <summary>
		/// The JSON body sent on the wire. Header keys share this object with user keys, so a Put
		/// with "message.type" or "message.id" overwrites the header in the body without changing
		/// the cached field.
		/// </summary>
		protected JObject _message;

		/// <summary>
		/// Constructor that will generate a unique messageId for the message.
		/// </summary>
		/// <param name="messageType"></param>
		public IrisMessageBase(string messageType)
		{
			_message = new JObject();
			MessageType = messageType;
			// A new GUID per message gives each request its own id, which the response carries
			// back for matching.
			MessageId = Guid.NewGuid().ToString();
		}

		/// <summary>
		/// Constructor that will use a given message id for the message
		/// </summary>
		/// <param name="messageType"></param>
		/// <param name="messageId"></param>
		public IrisMessageBase(string messageType, string messageId)
		{
			_message = new JObject();
			MessageType = messageType;
			MessageId = messageId;
		}

		/// <summary>
		/// Constructor that allows you to directly pass in a JObject.
		/// This is utilized by the Parse methods when creating a message from string data,
		/// and is principly intended for internal use.
		/// </summary>
		/// <param name="messageType"></param>
		/// <param name="messageId"></param>
		/// <param name="message"></param>
		public IrisMessageBase(string messageType, string messageId, JObject message)
		{
			// The fields are set directly, bypassing the setters, so the given JObject is used as
			// parsed and no header keys are written into it here. ToString adds them later if they
			// are absent.
			_message = message;
			_messageType = messageType;
			_messageId = messageId;
		}

		/// <summary>
		/// Destination Name
		/// </summary>
		public string DestinationName { get; set; }

		/// <summary>
		/// Destination Id
		/// </summary>
		public int DestinationId { get; set; }

		/// <summary>
		/// Source Id
		/// </summary>
		public int SourceId { get; set; }

		/// <summary>
		/// Source Client Type
		/// </summary>
		public string SourceClientType { get; set; }

		/// <summary>
		/// Message ID
		/// </summary>
		public string MessageId
		{
			get { return _messageId; }
			set
			{
				_messageId = value;
				// Every set also writes the body, so the JSON stays consistent with the property.
				_message["message.id"] = value;
			}
		}
		
		/// <summary>
		/// Message Type
		/// </summary>
		public string MessageType
		{
			get { return _messageType; }
			set
			{
				_messageType = value;
				_message["message.type"] = value;
			}
		}
		
		/// <summary>
		/// Returns if the message has a given key
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public bool Has(string key)
		{
			JToken val;
			return _message.TryGetValue(key, out val);
		}

		/// <summary>
		/// Adds a boolean to the message body
		/// </summary>
		/// <param name="key">key to add</param>
		/// <param name="value">boolean value to add</param>
		public void Put(string key, bool value)
		{
			_message[key] = value;
		}

		/// <summary>
		/// Adds an Int to the message body
		/// </summary>
		/// <param name="key">key to add</param>
		/// <param name="value">int value to add</param>
		public void Put(string key, int value)
		{
			_message[key] = value;
		}

		/// <summary>
		/// Adds a Long to the message body
		/// </summary>
		/// <param name="key">key to add</param>
		/// <param name="value">Long value to add</param>
		public void Put(string key, long value)
		{
			_message[key] = value;
		}

		/// <summary>
		/// Adds a double to the message body
		/// </summary>
		/// <param name="key">key to add</param>
		/// <param name="value">double value to add</param>
		public void Put(string key, double value)
		{
			_message[key] = value;
		}

		/// <summary>
		/// Adds a string to the message body
		/// </summary>
		/// <param name="key">key to add</param>
		/// <param name="value">string value to add</param>
		public void Put(string key, string value)
		{
			_message[key] = value;
		}

		/// <summary>
		/// Adds an array to the message body
		/// </summary>
		/// <typeparam name="T">type of list members</typeparam>
		/// <param name="key">key to add</param>
		/// <param name="value">array to add</param>
		public void Put<T>(string key, List<T> value)
		{
			// Each element is boxed to object so the JArray constructor accepts a List of any T.
			// Elements that JSON.NET cannot turn into a token make this throw.
			_message[key] = new JArray(value.ConvertAll(x => (Object)x).ToArray());
		}

		/// <summary>
		/// Adds a JSON object to the message body
		/// </summary>
		/// <param name="key">key to add</param>
		/// <param name="value">JSONObject value to add</param>
		public void Put(string key, JObject value)
		{
			_message[key] = value;
		}

		/// <summary>
		/// Adds an array to the message body
		/// </summary>
		/// <param name="key">key to add</param>
		/// <param name="value">array value to add</param>
		public void Put(string key, JArray value)
		{
			_message[key] = value;
		}

		/// <summary>
		/// Get an object out of the message body.
		/// </summary>
		/// <typeparam name="T">type of object to retrieve</typeparam>
		/// <param name="key">key to retrieve</param>
		/// <returns></returns>
		public T Get<T>(string key)
		{
			// Value<T> on a missing key gives default(T) for value types or null for reference
			// types; it does not throw. A present value that cannot be converted to T does throw.
			return _message.Value<T>(key);
		}

		/// <summary>
		/// Get an object out of the message body, returning the given default value if the key is not present.
		/// </summary>
		/// <typeparam name="T">type of object to retrieve</typeparam>
		/// <param name="key">key to retrieve</param>
		/// <param name="dfault">default to return if key if not present</param>
		/// <returns></returns>
		public T Get<T>(string key, T dfault)
		{
			// The key must be present for the stored value to be used, so a key that holds JSON
			// null still goes through Value<T> and not the default.
			if (Has(key))
			{
				return _message.Value<T>(key);
			}
			return dfault;
		}

		/// <summary>
		/// Gets an array out of the message body.
		/// </summary>
		/// <param name="key">key to retrieve</param>
		/// <returns></returns>
		public List<JToken> GetList(string key)
		{
			JArray list = _message.Value<JArray>(key);
			// A missing key or an empty array both give a fresh empty list, never null.
			if (list != null && list.Any())
			{
				return list.ToList();
			}
			return new List<JToken>();
		}

		/// <summary>
		/// Gets an array out of the message body.
		/// </summary>
		/// <typeparam name="T">type of array members</typeparam>
		/// <param name="key">key to retrieve</param>
		/// <returns></returns>
		public List<T> GetList<T>(string key)
		{
			JArray list = _message.Value<JArray>(key);
			if (list != null)
			{
				return list.ToList().ConvertAll(x => x.Value<T>());
			}
			// A missing key gives an empty list, as GetList does. A key holding JSON null gives a
			// one-element list holding Get<T>(key).
			return Has(key) ? new List<T> { Get<T>(key) } : new List<T>();
		}

		/// <summary>
		/// Gets a bool out of the message body.
		/// </summary>
		/// <param name="key">key to retrieve</param>
		/// <returns></returns>
		public bool GetBoolean(string key)
		{
			return _message.Value<bool>(key);
		}

		/// <summary>
		/// Gets a bool out of the message body, providing a default to return if the key is not found.
		/// </summary>
		/// <param name="key">key to retrieve</param>
		/// <param name="dfault">default to return if key if not present</param>
		/// <returns></returns>
		public bool GetBoolean(string key, bool dfault)
		{
			if (Has(key))
			{
				return _message.Value<bool>(key);
			}
			return dfault;
		}

		/// <summary>
		/// Gets an int out of the message body.
		/// </summary>
		/// <param name="key">key to retrieve</param>
		/// <returns></returns>
		public int GetInt(string key)
		{
			return _message.Value<int>(key);
		}

		/// <summary>
		/// Gets an int out of the message body, providing a default to return if the key is not found.
		/// </summary>
		/// <param name="key">key to retrieve</param>
		/// <param name="dfault">default to return if key if not present</param>
		/// <returns></returns>
		public int GetInt(string key, int dfault)
		{
			if (Has(key))
			{
				return _message.Value<int>(key);
			}
			return dfault;
		}

		/// <summary>
		/// Gets a long out of the message body.
		/// </summary>
		/// <param name="key">key to retrieve</param>
		/// <returns></returns>
		public long GetLong(string key)
		{
			return _message.Value<long>(key);
		}

		/// <summary>
		/// Gets a long out of the message body, providing a default to return if the key is not found.
		/// </summary>
		/// <param name="key">key to retrieve</param>
		/// <param name="dfault">default to return if key if not present</param>
		/// <returns></returns>
		public long GetLong(string key, long dfault)
		{
			if (Has(key))
			{
				return _message.Value<long>(key);
			}
			return dfault;
		}

		/// <summary>
		/// Gets a double out of the message body.
		/// </summary>
		/// <param name="key">key to retrieve</param>
		/// <returns></returns>
		public double GetDouble(string key)
		{
			return _message.Value<double>(key);
		}

		/// <summary>
		/// Gets a double out of the message body, providing a default to return if the key is not found.
		/// </summary>
		/// <param name="key">key to retrieve</param>
		/// <param name="dfault">default to return if key if not present</param>
		/// <returns></returns>
		public double GetDouble(string key, double dfault)
		{
			if (Has(key))
			{
				return _message.Value<double>(key);
			}
			return dfault;
		}

		/// <summary>
		/// Gets a string out of the message body.
		/// </summary>
		/// <param name="key">key to retrieve</param>
		/// <returns></returns>
		public string GetString(string key)
		{
			return _message.Value<string>(key);
		}

		/// <summary>
		/// Gets a string out of the message body, providing a default to return if the key is not found.
		/// </summary>
		/// <param name="key">key to retrieve</param>
		/// <param name="dfault">default to return if key if not present</param>
		/// <returns></returns>
		public string GetString(string key, string dfault)
		{
			if (Has(key))
			{
				return _message.Value<string>(key);
			}
			return dfault;
		}

		/// <summary>
		/// Gets a JSONArray out of the message body.
		/// </summary>
		/// <param name="key">key to retrieve</param>
		/// <returns></returns>
		public JArray GetJSONArray(string key)
		{
			return _message.Value<JArray>(key);
		}

		/// <summary>
		/// Gets a JSONObject out of the message body.
		/// </summary>
		/// <param name="key">key to retrieve</param>
		/// <returns></returns>
		public JObject GetJSONObject(string key)
		{
			return _message.Value<JObject>(key);
		}

		/// <summary>
		/// Removes a value from the message body.
		/// </summary>
		/// <param name="key">key to remove</param>
		/// <returns>removed object</returns>
		public JToken Remove(string key)
		{
			// The value is read before removal so it can be returned. The result is null when the
			// key is absent.
			JToken val = _message[key];
			_message.Remove(key);
			return val;
		}

		/// <summary>
		/// Returns a JSON string representing the message
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// Restores header keys that Remove may have taken out, so the serialized JSON always
			// carries type and id from the cached fields.
			if (!Has("message.type"))
			{
				MessageType = _messageType;
			}
			if (!Has("message.id"))
			{
				MessageId = _messageId;
			}

			return _message.ToString();
		}

		/// <summary>
		/// Returns the UTF-8 bytes representing a string representing the IrisMessage
		/// </summary>
		/// <returns></returns>
		public byte[] ToBytes()
		{
			// The wire body is the UTF-8 JSON text, the reverse of Parse(Core.Message).
			return Encoding.UTF8.GetBytes(ToString());
		}
	}
}
