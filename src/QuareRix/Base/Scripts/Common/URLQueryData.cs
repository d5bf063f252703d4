using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace QuareRix.Base.Scripts.Common
{
    /// <summary>
    /// Helper class to store query strings split into query and parameters,
    /// such as "http://../index.php?foo=bar
    /// </summary>
    public class URLQueryData
    {
        /// <summary>
        /// Dictionary that holds query parameters as key and value
        /// </summary>
        private Dictionary<string, string> m_parameters;
        /// <summary>
        /// The query part of the string, such as "http://../index.php?
        /// </summary>
        public string Query { get; private set; }

        public URLQueryData(string _query, Dictionary<string, string> _parameters)
        {
            Query = _query;
            m_parameters = _parameters;
        }
        
        /// <summary>
        /// The parameter string is split on '&amp;' and '='. Values are kept exactly as given and
        /// are not URL-decoded.
        /// </summary>
        public URLQueryData(string _query, string _queryParamsStr)
        {
            Query = _query;
            m_parameters = GetParameters(_queryParamsStr);
        }

        /// <summary>
        /// Try to get the parameter value by name; will succeed if the object type
        /// is convertible to a boolean value
        /// </summary>
        public bool TryGetParameterValue(string _parameterName, out bool _value)
        {
            bool _result = false;
            _value = false;
            string _stringValue;
            if (m_parameters.TryGetValue(_parameterName, out _stringValue)
                && bool.TryParse(_stringValue, out _value))
            {
                _result = true;
            }
            return _result;
        }

        public bool TryGetParameterValue(string _parameterName, out int _value)
        {
            bool _result = false;
            _value = 0;
            string _stringValue;
            if (m_parameters.TryGetValue(_parameterName, out _stringValue)
                && int.TryParse(_stringValue, out _value))
            {
                _result = true;
            }
            return _result;
        }

        public bool TryGetParameterValue(string _parameterName, out float _value)
        {
            bool _result = false;
            _value = 0;
            string _stringValue;
            if (m_parameters.TryGetValue(_parameterName, out _stringValue)
                && float.TryParse(_stringValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _value))
            {
                _result = true;
            }
            return _result;
        }

        public bool TryGetParameterValue(string _parameterName, out double _value)
        {
            bool _result = false;
            _value = 0;
            string _stringValue;
            if (m_parameters.TryGetValue(_parameterName, out _stringValue)
                && double.TryParse(_stringValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _value))
            {
                _result = true;
            }
            return _result;
        }

        public bool TryGetParameterValue(string _parameterName, out string _value)
        {
            bool _result = false;
            _value = string.Empty;

            // A null or empty name returns false instead of letting the dictionary throw on a null
            // key. The bool, int, float and double overloads do not have this guard.
            if (!string.IsNullOrEmpty(_parameterName)
                && m_parameters.TryGetValue(_parameterName, out _value))
            {
                // When the name is missing, TryGetValue sets _value to null, so a failed lookup
                // returns null rather than the empty string.
                _result = true;
            }
            return _result;
        }

        public bool TryGetParameterValue(string _parameterName, out Color _value)
        {
            bool _result = false;
            _value = Color.black;

            string _stringValue = string.Empty;
            if (!string.IsNullOrEmpty(_parameterName)
                && m_parameters.TryGetValue(_parameterName, out _stringValue))
            {
                // Succeeds whenever the key exists. The hex is not checked here, so how a
                // malformed value turns out depends on HexToColor.
                _value = Helpers.HexToColor(_stringValue);
                _result = true;
            }
            return _result;
        }

        /// <summary>
        /// Parses the parameter as an enum value. A missing parameter returns false with
        /// default(T).
        /// </summary>
        public bool TryGetParameterValue<T>(string _parameterName, out T _value)
            where T : IConvertible
        {
            bool _result = false;
            string _stringValue;

            if (TryGetParameterValue(_parameterName, out _stringValue))
            {
                _result = Helpers.TryParseEnum<T>(_stringValue, out _value);
            }
            else
            {
                _value = default(T);
            }

            return _result;
        }

        /// <summary>
        /// Return the key of each parameter found
        /// </summary>
        public IEnumerable<string> ParameterNames
        {
            get
            {
                foreach (var _parameter in m_parameters.Keys)
                {
                    yield return _parameter;
                }
            }
        }

        /// <summary>
        /// Retrive parameters from the supplied string by splitting it into
        /// key, value pairs
        /// </summary>
        private Dictionary<string, string> GetParameters(string _queryParamsStr)
        {
            var _params = new Dictionary<string, string>();
            var _stringPair = _queryParamsStr.Split('&');
            foreach (var _keyValue in _stringPair)
            {
                var _split = _keyValue.Split('=');
                // Pairs without exactly one '=' are skipped, so "a=b=c" and "flag" are dropped. A
                // repeated key keeps its last value.
                if (_split.Length == 2)
                {
                    _params[_split[0]] = _split[1];
                }
            }
            return _params;
        }
    }

    /// <summary>
    /// Helper class for our complimentary editor inspector, which parses an enum
    /// and offers it as a selectable choice in the unity inspector. Does not
    /// add any functionality in production code.
    /// 
    /// Use as an attribute to fields something like this:
    /// 
    /// [ValentineChoiceItemAttribute(Materials.Namebadge)] 
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property,
        AllowMultiple = true)]
    public class ValentineChoiceItemAttribute : Attribute
    {
        /// <summary>
        /// Used only for the editor's selectable choices, as the summary above describes.
        /// </summary>
        public object Value { get; private set; }

        public ValentineChoiceItemAttribute(object _choiceValue)
        {
            Value = _choiceValue;
        }
    }    
}
