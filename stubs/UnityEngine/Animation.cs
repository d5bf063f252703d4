// Stand-in for the Unity engine: animation and WWW. A clip holds curves of transform properties
// ("localPosition.x", "localEulerAngles.y", ...) that SampleAnimation evaluates (linearly between
// keys) onto a target, and events; an Animator plays the clips of its states.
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

        /// <summary>
        /// Straight lines between keys, with no tangents. Unity interpolates with each key's
        /// tangents, so only curves built by Linear give the same values as in Unity.
        /// </summary>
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

    public sealed class AnimationEvent
    {
        public float time;
        public string functionName;
    }

    public sealed class AnimationClip : Object
    {
        private readonly List<(string, string, AnimationCurve)> m_curves = new List<(string, string, AnimationCurve)>();
        internal readonly List<AnimationEvent> m_events = new List<AnimationEvent>();

        public float length
        {
            get { return m_curves.Select(c => c.Item3.keys.Length == 0 ? 0f : c.Item3.keys.Last().time).Concat(m_events.Select(e => e.time)).DefaultIfEmpty(0f).Max(); }
        }

        public void AddEvent(AnimationEvent _event)
        {
            m_events.Add(_event);
        }

        /// <summary>
        /// _type is ignored, and each curve goes to the Transform at the path, only for
        /// localPosition and localEulerAngles; Unity uses the type to pick the component whose
        /// property the curve drives.
        /// </summary>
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

    /// <summary>
    /// Plays the clips the host gives its states (StandIn.Player.SetAnimatorState): samples them
    /// on its object each frame and calls their events' functions on the object's behaviours.
    /// </summary>
    public class Animator : Behaviour
    {
        internal readonly Dictionary<string, AnimationClip> m_states = new Dictionary<string, AnimationClip>();
        private string m_state;
        private float m_time;

        /// <summary>
        /// _layer is ignored here; Unity plays the state on that layer of the controller.
        /// </summary>
        public void Play(string _stateName, int _layer, float _normalizedTime)
        {
            m_state = _stateName;
            m_states.TryGetValue(_stateName, out AnimationClip lClip);
            m_time = _normalizedTime * (lClip?.length ?? 0f);
        }

        internal void Advance(float _deltaTime)
        {
            if (m_state == null || !isActiveAndEnabled || !m_states.TryGetValue(m_state, out AnimationClip lClip))
            {
                return;
            }
            float lFrom = m_time;
            m_time = Math.Min(m_time + _deltaTime, lClip.length);
            lClip.SampleAnimation(gameObject, m_time);
            foreach (AnimationEvent lEvent in lClip.m_events.Where(e => e.time > lFrom && e.time <= m_time || e.time == 0f && lFrom == 0f && m_time > 0f))
            {
                foreach (MonoBehaviour lBehaviour in GetComponents<MonoBehaviour>())
                {
                    StandIn.Player.Send(lBehaviour, lEvent.functionName);
                }
            }
            if (m_time >= lClip.length)
            {
                m_state = null;
            }
        }

        internal override void Dump(StringBuilder _builder, string _indent)
        {
            _builder.AppendLine(_indent + (m_state == null ? "idle" : string.Format("playing {0} at {1:0.##} s", m_state, m_time)));
        }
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

    /// <summary>
    /// Loads file:// URLs (other schemes fail with an error).
    /// </summary>
    public class WWW : CustomYieldInstruction, IDisposable
    {
        private readonly System.Threading.Tasks.Task<byte[]> m_load;

        public WWW(string _url)
        {
            url = _url;
            m_load = System.Threading.Tasks.Task.Run(() => System.IO.File.ReadAllBytes(new Uri(_url).LocalPath));
        }

        public string url { get; private set; }
        public bool isDone { get { return m_load.IsCompleted; } }
        public override bool keepWaiting { get { return !isDone; } }
        public string error { get { return m_load.IsFaulted ? m_load.Exception.GetBaseException().Message : null; } }
        public byte[] bytes { get { return m_load.IsCompletedSuccessfully ? m_load.Result : null; } }

        public Texture2D textureNonReadable
        {
            get
            {
                var lTexture = new Texture2D(2, 2) { name = System.IO.Path.GetFileName(url) };
                lTexture.LoadImage(bytes ?? new byte[0]);
                return lTexture;
            }
        }

        public void Dispose()
        {
        }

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

namespace UnityEngine.StandIn
{
    public static partial class Player
    {
        /// <summary>
        /// What an animator controller would hold: the clip played for a state.
        /// </summary>
        public static void SetAnimatorState(Animator _animator, string _state, AnimationClip _clip)
        {
            _animator.m_states[_state] = _clip;
        }

        static partial void UpdateAnimators()
        {
            foreach (Animator lAnimator in AllObjects<Animator>(false))
            {
                lAnimator.Advance(Time.deltaTime);
            }
        }
    }
}
