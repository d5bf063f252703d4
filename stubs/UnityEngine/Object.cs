// Stand-in for the Unity engine (UnityEngine.dll): the object model (Object, GameObject, Component,
// Behaviour, MonoBehaviour). Only what src/ calls; the frame loop lives in StandIn/Player.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private readonly int m_instanceId = System.Threading.Interlocked.Increment(ref s_nextId);
        private string m_name = string.Empty;
        internal bool m_destroyed;

        public Object()
        {
            if (!(this is GameObject) && !(this is Component))
            {
                Player.RegisterAsset(this);
            }
        }

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        private static bool IsNull(Object _object)
        {
            return ReferenceEquals(_object, null) || _object.m_destroyed;
        }

        public static bool operator ==(Object _a, Object _b)
        {
            bool lANull = IsNull(_a), lBNull = IsNull(_b);
            return lANull || lBNull ? lANull && lBNull : ReferenceEquals(_a, _b);
        }

        public static bool operator !=(Object _a, Object _b)
        {
            return !(_a == _b);
        }

        public static implicit operator bool(Object _object)
        {
            return !IsNull(_object);
        }

        public override bool Equals(object _other)
        {
            return _other is Object lOther ? this == lOther : _other == null && IsNull(this);
        }

        public override int GetHashCode()
        {
            return m_instanceId;
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", name, GetType().FullName);
        }

        public static void Destroy(Object _object, float _delay = 0f)
        {
            Player.Destroy(_object, _delay);
        }

        public static void DestroyImmediate(Object _object)
        {
            Player.DestroyNow(_object);
        }

        /// <summary>
        /// Here a component's or child object's whole root hierarchy moves to the DontDestroyOnLoad
        /// scene; Unity applies DontDestroyOnLoad only to root objects, and for a child it logs a
        /// warning and does not move it.
        /// </summary>
        public static void DontDestroyOnLoad(Object _target)
        {
            GameObject lObject = _target as GameObject ?? (_target as Component)?.gameObject;
            if (lObject != null)
            {
                lObject.transform.root.gameObject.MoveToScene(Player.DontDestroyOnLoadScene);
            }
        }

        public static T Instantiate<T>(T _original, Transform _parent) where T : Object
        {
            return Player.Instantiate(_original, _parent);
        }

        public static T Instantiate<T>(T _original) where T : Object
        {
            return Player.Instantiate(_original, null);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Player.AllObjects<T>(false).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal SceneData m_scene;
        private Transform m_transform;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string _name) : this(_name, typeof(Transform))
        {
        }

        internal GameObject(string _name, Type _transformType)
        {
            name = _name;
            m_scene = Player.SceneForNewObjects;
            m_transform = (Transform)Player.CreateComponent(this, _transformType);
            Player.RegisterGameObject(this);
        }

        public Transform transform { get { return m_transform; } }
        public GameObject gameObject { get { return this; } }
        public Scene scene { get { return new Scene(m_scene); } }
        /// <summary>
        /// Any string is accepted as a tag here, and CompareTag only compares strings; Unity throws
        /// when a tag is set that is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is stored here; Unity accepts only layers 0 to 31 and reports an error for
        /// others.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf { get { return m_activeSelf; } }

        public bool activeInHierarchy
        {
            get { return m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool _value)
        {
            if (m_activeSelf == _value)
            {
                return;
            }
            bool lWasActive = activeInHierarchy;
            m_activeSelf = _value;
            Player.ActiveChanged(this, lWasActive);
        }

        public bool CompareTag(string _tag)
        {
            return tag == _tag;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type _type)
        {
            foreach (RequireComponent lRequired in _type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(lRequired.m_Type0) == null)
                {
                    AddComponent(lRequired.m_Type0);
                }
            }
            if (_type == typeof(RectTransform) && !(m_transform is RectTransform))
            {
                var lRect = (RectTransform)Player.CreateComponent(this, _type);
                m_components.Remove(lRect);
                m_components[0] = lRect;
                lRect.TakeOver(m_transform);
                m_transform = lRect;
                return lRect;
            }
            Component lComponent = Player.CreateComponent(this, _type);
            Player.ComponentAdded(lComponent);
            return lComponent;
        }

        public Component GetComponent(Type _type)
        {
            return m_components.FirstOrDefault(c => !c.m_destroyed && _type.IsInstanceOfType(c));
        }

        public T GetComponent<T>()
        {
            return m_components.Where(c => !c.m_destroyed).OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        }

        internal IEnumerable<GameObject> SelfAndDescendants(bool _includeInactive)
        {
            if (!_includeInactive && !activeInHierarchy)
            {
                yield break;
            }
            yield return this;
            foreach (Transform lChild in m_transform.m_children.ToArray())
            {
                foreach (GameObject lObject in lChild.gameObject.SelfAndDescendants(_includeInactive))
                {
                    yield return lObject;
                }
            }
        }

        public T GetComponentInChildren<T>(bool _includeInactive = false)
        {
            return GetComponentsInChildren<T>(_includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool _includeInactive = false)
        {
            return SelfAndDescendants(_includeInactive).SelectMany(o => o.GetComponents<T>()).ToArray();
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentsInParent<T>().FirstOrDefault();
        }

        public T[] GetComponentsInParent<T>(bool _includeInactive = false)
        {
            var lResult = new List<T>();
            for (Transform lTransform = m_transform; lTransform != null; lTransform = lTransform.parent)
            {
                if (_includeInactive || lTransform.gameObject.activeInHierarchy)
                {
                    lResult.AddRange(lTransform.gameObject.GetComponents<T>());
                }
            }
            return lResult.ToArray();
        }

        internal void MoveToScene(SceneData _scene)
        {
            foreach (GameObject lObject in SelfAndDescendants(true))
            {
                lObject.m_scene = _scene;
            }
        }

        /// <summary>
        /// An active object by name, or by a "A/B/C" path from a root ("/A/B" anchors at a root).
        /// </summary>
        public static GameObject Find(string _name)
        {
            bool lAnchored = _name.StartsWith("/");
            string[] lParts = _name.TrimStart('/').Split('/');
            foreach (GameObject lObject in Player.AllGameObjects().Where(o => o.activeInHierarchy && o.name == lParts[lParts.Length - 1]))
            {
                Transform lTransform = lObject.transform;
                int i = lParts.Length - 2;
                for (; i >= 0 && lTransform.parent != null && lTransform.parent.name == lParts[i]; i--)
                {
                    lTransform = lTransform.parent;
                }
                if (i < 0 && (!lAnchored || lTransform.parent == null))
                {
                    return lObject;
                }
            }
            return null;
        }
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_pendingGameObject;
        internal GameObject m_gameObject;
        internal bool m_awoken;
        internal bool m_started;
        internal bool m_enableSent;

        public Component()
        {
            m_gameObject = s_pendingGameObject;
        }

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }

        public override string name
        {
            get { return m_gameObject.name; }
            set { m_gameObject.name = value; }
        }

        public string tag
        {
            get { return m_gameObject.tag; }
            set { m_gameObject.tag = value; }
        }

        public bool CompareTag(string _tag)
        {
            return m_gameObject.CompareTag(_tag);
        }

        public Component GetComponent(Type _type) { return m_gameObject.GetComponent(_type); }
        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool _includeInactive = false) { return m_gameObject.GetComponentInChildren<T>(_includeInactive); }
        public T[] GetComponentsInChildren<T>(bool _includeInactive = false) { return m_gameObject.GetComponentsInChildren<T>(_includeInactive); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInParent<T>(bool _includeInactive = false) { return m_gameObject.GetComponentsInParent<T>(_includeInactive); }

        /// <summary>
        /// Extra lines of the text dump for this component (the host's view of the screen).
        /// </summary>
        internal virtual void Dump(StringBuilder _builder, string _indent)
        {
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled != value)
                {
                    m_enabled = value;
                    Player.EnabledChanged(this);
                }
            }
        }

        public bool isActiveAndEnabled
        {
            get { return m_enabled && !m_destroyed && gameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator _routine)
        {
            return Player.StartCoroutine(this, _routine);
        }

        public void StopCoroutine(IEnumerator _routine)
        {
            Player.StopCoroutine(this, _routine);
        }

        public void StopCoroutine(Coroutine _routine)
        {
            Player.StopCoroutine(this, _routine);
        }
    }

    public enum Space
    {
        World,
        Self
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;
        private Vector3 m_localPosition = Vector3.zero;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        public Transform parent
        {
            get { return m_parent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get { return m_parent == null ? this : m_parent.root; }
        }

        public int childCount { get { return m_children.Count; } }

        public Transform GetChild(int _index)
        {
            // An index out of range throws the list's ArgumentOutOfRangeException here, where
            // Unity throws a UnityException for a child out of bounds.
            return m_children[_index];
        }

        public IEnumerator GetEnumerator()
        {
            return m_children.ToList().GetEnumerator();
        }

        public void SetParent(Transform _parent)
        {
            SetParent(_parent, true);
        }

        public void SetParent(Transform _parent, bool _worldPositionStays)
        {
            Vector3 lPosition = position, lScale = lossyScale;
            Quaternion lRotation = rotation;
            bool lWasActive = gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = _parent;
            if (_parent != null)
            {
                _parent.m_children.Add(this);
                gameObject.MoveToScene(_parent.gameObject.m_scene);
            }
            if (_worldPositionStays)
            {
                position = lPosition;
                rotation = lRotation;
                Vector3 lParentScale = _parent == null ? Vector3.one : _parent.lossyScale;
                m_localScale = new Vector3(Divide(lScale.x, lParentScale.x), Divide(lScale.y, lParentScale.y), Divide(lScale.z, lParentScale.z));
            }
            Player.ActiveChanged(gameObject, lWasActive);
        }

        private static float Divide(float _a, float _b)
        {
            return _b == 0f ? _a : _a / _b;
        }

        public Vector3 localPosition
        {
            get { return m_localPosition; }
            set { m_localPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return m_localRotation; }
            set { m_localRotation = value.normalized; }
        }

        public Vector3 localScale
        {
            get { return m_localScale; }
            set { m_localScale = value; }
        }

        public Vector3 localEulerAngles
        {
            get { return m_localRotation.eulerAngles; }
            set { m_localRotation = Quaternion.Euler(value); }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 lLocal = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent == null ? lLocal : m_parent.localToWorldMatrix * lLocal;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get { return localToWorldMatrix.inverse; }
        }

        public Vector3 position
        {
            get { return m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition); }
            set { m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        public Vector3 lossyScale
        {
            get { return m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale); }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 right { get { return rotation * Vector3.right; } }

        public Vector3 TransformPoint(Vector3 _point)
        {
            return localToWorldMatrix.MultiplyPoint3x4(_point);
        }

        public Vector3 InverseTransformPoint(Vector3 _point)
        {
            return worldToLocalMatrix.MultiplyPoint3x4(_point);
        }

        public Vector3 TransformDirection(Vector3 _direction)
        {
            return rotation * _direction;
        }

        public void Translate(Vector3 _translation)
        {
            Translate(_translation, Space.Self);
        }

        public void Translate(Vector3 _translation, Space _relativeTo)
        {
            position += _relativeTo == Space.Self ? TransformDirection(_translation) : _translation;
        }

        public void Rotate(Vector3 _eulers)
        {
            Rotate(_eulers, Space.Self);
        }

        public void Rotate(Vector3 _eulers, Space _relativeTo)
        {
            Quaternion lRotation = Quaternion.Euler(_eulers);
            if (_relativeTo == Space.Self)
            {
                localRotation = m_localRotation * lRotation;
            }
            else
            {
                rotation = lRotation * rotation;
            }
        }

        /// <summary>
        /// Takes the place of the object's plain Transform (a UI component makes it a RectTransform).
        /// </summary>
        internal void TakeOver(Transform _old)
        {
            m_parent = _old.m_parent;
            m_localPosition = _old.m_localPosition;
            m_localRotation = _old.m_localRotation;
            m_localScale = _old.m_localScale;
            m_children.AddRange(_old.m_children);
            m_children.ForEach(c => c.m_parent = this);
            if (m_parent != null)
            {
                m_parent.m_children[m_parent.m_children.IndexOf(_old)] = this;
            }
        }

        public Transform Find(string _name)
        {
            Transform lResult = this;
            foreach (string lPart in _name.Split('/'))
            {
                lResult = lResult?.m_children.FirstOrDefault(c => c.name == lPart);
            }
            return lResult;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type _requiredComponent)
        {
            m_Type0 = _requiredComponent;
        }
    }

    public abstract class PropertyAttribute : Attribute
    {
    }

    public sealed class HeaderAttribute : PropertyAttribute
    {
        public readonly string header;

        public HeaderAttribute(string _header)
        {
            header = _header;
        }
    }

    public sealed class TooltipAttribute : PropertyAttribute
    {
        public readonly string tooltip;

        public TooltipAttribute(string _tooltip)
        {
            tooltip = _tooltip;
        }
    }

    public sealed class RangeAttribute : PropertyAttribute
    {
        public readonly float min;
        public readonly float max;

        public RangeAttribute(float _min, float _max)
        {
            min = _min;
            max = _max;
        }
    }

    public sealed class HideInInspector : Attribute
    {
    }

    public sealed class SerializeField : Attribute
    {
    }
}
