// Stand-in for the Unity engine: webcams (the host sets the device names; frames are blank),
// UI event triggers (the host points at objects) and the plain value types src/ declares.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public struct WebCamDevice
    {
        public string name { get; internal set; }
    }

    /// <summary>
    /// A device's texture; it plays blank frames of the requested size.
    /// </summary>
    public class WebCamTexture : Texture
    {
        internal static string[] s_devices = new string[0];

        public WebCamTexture() : this(string.Empty, 0, 0, 0) { }
        public WebCamTexture(int _width, int _height) : this(string.Empty, _width, _height, 0) { }
        public WebCamTexture(int _width, int _height, int _fps) : this(string.Empty, _width, _height, _fps) { }
        public WebCamTexture(string _deviceName) : this(_deviceName, 0, 0, 0) { }
        public WebCamTexture(string _deviceName, int _width, int _height) : this(_deviceName, _width, _height, 0) { }

        /// <summary>
        /// _fps is ignored in this stub; Unity keeps it as the texture's requestedFPS.
        /// </summary>
        public WebCamTexture(string _deviceName, int _width, int _height, int _fps)
        {
            deviceName = string.IsNullOrEmpty(_deviceName) ? s_devices.FirstOrDefault() ?? string.Empty : _deviceName;
            name = "webcam " + deviceName;
            Resize(_width > 0 ? _width : 640, _height > 0 ? _height : 480);
        }

        public static WebCamDevice[] devices { get { return s_devices.Select(n => new WebCamDevice { name = n }).ToArray(); } }
        public string deviceName { get; private set; }
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = s_devices.Contains(deviceName);
        }

        public void Stop()
        {
            isPlaying = false;
        }

        internal override string Describe()
        {
            return base.Describe() + (isPlaying ? " playing" : " stopped");
        }
    }

    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask _mask) { return _mask.value; }
        public static implicit operator LayerMask(int _value) { return new LayerMask { value = _value }; }
    }

    /// <summary>
    /// Empty in this stub; Unity's Bounds holds a center and extents.
    /// </summary>
    public struct Bounds
    {
    }

    /// <summary>
    /// Empty in this stub; Unity's Gradient holds color and alpha keys that it evaluates over 0 to
    /// 1.
    /// </summary>
    [Serializable]
    public class Gradient
    {
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 _arg0);

    public abstract class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> _call)
        {
            m_listeners.Add(_call);
        }

        public void Invoke(T0 _arg0)
        {
            foreach (UnityAction<T0> lListener in m_listeners.ToArray())
            {
                lListener(_arg0);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
    }

    public enum EventTriggerType
    {
        PointerEnter = 0,
        PointerExit = 1
    }

    /// <summary>
    /// Runs the entries of the pointer events the host sends (StandIn.Player.PointAt).
    /// </summary>
    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : Events.UnityEvent<BaseEventData>
        {
        }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerEnter;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; set; } = new List<Entry>();

        internal void Execute(EventTriggerType _id)
        {
            foreach (Entry lEntry in triggers.Where(e => e.eventID == _id).ToArray())
            {
                lEntry.callback.Invoke(new BaseEventData());
            }
        }
    }
}

namespace UnityEngine.StandIn
{
    public static partial class Player
    {
        private static GameObject s_pointed;

        /// <summary>
        /// The webcams connected (none unless the host says).
        /// </summary>
        public static string[] WebCamDevices
        {
            get { return WebCamTexture.s_devices; }
            set { WebCamTexture.s_devices = value; }
        }

        /// <summary>
        /// Moves the pointer onto the object (null: onto nothing): its event triggers get
        /// PointerEnter, the previous object's PointerExit.
        /// </summary>
        public static void PointAt(GameObject _object)
        {
            if (s_pointed != null)
            {
                Array.ForEach(s_pointed.GetComponents<EventTrigger>(), t => t.Execute(EventTriggerType.PointerExit));
            }
            s_pointed = _object;
            if (_object != null)
            {
                Array.ForEach(_object.GetComponents<EventTrigger>(), t => t.Execute(EventTriggerType.PointerEnter));
            }
        }
    }
}
