// Replacement of the SimpleJSON library (not served by any registry): the members that src/ calls,
// with the parsing handed on to Newtonsoft.Json.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string _json)
        {
            return JSONNode.Wrap(JToken.Parse(_json));
        }
    }

    /// <summary>
    /// A node of the parsed document; a missing member is a node whose Value is empty.
    /// </summary>
    public class JSONNode
    {
        internal readonly JToken m_token;

        internal JSONNode(JToken _token)
        {
            m_token = _token;
        }

        internal static JSONNode Wrap(JToken _token)
        {
            switch (_token)
            {
                case JObject _: return new JSONObject(_token);
                case JArray _: return new JSONArray(_token);
                default: return new JSONNode(_token);
            }
        }

        /// <summary>
        /// Read-only here: SimpleJSON also lets values be assigned through its indexers, which this
        /// stub does not offer.
        /// </summary>
        public JSONNode this[string _key]
        {
            get { return Wrap((m_token as JObject)?[_key]); }
        }

        /// <summary>
        /// By position, in arrays and in objects alike.
        /// </summary>
        public JSONNode this[int _index]
        {
            get
            {
                JToken[] lChildren = ChildTokens.ToArray();
                return Wrap(_index >= 0 && _index < lChildren.Length ? lChildren[_index] : null);
            }
        }

        private IEnumerable<JToken> ChildTokens
        {
            get
            {
                if (m_token is JObject lObject) return lObject.Properties().Select(p => p.Value);
                if (m_token is JArray lArray) return lArray;
                return Enumerable.Empty<JToken>();
            }
        }

        public int Count { get { return ChildTokens.Count(); } }

        public IEnumerable<JSONNode> Children { get { return ChildTokens.Select(Wrap); } }

        public JSONObject AsObject { get { return this as JSONObject; } }

        public string Value
        {
            get
            {
                var lValue = m_token as JValue;
                if (lValue == null || lValue.Value == null) return string.Empty;
                return lValue.Value is bool lBool ? (lBool ? "true" : "false") : lValue.ToString(CultureInfo.InvariantCulture);
            }
        }

        public static implicit operator string(JSONNode _node)
        {
            return _node?.Value;
        }

        public override string ToString()
        {
            return m_token?.ToString(Newtonsoft.Json.Formatting.None) ?? string.Empty;
        }
    }

    public class JSONArray : JSONNode
    {
        internal JSONArray(JToken _token) : base(_token)
        {
        }
    }

    public class JSONObject : JSONNode, IEnumerable<KeyValuePair<string, JSONNode>>
    {
        internal JSONObject(JToken _token) : base(_token)
        {
        }

        public IEnumerator<KeyValuePair<string, JSONNode>> GetEnumerator()
        {
            return ((JObject)m_token).Properties().Select(p => new KeyValuePair<string, JSONNode>(p.Name, Wrap(p.Value))).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
