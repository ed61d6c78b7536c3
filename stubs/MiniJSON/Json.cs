// Stand-in for the MiniJSON library (not served by any package registry): only the two calls
// that RouterControlMessage makes, with the parsing and writing handed on to Newtonsoft.Json.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MiniJSON
{
    /// <summary>
    /// Reads and writes JSON as plain .NET values: Dictionary&lt;string, object&gt; for an object,
    /// List&lt;object&gt; for an array, then string, long or double, bool, or null.
    /// </summary>
    public static class Json
    {
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        /// <summary>
        /// Parses a JSON text.
        /// </summary>
        public static object Deserialize(string json)
        {
            return ToPlain(JsonConvert.DeserializeObject<JToken>(json, _settings));
        }

        /// <summary>
        /// Writes a value (dictionaries, lists, strings, numbers, booleans, null) as JSON text.
        /// </summary>
        public static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        private static object ToPlain(JToken token)
        {
            if (token == null)
            {
                return null;
            }
            switch (token.Type)
            {
                case JTokenType.Object:
                    return ((JObject)token).Properties().ToDictionary(p => p.Name, p => ToPlain(p.Value));
                case JTokenType.Array:
                    return token.Select(ToPlain).ToList();
                case JTokenType.Integer:
                    return token.Value<long>();
                case JTokenType.Float:
                    return token.Value<double>();
                case JTokenType.Boolean:
                    return token.Value<bool>();
                case JTokenType.Null:
                    return null;
                default:
                    return token.Value<string>();
            }
        }
    }
}
