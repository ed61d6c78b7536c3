using System.Collections.Generic;
using MiniJSON;
using System.Text;

namespace Jalbevio.Iris.Client.Core {
    /// <summary>
    /// Parent class for all Iris control messages.
    /// </summary>
    public class RouterControlMessage {

        private Dictionary<string, string> _mapFields;

        /// <summary>
        /// Creates a default empty RouterControlMessage.
        /// </summary>
        public RouterControlMessage() {
            _mapFields = new Dictionary<string, string>();
        }

        /// <summary>
        /// Create a new RouterControlMessage from a Dictionary.
        /// </summary>
        /// <param name="fields"></param>
        public RouterControlMessage(Dictionary<string, string> fields) {
            _mapFields = fields;
        }

        /// <summary>
        /// Create a new RouterControlMessage from a MiniJson-encodedstring.
        /// </summary>
        /// <param name="msg"></param>
        public RouterControlMessage(string msg) {
            // Only a top-level JSON object is accepted; anything else leaves jsonObj null and the
            // loop below throws.
            Dictionary<string,object> jsonObj = Json.Deserialize(msg) as Dictionary<string, object>;
            _mapFields = new Dictionary<string, string>();
            foreach (KeyValuePair<string,object> pair in jsonObj) {
                // Values are flattened to strings: null becomes empty, and nested objects, numbers
                // and booleans use their ToString form.
                _mapFields.Add(pair.Key, pair.Value == null ? string.Empty : pair.Value.ToString());
            }
        }

        /// <summary>
        /// Create a new RouterControlMessage from a MiniJson-encoded byte array.
        /// </summary>
        /// <param name="msg"></param>
        public RouterControlMessage(byte[] msg) {
            // The bytes are decoded as UTF-8, matching what asBytes produces.
            Dictionary<string,object> jsonObj = Json.Deserialize(Encoding.UTF8.GetString(msg)) as Dictionary<string, object>;
            _mapFields = new Dictionary<string, string>();
            foreach (KeyValuePair<string,object> pair in jsonObj) {
                _mapFields.Add(pair.Key, pair.Value == null ? string.Empty : pair.Value.ToString());
            }
        }

        /// <summary>
        /// Get a field's value by name.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string GetField(string name) {
            string ret = "";
            // A missing field returns null, not "", because TryGetValue overwrites ret with the
            // default value.
            _mapFields.TryGetValue(name, out ret);
            return ret;
        }

        /// <summary>
        /// Set the fields that make up this message.
        /// </summary>
        protected Dictionary<string, string> Fields {
            set { _mapFields = value; }
        }

        /// <summary>
        /// Returns a MiniJSON-encoded string representation.
        /// </summary>
        /// <returns></returns>
        public string asString() {
            return Json.Serialize(_mapFields);
        }
        
        /// <summary>
        /// Returns a MiniJSON-encoded byte array representation.
        /// </summary>
        /// <returns></returns>
        public byte[] asBytes() {
            // Always UTF-8, matching the byte[] constructor, so a round trip preserves the fields.
            return Encoding.UTF8.GetBytes(asString());
        }

        /// <summary>
        /// Returns a MiniJSON-encoded string representation.
        /// </summary>
        /// <returns>MiniJSON-encoded string representation of the message.</returns>
        public override string ToString() {
            return asString();
        }
    }
}
