// Stand-in for the Unity engine: animation. A clip holds curves of transform properties
// ("localPosition.x", "localEulerAngles.y", ...) that SampleAnimation evaluates (linearly between
// keys) onto a target; an Animator keeps the state it is told to play.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float _time, float _value)
        {
            time = _time;
            value = _value;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] _keys)
        {
            keys = _keys.OrderBy(k => k.time).ToArray();
        }

        public static AnimationCurve Linear(float _timeStart, float _valueStart, float _timeEnd, float _valueEnd)
        {
            return new AnimationCurve(new Keyframe(_timeStart, _valueStart), new Keyframe(_timeEnd, _valueEnd));
        }

        public float Evaluate(float _time)
        {
            if (keys.Length == 0) return 0f;
            if (_time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                if (_time <= keys[i].time)
                {
                    float t = (_time - keys[i - 1].time) / (keys[i].time - keys[i - 1].time);
                    return keys[i - 1].value + (keys[i].value - keys[i - 1].value) * t;
                }
            }
            return keys[keys.Length - 1].value;
        }
    }

    public sealed class AnimationClip : Object
    {
        private readonly List<(string, string, AnimationCurve)> m_curves = new List<(string, string, AnimationCurve)>();

        public float length { get { return m_curves.Count == 0 ? 0f : m_curves.Max(c => c.Item3.keys.Length == 0 ? 0f : c.Item3.keys.Last().time); } }

        public void SetCurve(string _relativePath, Type _type, string _propertyName, AnimationCurve _curve)
        {
            m_curves.Add((_relativePath, _propertyName, _curve));
        }

        public void SampleAnimation(GameObject _target, float _time)
        {
            foreach (var (lPath, lProperty, lCurve) in m_curves)
            {
                Transform lTransform = string.IsNullOrEmpty(lPath) ? _target.transform : _target.transform.Find(lPath);
                if (lTransform == null)
                {
                    continue;
                }
                string[] lParts = lProperty.Split('.');
                int lAxis = "xyz".IndexOf(lParts[1][0]);
                if (lParts[0] == "localPosition")
                {
                    Vector3 lValue = lTransform.localPosition;
                    lValue[lAxis] = lCurve.Evaluate(_time);
                    lTransform.localPosition = lValue;
                }
                else if (lParts[0] == "localEulerAngles")
                {
                    Vector3 lValue = lTransform.localEulerAngles;
                    lValue[lAxis] = lCurve.Evaluate(_time);
                    lTransform.localEulerAngles = lValue;
                }
            }
        }
    }

    public class Animator : Behaviour
    {
    }

    public sealed class LightProbes : Object
    {
        public Rendering.SphericalHarmonicsL2[] bakedProbes { get; set; }
        public int count { get { return bakedProbes?.Length ?? 0; } }
    }

    /// <summary>
    /// No baked lighting here: lightProbes stays null unless the host sets it.
    /// </summary>
    public static class LightmapSettings
    {
        public static LightProbes lightProbes { get; set; }
    }

    public class WWW
    {
        /// <summary>
        /// %XX escapes and '+' decoded.
        /// </summary>
        public static string UnEscapeURL(string _url)
        {
            return Uri.UnescapeDataString(_url.Replace('+', ' '));
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct SphericalHarmonicsL2
    {
        private float[] m_coefficients;

        public void Clear()
        {
            m_coefficients = new float[27];
        }
    }
}
