// Stand-in for the Unity engine: Time, Input, Debug, Application, Screen, Cursor, Resources and the
// coroutine yield instructions. Values are kept as given; the frame loop (StandIn/Player.cs) drives them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }

        public static float realtimeSinceStartup
        {
            // When Player.FrameTime is set, this gives the sum of the unscaled frame steps rather
            // than the wall-clock time that Unity returns.
            get { return Player.RealtimeSinceStartup; }
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Plus = 43, Minus = 45,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        PageUp = 280, PageDown, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    public static class Input
    {
        internal class Frame
        {
            public string m_chars = string.Empty;
            public readonly List<KeyCode> m_press = new List<KeyCode>();
            public readonly List<KeyCode> m_hold = new List<KeyCode>();
            public readonly List<KeyCode> m_release = new List<KeyCode>();
        }

        internal static readonly Queue<Frame> s_queue = new Queue<Frame>();
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_pressedOnly = new HashSet<KeyCode>();

        public static string inputString { get; private set; } = string.Empty;

        public static bool GetKey(KeyCode _key) { return s_held.Contains(_key); }
        public static bool GetKeyDown(KeyCode _key) { return s_down.Contains(_key); }

        /// <summary>
        /// The key that a typed character presses, as on a keyboard.
        /// </summary>
        internal static KeyCode KeyOf(char _char)
        {
            char lLower = char.ToLowerInvariant(_char);
            if (lLower >= 'a' && lLower <= 'z') return KeyCode.A + (lLower - 'a');
            if (_char >= '0' && _char <= '9') return KeyCode.Alpha0 + (_char - '0');
            return _char == ' ' ? KeyCode.Space : _char == '+' ? KeyCode.Plus : _char == '-' ? KeyCode.Minus : KeyCode.None;
        }

        internal static void BeginFrame()
        {
            s_down.Clear();
            s_held.ExceptWith(s_pressedOnly);
            s_pressedOnly.Clear();
            inputString = string.Empty;
            if (s_queue.Count == 0)
            {
                return;
            }
            Frame lFrame = s_queue.Dequeue();
            s_held.ExceptWith(lFrame.m_release);
            foreach (KeyCode lKey in lFrame.m_hold.Where(s_held.Add))
            {
                s_down.Add(lKey);
            }
            foreach (KeyCode lKey in lFrame.m_press.Concat(lFrame.m_chars.Select(KeyOf)).Where(k => k != KeyCode.None))
            {
                if (s_held.Add(lKey))
                {
                    s_pressedOnly.Add(lKey);
                }
                s_down.Add(lKey);
            }
            inputString = lFrame.m_chars;
        }

        internal static void Reset()
        {
            s_queue.Clear();
            s_held.Clear();
            s_down.Clear();
            s_pressedOnly.Clear();
            inputString = string.Empty;
        }
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    /// <summary>
    /// Each message is one line on standard output, from any thread.
    /// </summary>
    public static class Debug
    {
        private static void Write(LogType _type, string _message)
        {
            Player.Log(_type, _message);
        }

        public static void Log(object _message) { Write(LogType.Log, _message?.ToString() ?? "Null"); }
        public static void LogFormat(string _format, params object[] _args) { Write(LogType.Log, string.Format(_format, _args)); }
        public static void LogWarning(object _message) { Write(LogType.Warning, _message?.ToString() ?? "Null"); }
        public static void LogWarningFormat(string _format, params object[] _args) { Write(LogType.Warning, string.Format(_format, _args)); }
        public static void LogError(object _message) { Write(LogType.Error, _message?.ToString() ?? "Null"); }
        public static void LogErrorFormat(string _format, params object[] _args) { Write(LogType.Error, string.Format(_format, _args)); }

        public static void LogException(Exception _exception)
        {
            Write(LogType.Exception, _exception.GetType().FullName + ": " + _exception.Message + " " + _exception.StackTrace);
        }
    }

    public static class Application
    {
        private static string s_dataPath;

        /// <summary>
        /// "&lt;working directory&gt;/Player_Data", as a built player's data folder, unless the host sets one.
        /// </summary>
        public static string dataPath
        {
            get { return s_dataPath ?? Path.Combine(Directory.GetCurrentDirectory(), "Player_Data").Replace('\\', '/'); }
            internal set { s_dataPath = value; }
        }

        public static string streamingAssetsPath { get { return dataPath + "/StreamingAssets"; } }
        public static bool isPlaying { get { return true; } }
        public static int targetFrameRate { get; set; } = -1;

        public static void Quit()
        {
            Player.QuitRequested = true;
        }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1280;
        public static int height { get; internal set; } = 720;
        public static bool fullScreen { get; set; } = true;

        /// <summary>
        /// Width, height and the full-screen flag change at once. Unity applies a resolution switch
        /// only after the current frame has finished.
        /// </summary>
        public static void SetResolution(int _width, int _height, bool _fullscreen)
        {
            width = _width;
            height = _height;
            fullScreen = _fullscreen;
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class Resources
    {
        /// <summary>
        /// Every object of the type, inactive ones and assets included.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Player.AllObjects<T>(true).ToArray();
        }

        public static Object[] FindObjectsOfTypeAll(Type _type)
        {
            return Player.AllObjects<Object>(true).Where(_type.IsInstanceOfType).ToArray();
        }

        public static T GetBuiltinResource<T>(string _path) where T : Object, new()
        {
            // Builds a new, empty object of the type whose only set field is the name taken from
            // the path. Unity returns the built-in asset itself, with its contents.
            return new T { name = System.IO.Path.GetFileNameWithoutExtension(_path) };
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            // Frees nothing and returns an operation that is already done. Unity unloads
            // unreferenced assets asynchronously.
            return new AsyncOperation { isDone = true };
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float _seconds)
        {
            m_seconds = _seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_predicate;

        public WaitUntil(Func<bool> _predicate)
        {
            m_predicate = _predicate;
        }

        public override bool keepWaiting { get { return !m_predicate(); } }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        /// <summary>
        /// Only ever 0 or 1. Unity reports the fraction done while an operation runs.
        /// </summary>
        public float progress { get { return isDone ? 1f : 0f; } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal int m_waitFrame;
        internal int m_waitPhase;
        internal float m_waitUntil;
        internal bool m_done;
    }
}

namespace UnityEngine.Networking
{
    /// <summary>
    /// src/ only imports this namespace; nothing in it is called.
    /// </summary>
    public class UnityWebRequest
    {
    }
}
