// Stand-in for the Unity engine: JsonUtility, for the public fields of plain values (numbers,
// strings, booleans), as Unity's serializer writes them.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static FieldInfo[] Fields(Type _type)
        {
            return _type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => f.IsPublic || f.IsDefined(typeof(SerializeField))).ToArray();
        }

        public static string ToJson(object _object)
        {
            // Values go through System.Text.Json, which skips fields by default, so a Vector3
            // field gives {} here, while Unity writes its x, y and z.
            return "{" + string.Join(",", Fields(_object.GetType()).Select(f => JsonSerializer.Serialize(f.Name) + ":" + Value(f.GetValue(_object)))) + "}";
        }

        private static string Value(object _value)
        {
            return _value is float lFloat ? lFloat.ToString("R", CultureInfo.InvariantCulture) : JsonSerializer.Serialize(_value);
        }

        public static T FromJson<T>(string _json)
        {
            object lResult = Activator.CreateInstance(typeof(T));
            using (JsonDocument lDocument = JsonDocument.Parse(_json))
            {
                foreach (FieldInfo lField in Fields(typeof(T)))
                {
                    if (lDocument.RootElement.TryGetProperty(lField.Name, out JsonElement lValue))
                    {
                        lField.SetValue(lResult, lValue.Deserialize(lField.FieldType));
                    }
                }
            }
            return (T)lResult;
        }
    }
}
