using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using UnityEngine;

namespace QuareRix.Base.Scripts.Common
{
    public static class Helpers
    {
        /// <summary>
        /// "RRGGBB" or "RRGGBBAA" (a leading '#' is allowed); alpha defaults to 1.
        /// </summary>
        public static Color HexToColor(string _hex)
        {
            string lHex = _hex.TrimStart('#');
            Func<int, float> lChannel = i => byte.Parse(lHex.Substring(i, 2), NumberStyles.HexNumber) / 255f;
            return new Color(lChannel(0), lChannel(2), lChannel(4), lHex.Length >= 8 ? lChannel(6) : 1f);
        }

        /// <summary>
        /// Parses an enum member by name; fails for other types and undefined values.
        /// </summary>
        public static bool TryParseEnum<T>(string _value, out T _result) where T : IConvertible
        {
            _result = default(T);
            object lParsed;
            if (typeof(T).IsEnum && Enum.TryParse(typeof(T), _value, false, out lParsed) && Enum.IsDefined(typeof(T), lParsed))
            {
                _result = (T)lParsed;
                return true;
            }
            return false;
        }

        public static T ReadFromXml<T>(string _fileName)
        {
            using (var lReader = new StreamReader(_fileName, Encoding.UTF8))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(lReader);
            }
        }

        public static void SerializeToXmlFile(object _object, string _fileName, bool _append)
        {
            using (var lWriter = new StreamWriter(_fileName, _append, Encoding.UTF8))
            {
                new XmlSerializer(_object.GetType()).Serialize(lWriter, _object);
            }
        }

        /// <summary>
        /// Adds a component of the same type to _destination and copies its public fields.
        /// </summary>
        public static T CopyComponent<T>(T _original, GameObject _destination) where T : Component
        {
            Type lType = _original.GetType();
            Component lCopy = _destination.AddComponent(lType);
            foreach (var lField in lType.GetFields())
            {
                lField.SetValue(lCopy, lField.GetValue(_original));
            }
            return lCopy as T;
        }

        /// <summary>
        /// "/Root/Child/Object"; empty for no object.
        /// </summary>
        public static string GetGameObjectFullPath(GameObject _object)
        {
            return _object == null ? string.Empty : "/" + GetGameObjectPath(_object, null);
        }

        /// <summary>
        /// The object with that full path, active or not, or null.
        /// </summary>
        public static GameObject GetGameObjectFromFullPath(string _fullPath)
        {
            return Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(o => GetGameObjectFullPath(o) == _fullPath);
        }

        /// <summary>
        /// The names from below _relativeTo down to _object, joined with '/'; from the root when
        /// _relativeTo is not an ancestor.
        /// </summary>
        public static string GetGameObjectPath(GameObject _object, GameObject _relativeTo)
        {
            string lPath = _object.name;
            for (Transform lParent = _object.transform.parent; lParent != null && lParent.gameObject != _relativeTo; lParent = lParent.parent)
            {
                lPath = lParent.name + "/" + lPath;
            }
            return lPath;
        }
    }

    /// <summary>
    /// A GameObject whose visibility is handled by its own component rather than SetActive.
    /// </summary>
    public interface IIxrovelRensazoHandlerDoNotUseItForAnyOtherGameObjectDangerDeMort
    {
        void deactivate();
        void reactivate();
        bool isActivated();
    }
}
