// Stand-in for the Unity engine: IMGUI (GUILayout), displays, lights, render settings and
// reflection probes. Nothing is drawn: each frame's controls are recorded for the text dump; a
// control returns its value unchanged unless the host clicks it (or sets its text or value).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal readonly bool m_expandWidth;

        internal GUILayoutOption(bool _expandWidth)
        {
            m_expandWidth = _expandWidth;
        }
    }

    /// <summary>
    /// A control is addressed by its text; text fields, sliders and buttons such as "+" by the
    /// label before them and their kind ("Gain: text", "Gain: slider", "Gain: +"); "#2" picks the
    /// second of that name in the frame.
    /// </summary>
    public static class GUILayout
    {
        internal class Control
        {
            public string m_kind;
            public string m_name;
            public string m_value;
            public int m_depth;
        }

        internal static List<Control> s_controls = new List<Control>();
        internal static List<Control> s_lastFrame = new List<Control>();
        internal static readonly Dictionary<string, string> s_pending = new Dictionary<string, string>();
        private static string s_lastLabel;
        private static int s_depth;

        internal static void BeginFrame()
        {
            s_controls = new List<Control>();
            s_lastLabel = null;
            s_depth = 0;
        }

        internal static void EndFrame()
        {
            s_lastFrame = s_controls;
            s_pending.Clear();
        }

        /// <summary>
        /// Records the control; the host's pending input for it, if any.
        /// </summary>
        private static string Record(string _kind, string _text, string _value)
        {
            string lName = s_lastLabel == null || _kind == "label" || _text.Any(char.IsLetterOrDigit) && _kind != "textfield" && _kind != "slider" ? _text : s_lastLabel + " " + _text;
            int lOccurrence = s_controls.Count(c => c.m_name == lName) + 1;
            s_controls.Add(new Control { m_kind = _kind, m_name = lName, m_value = _value, m_depth = s_depth });
            string lKey = lOccurrence == 1 && s_pending.ContainsKey(lName) ? lName : lName + " #" + lOccurrence;
            if (s_pending.TryGetValue(lKey, out string lInput))
            {
                s_pending.Remove(lKey);
                return lInput;
            }
            return null;
        }

        public static GUILayoutOption ExpandWidth(bool _expand) { return new GUILayoutOption(_expand); }
        public static void BeginVertical(params GUILayoutOption[] _options) { s_depth++; }
        public static void EndVertical() { s_depth = System.Math.Max(0, s_depth - 1); }
        public static void BeginHorizontal(params GUILayoutOption[] _options) { s_depth++; }
        public static void EndHorizontal() { s_depth = System.Math.Max(0, s_depth - 1); }

        public static void Label(string _text, params GUILayoutOption[] _options)
        {
            Record("label", _text, null);
            s_lastLabel = _text;
        }

        public static bool Button(string _text, params GUILayoutOption[] _options)
        {
            return Record("button", _text, null) != null;
        }

        public static string TextField(string _text, params GUILayoutOption[] _options)
        {
            return Record("textfield", "text", _text) ?? _text;
        }

        public static bool Toggle(bool _value, string _text, params GUILayoutOption[] _options)
        {
            return Record("toggle", _text, _value ? "on" : "off") != null ? !_value : _value;
        }

        /// <summary>
        /// The value as given (not clamped) unless the host moves the slider.
        /// </summary>
        public static float HorizontalSlider(float _value, float _leftValue, float _rightValue, params GUILayoutOption[] _options)
        {
            string lInput = Record("slider", "slider", _value.ToString("0.####", CultureInfo.InvariantCulture));
            return lInput == null ? _value : Mathf.Clamp(float.Parse(lInput, CultureInfo.InvariantCulture), _leftValue, _rightValue);
        }
    }

    public sealed class Display
    {
        internal static Display[] s_displays = { new Display() };

        public static Display[] displays { get { return s_displays; } }
        public static Display main { get { return s_displays[0]; } }
        public bool active { get; private set; }

        public void Activate()
        {
            active = true;
        }
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public LightType type { get; set; } = LightType.Point;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
    }

    public sealed class ReflectionProbe : Behaviour
    {
    }
}

namespace UnityEngine.StandIn
{
    public static partial class Player
    {
        /// <summary>
        /// How many displays are connected (1 unless the host says otherwise).
        /// </summary>
        public static int DisplayCount
        {
            get { return Display.s_displays.Length; }
            set { Display.s_displays = Enumerable.Range(0, value).Select(i => new Display()).ToArray(); }
        }

        /// <summary>
        /// Clicks a button or toggle in the next frame's IMGUI, by name (see GUILayout); a click
        /// that no control of that frame takes is dropped.
        /// </summary>
        public static void Click(string _name)
        {
            GUILayout.s_pending[_name] = "click";
        }

        /// <summary>
        /// Sets what a text field or slider returns in the next frame's IMGUI, by name.
        /// </summary>
        public static void SetValue(string _name, string _value)
        {
            GUILayout.s_pending[_name] = _value;
        }

        static partial void DrawGui()
        {
            GUILayout.BeginFrame();
            SendToAll("OnGUI", b => b.m_started && b.isActiveAndEnabled);
            GUILayout.EndFrame();
        }

        static partial void DumpScreen(StringBuilder _builder)
        {
            _builder.AppendLine("displays " + string.Join(", ", Display.s_displays.Select((d, i) => i + (d.active ? " active" : " inactive"))));
            foreach (GUILayout.Control lControl in GUILayout.s_lastFrame)
            {
                _builder.AppendLine(string.Format("gui {0}{1} \"{2}\"{3}", new string(' ', lControl.m_depth), lControl.m_kind, lControl.m_name, lControl.m_value == null ? "" : " = " + lControl.m_value));
            }
        }

        static partial void ResetDevices()
        {
            DisplayCount = 1;
            WebCamDevices = new string[0];
            s_pointed = null;
            GUILayout.s_pending.Clear();
            GUILayout.s_lastFrame.Clear();
            RenderSettings.ambientLight = new Color(0.2f, 0.2f, 0.2f, 1f);
        }
    }
}
