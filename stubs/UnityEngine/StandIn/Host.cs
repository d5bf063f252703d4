// Stand-in for the Unity engine, host side (used by example/ and tests/ only): the keyboard and the
// text dump of the world (what the screen would show).
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// Each call is the input of one coming frame.
    /// </summary>
    public static class Keyboard
    {
        private static Input.Frame Enqueue()
        {
            var lFrame = new Input.Frame();
            Input.s_queue.Enqueue(lFrame);
            return lFrame;
        }

        public static void Type(string _text)
        {
            Enqueue().m_chars = _text;
        }

        public static void Hold(KeyCode _key)
        {
            Enqueue().m_hold.Add(_key);
        }

        public static void Release(KeyCode _key)
        {
            Enqueue().m_release.Add(_key);
        }

        /// <summary>
        /// A line of text typed in one frame; "{F8}" presses a key, "{Hold LeftControl}" and
        /// "{Release LeftControl}" hold and release one.
        /// </summary>
        public static void Line(string _line)
        {
            Input.Frame lFrame = Enqueue();
            var lChars = new StringBuilder();
            foreach (Match lMatch in Regex.Matches(_line, @"\{(?:(Hold|Release) )?(\w+)\}|[\s\S]"))
            {
                KeyCode lKey;
                if (lMatch.Groups[2].Success && Enum.TryParse(lMatch.Groups[2].Value, true, out lKey))
                {
                    (lMatch.Groups[1].Value == "Hold" ? lFrame.m_hold : lMatch.Groups[1].Value == "Release" ? lFrame.m_release : lFrame.m_press).Add(lKey);
                }
                else
                {
                    lChars.Append(lMatch.Value);
                }
            }
            lFrame.m_chars = lChars.ToString();
        }
    }

    public static partial class Player
    {
        internal static string Format(Vector3 _v)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.####}, {1:0.####}, {2:0.####})", _v.x + 0f, _v.y + 0f, _v.z + 0f);
        }

        /// <summary>
        /// The world as text: each object's path, active flag, local and world pose, its components
        /// and what they show.
        /// </summary>
        public static string Dump()
        {
            var lBuilder = new StringBuilder();
            lBuilder.AppendLine(string.Format(CultureInfo.InvariantCulture, "frame {0} time {1:0.###} s, target frame rate {2}, screen {3}x{4}{5}",
                Time.frameCount, Time.time, Application.targetFrameRate, Screen.width, Screen.height, Screen.fullScreen ? " full screen" : ""));
            foreach (SceneData lScene in LoadedScenes.Concat(new[] { DontDestroyOnLoadScene }))
            {
                GameObject[] lRoots = new Scene(lScene).GetRootGameObjects();
                if (lScene != DontDestroyOnLoadScene || lRoots.Length > 0)
                {
                    lBuilder.AppendLine("scene " + lScene.m_name + (lScene == ActiveScene ? " (active)" : ""));
                    foreach (GameObject lRoot in lRoots)
                    {
                        Dump(lBuilder, lRoot, "");
                    }
                }
            }
            DumpScreen(lBuilder);
            return lBuilder.ToString();
        }

        static partial void DumpScreen(StringBuilder _builder);

        private static void Dump(StringBuilder _builder, GameObject _object, string _parentPath)
        {
            string lPath = _parentPath + "/" + _object.name;
            Transform t = _object.transform;
            _builder.AppendLine(string.Format("{0} [{1}] local pos {2} rot {3} scale {4} | world pos {5} rot {6} scale {7}",
                lPath, _object.activeSelf ? (_object.activeInHierarchy ? "active" : "active, parent inactive") : "inactive",
                Format(t.localPosition), Format(t.localEulerAngles), Format(t.localScale), Format(t.position), Format(t.eulerAngles), Format(t.lossyScale)));
            foreach (Component lComponent in _object.m_components.Where(c => !(c is Transform) && !c.m_destroyed))
            {
                _builder.AppendLine("    " + lComponent.GetType().Name + (lComponent is Behaviour lBehaviour && !lBehaviour.enabled ? " (disabled)" : ""));
                lComponent.Dump(_builder, "      ");
            }
            foreach (Transform lChild in t.m_children.ToArray())
            {
                Dump(_builder, lChild.gameObject, lPath);
            }
        }
    }
}
