/*
 * Defines the XML model for a shader-morph setup. The root "shadermorph" element holds default
 * fade textures and a "states" list of StateInfo entries, each tied to a scene GameObject and
 * carrying fade textures and start and end animations made of CustomAnimation value ranges. Scene
 * objects and textures are written as names or paths through string properties. On read, the
 * setters resolve those names to live objects with Resources.FindObjectsOfTypeAll. The lookups
 * only find objects already loaded, so deserializing before the scene and textures exist leaves
 * the references null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using QuareRix.Base.Scripts.Common;
using System.Linq;
using Object = System.Object;

namespace QuareRix.ShaderMorph
{
    public class ShaderMorphHandler
    {
        /// <summary>
        /// Describes one animated value: a target path relative to the state's object, a property
        /// type and path, and the float range it runs over.
        /// </summary>
        [Serializable]
        [XmlType("customanimation")]
        public class CustomAnimation
        {
            public string m_targetRelativePath;
            /// <summary>
            /// The two attributes carry the assembly-qualified names of Transform and Material as
            /// the listed values for m_propertyType.
            /// </summary>
            [ValentineChoiceItem("UnityEngine.Transform, UnityEngine")]
            [ValentineChoiceItem("UnityEngine.Material, UnityEngine")]
            public string m_propertyType;
            public string m_propertyPath;
            public float m_startValue;
            public float m_endValue;
        }

        /// <summary>
        /// Groups animations under an enable flag and a duration; StateInfo holds one of these for
        /// the start and one for the end.
        /// </summary>
        [Serializable]
        public class ShaderMorphAnimation
        {
            public bool m_enabled;
            public float m_duration;
            public CustomAnimation[] m_animations;
        }

        /// <summary>
        /// The string properties below are the serialized form. The [XmlIgnore] fields are the
        /// resolved objects the rest of the code reads.
        /// </summary>
        [Serializable]
        [XmlType("stateinfo")]
        public class StateInfo : Assets.Scripts.ShaderMorph.IValentineElement
        {
            [XmlElement("gameobject")]
            public string m_gameObjectName
            {
                get
                {
                    return Helpers.GetGameObjectFullPath(m_gameObject);
                }
                set
                {
                    // An empty or null path clears the reference, which round-trips with a null
                    // object.
                    if (string.IsNullOrEmpty(value))
                    {
                        m_gameObject = null;
                    }
                    else
                    {
                        // A leading '/' marks a full hierarchy path handed to
                        // Helpers.GetGameObjectFromFullPath.
                        if (value.FirstOrDefault() == '/')
                        {
                            m_gameObject = Helpers.GetGameObjectFromFullPath(value);
                        }
                        else
                        {
                            // "Parent/Child" matches the first loaded GameObject named Child whose
                            // direct parent is named Parent, inactive objects included. Any other
                            // number of segments leaves m_gameObject as it was.
                            var lPath = value.Split('/');
                            // Only manage a folder depth of 2 for the moment
                            if (lPath.Length == 2)
                            {
                                m_gameObject =
                                    Resources.FindObjectsOfTypeAll(typeof(GameObject)).FirstOrDefault(o =>
                                        o is GameObject lGameObject && o.name == lPath[lPath.Length - 1] && lGameObject.transform != null 
                                        && lGameObject.transform.parent != null && lGameObject.transform.parent.name == lPath[lPath.Length-2]) as GameObject;
                            }
                        }

                    }
                }
            }

            [XmlAttribute("ignore")]
            public bool m_ignore;
            [XmlAttribute("deactivatepreviousstateimmediately")]
            public bool m_deactivatePreviousStateImmediately;
            [XmlAttribute("donothidepreviousontimeout")]
            public bool m_doNotHidePreviousOnTimeOut;
            [XmlElement("displayduration")]
            public float m_displayDuration;
            [XmlElement("waitbeforetextureplay")]
            public float m_waitBeforeFadeTexturePlay;

            /// <summary>
            /// The getter writes "" for a missing texture, and the setter turns "" back into null.
            /// Otherwise the setter takes the first loaded Texture with that exact name, or null
            /// when none matches.
            /// </summary>
            [XmlElement("fadeintexture")]
            public string m_fadeInTextureName
            {
                get
                {
                    if (m_fadeInTexture == null)
                        return string.Empty;
                    return m_fadeInTexture.name;
                }
                set
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        m_fadeInTexture = null;
                    }
                    else
                    {
                        m_fadeInTexture =
                            Resources.FindObjectsOfTypeAll(typeof(Texture)).FirstOrDefault(o =>
                                o is Texture && o.name == value) as Texture;
                    }
                }
            }
            [XmlElement("invertfadeintexture")]
            public bool m_invertFadeInTexture;
            [XmlElement("fadeouttexture")]
            public string m_fadeOutTextureName
            {
                get
                {
                    if (m_fadeOutTexture == null)
                        return string.Empty;
                    return m_fadeOutTexture.name;
                }
                set
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        m_fadeOutTexture = null;
                    }
                    else
                    {
                        m_fadeOutTexture =
                            Resources.FindObjectsOfTypeAll(typeof(Texture)).FirstOrDefault(o =>
                                o is Texture && o.name == value) as Texture;
                    }
                }
            }
            [XmlElement("invertfadeouttexture")]
            public bool m_invertFadeOutTexture;
            [XmlIgnore]
            public Texture m_fadeInTexture;
            [XmlIgnore]
            public Texture m_fadeOutTexture;

            string Assets.Scripts.ShaderMorph.IValentineElement.Name {
                get
                {
                    if (m_gameObject == null)
                        return string.Empty;
                    // Name is the path relative to the object's parent; a top-level object gives
                    // its own name.
                    return Helpers.GetGameObjectPath(m_gameObject, m_gameObject.transform.parent != null ? m_gameObject.transform.parent.gameObject : null);
                } }
            [XmlIgnore]
            public GameObject m_gameObject;

            public ShaderMorphAnimation m_startAnimation;
            public ShaderMorphAnimation m_endAnimation;

            /// <summary>
            /// Inverse of m_ignore; an ignored state reports itself disabled.
            /// </summary>
            public bool Enabled { get { return !m_ignore; } }
        }

        [Serializable]
        [XmlRoot(ElementName = "shadermorph")]
        [XmlType("shadermorph")]
        public class XmlSerializableShaderMorph
        {
            /// <summary>
            /// Not serialized; it gives an array view of m_states. The getter copies into a new
            /// array on each call, so writes to the array do not reach m_states, and it returns
            /// null when m_states is null.
            /// </summary>
            [XmlIgnore]
            public StateInfo[] States
            {
                get
                {
                    StateInfo[] lResult = null;
                    if (m_states != null)
                    {
                        lResult = new StateInfo[m_states.Count];
                        for (int i = 0; i < m_states.Count; i++)
                        {
                            lResult[i] = m_states[i];
                        }
                    }
                    return lResult;
                }
                // Replaces m_states with a new list holding the same StateInfo instances; a null
                // value throws inside foreach.
                set
                {
                    m_states = new List<StateInfo>();
                    foreach (StateInfo _state in value)
                    {
                        m_states.Add(_state);
                    }
                }
            }

            /// <summary>
            /// Same name-based lookup as the per-state fade textures, for the defaults.
            /// </summary>
            [XmlElement("defaultfadeintexture")]
            public string m_defaultFadeInTextureName
            {
                get
                {
                    if (m_defaultFadeInTexture == null)
                        return string.Empty;
                    return m_defaultFadeInTexture.name;
                }
                set
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        m_defaultFadeInTexture = null;
                    }
                    else
                    {
                        m_defaultFadeInTexture =
                            Resources.FindObjectsOfTypeAll(typeof(Texture)).FirstOrDefault(o =>
                                o is Texture && o.name == value) as Texture;
                    }
                }
            }

            [XmlElement("defaultfadeouttexture")]
            public string m_defaultFadeOutTextureName
            {
                get
                {
                    if (m_defaultFadeOutTexture == null)
                        return string.Empty;
                    return m_defaultFadeOutTexture.name;
                }
                set
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        m_defaultFadeOutTexture = null;
                    }
                    else
                    {
                        m_defaultFadeOutTexture =
                            Resources.FindObjectsOfTypeAll(typeof(Texture)).FirstOrDefault(o =>
                                o is Texture && o.name == value) as Texture;
                    }
                }
            }

            [XmlIgnore]
            public Texture m_defaultFadeInTexture;
            [XmlIgnore]
            public Texture m_defaultFadeOutTexture;

            /// <summary>
            /// The actual serialized list, written as &lt;states&gt; containing &lt;stateinfo&gt;
            /// items.
            /// </summary>
            [XmlArray("states")]
            public List<StateInfo> m_states;
        }

    }
}
