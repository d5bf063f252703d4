// Stand-in for the Unity engine, host side (used by example/ and tests/ only): the world, the
// message dispatch and order of a Unity player, coroutines, scene loading, the frame loop and quitting.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static partial class Player
    {
        private const int k_phaseFixed = 0, k_phaseUpdate = 1, k_phaseEndOfFrame = 2;

        private static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<WeakReference<Object>> s_assets = new List<WeakReference<Object>>();
        private static readonly List<KeyValuePair<string, System.Action>> s_builders = new List<KeyValuePair<string, System.Action>>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> s_destroyQueue = new List<KeyValuePair<Object, float>>();
        private static readonly List<KeyValuePair<AsyncOperation, System.Action>> s_operations = new List<KeyValuePair<AsyncOperation, System.Action>>();
        private static readonly Dictionary<string, MethodInfo> s_messages = new Dictionary<string, MethodInfo>();
        private static readonly MainThreadContext s_context = new MainThreadContext();
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private static readonly object s_logLock = new object();
        private static int s_deferDepth;
        private static int s_phase;
        private static int s_nextSceneHandle;
        private static double s_lastFrameTime;
        private static float s_unscaledTime;

        internal static readonly List<SceneData> LoadedScenes = new List<SceneData>();
        internal static SceneData ActiveScene;
        internal static SceneData DontDestroyOnLoadScene = new SceneData { m_name = "DontDestroyOnLoad", m_loaded = true };

        /// <summary>
        /// Set by Application.Quit(); Run stops after the frame.
        /// </summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>
        /// Seconds each frame advances the clock by; null follows the wall clock.
        /// </summary>
        public static float? FrameTime { get; set; }

        /// <summary>
        /// Every log line, besides standard output (tests listen here).
        /// </summary>
        public static event System.Action<LogType, string> Logged;

        internal static float RealtimeSinceStartup
        {
            get { return FrameTime.HasValue ? s_unscaledTime : (float)s_clock.Elapsed.TotalSeconds; }
        }

        internal static void Log(LogType _type, string _message)
        {
            // Standard output gets each message on one line, with carriage returns dropped, line
            // feeds turned into spaces and a type prefix on all but plain logs. Logged handlers
            // get the message unchanged. The Unity console keeps multi-line messages.
            string lLine = (_type == LogType.Log ? "" : _type + ": ") + _message.Replace("\r", "").Replace('\n', ' ');
            lock (s_logLock)
            {
                Console.Out.WriteLine(lLine);
                Console.Out.Flush();
            }
            Logged?.Invoke(_type, _message);
        }

        // ---------------------------------------------------------------- world

        internal static SceneData SceneForNewObjects
        {
            get
            {
                if (ActiveScene == null)
                {
                    ActiveScene = new SceneData { m_handle = ++s_nextSceneHandle, m_name = "Untitled", m_loaded = true };
                    LoadedScenes.Add(ActiveScene);
                }
                return s_buildingScene ?? ActiveScene;
            }
        }

        private static SceneData s_buildingScene;

        internal static void RegisterGameObject(GameObject _object)
        {
            s_gameObjects.Add(_object);
            s_built?.Add(_object);
        }

        /// <summary>
        /// The objects a scene builder creates, in order.
        /// </summary>
        private static List<GameObject> s_built;

        internal static void RegisterAsset(Object _asset)
        {
            lock (s_assets)
            {
                if (s_assets.Count % 1024 == 1023)
                {
                    s_assets.RemoveAll(w => !w.TryGetTarget(out Object o));
                }
                s_assets.Add(new WeakReference<Object>(_asset));
            }
        }

        internal static IEnumerable<GameObject> AllGameObjects()
        {
            return s_gameObjects.Where(o => !o.m_destroyed).ToArray();
        }

        internal static IEnumerable<T> AllObjects<T>(bool _includeInactive) where T : Object
        {
            var lResult = new List<T>();
            foreach (GameObject lObject in AllGameObjects().Where(o => _includeInactive || o.activeInHierarchy))
            {
                if (lObject is T lT)
                {
                    lResult.Add(lT);
                }
                lResult.AddRange(lObject.GetComponents<T>());
            }
            // Assets are held only through weak references, so an asset the program no longer
            // references drops out of this result once it is garbage-collected. Unity keeps a
            // loaded asset until it is unloaded or destroyed.
            if (_includeInactive)
            {
                lock (s_assets)
                {
                    s_assets.RemoveAll(w => !w.TryGetTarget(out Object o) || o.m_destroyed);
                    lResult.AddRange(s_assets.Select(w => w.TryGetTarget(out Object o) ? o : null).OfType<T>());
                }
            }
            return lResult;
        }

        internal static Component CreateComponent(GameObject _object, Type _type)
        {
            Component lComponent;
            Component.s_pendingGameObject = _object;
            try
            {
                lComponent = (Component)Activator.CreateInstance(_type, true);
            }
            finally
            {
                Component.s_pendingGameObject = null;
            }
            lComponent.m_gameObject = _object;
            InitializeSerializedFields(lComponent, 0);
            _object.m_components.Add(lComponent);
            if (lComponent is MonoBehaviour lBehaviour)
            {
                s_behaviours.Add(lBehaviour);
            }
            return lComponent;
        }

        /// <summary>
        /// As Unity's serializer: public and [SerializeField] strings, arrays, lists and
        /// [Serializable] classes of a new component are never null.
        /// </summary>
        private static void InitializeSerializedFields(object _target, int _depth)
        {
            // Filling stops once nested [Serializable] objects are five levels below the
            // component. Unity's serializer goes down to a depth of ten.
            for (Type lType = _target.GetType(); _depth < 5 && lType != null && lType.Namespace?.StartsWith("UnityEngine") != true; lType = lType.BaseType)
            {
                foreach (FieldInfo lField in lType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    Type lFieldType = lField.FieldType;
                    if (lField.IsInitOnly || lField.IsNotSerialized || !(lField.IsPublic || lField.IsDefined(typeof(SerializeField))) || lField.GetValue(_target) != null)
                    {
                        continue;
                    }
                    if (lFieldType == typeof(string))
                    {
                        lField.SetValue(_target, string.Empty);
                    }
                    else if (lFieldType.IsArray)
                    {
                        lField.SetValue(_target, Array.CreateInstance(lFieldType.GetElementType(), 0));
                    }
                    else if (lFieldType.IsGenericType && lFieldType.GetGenericTypeDefinition() == typeof(List<>)
                        || lFieldType.IsClass && lFieldType.IsDefined(typeof(SerializableAttribute), false) && lFieldType.Namespace?.StartsWith("System") != true
                        && !typeof(Object).IsAssignableFrom(lFieldType) && lFieldType.GetConstructor(Type.EmptyTypes) != null)
                    {
                        object lValue = Activator.CreateInstance(lFieldType);
                        lField.SetValue(_target, lValue);
                        InitializeSerializedFields(lValue, _depth + 1);
                    }
                }
            }
        }

        internal static void ComponentAdded(Component _component)
        {
            if (s_deferDepth == 0 && _component.gameObject.activeInHierarchy)
            {
                AwakeAndEnable(_component);
            }
        }

        private static void AwakeAndEnable(Component _component)
        {
            if (_component.m_destroyed)
            {
                return;
            }
            if (!_component.m_awoken)
            {
                _component.m_awoken = true;
                Send(_component, "Awake");
            }
            if (_component is Behaviour lBehaviour && lBehaviour.enabled && !_component.m_enableSent
                && !_component.m_destroyed && _component.gameObject.activeInHierarchy)
            {
                _component.m_enableSent = true;
                Send(_component, "OnEnable");
            }
        }

        private static void Activate(GameObject _object)
        {
            foreach (Component lComponent in _object.m_components.ToArray())
            {
                if (!_object.activeInHierarchy)
                {
                    return;
                }
                AwakeAndEnable(lComponent);
            }
            foreach (Transform lChild in _object.transform.m_children.ToArray())
            {
                if (lChild.gameObject.activeInHierarchy)
                {
                    Activate(lChild.gameObject);
                }
            }
        }

        private static void Deactivate(GameObject _object)
        {
            foreach (Component lComponent in _object.m_components.ToArray())
            {
                if (lComponent.m_enableSent)
                {
                    lComponent.m_enableSent = false;
                    Send(lComponent, "OnDisable");
                }
            }
            StopCoroutines(c => c.m_owner.gameObject == _object);
            foreach (Transform lChild in _object.transform.m_children.ToArray())
            {
                if (lChild.gameObject.activeSelf)
                {
                    Deactivate(lChild.gameObject);
                }
            }
        }

        internal static void ActiveChanged(GameObject _object, bool _wasActive)
        {
            bool lActive = _object.activeInHierarchy;
            if (s_deferDepth > 0 || _object.m_destroyed || lActive == _wasActive)
            {
                return;
            }
            if (lActive)
            {
                Activate(_object);
            }
            else
            {
                Deactivate(_object);
            }
        }

        internal static void EnabledChanged(Behaviour _behaviour)
        {
            if (s_deferDepth > 0 || _behaviour.m_destroyed || !_behaviour.m_awoken || !_behaviour.gameObject.activeInHierarchy)
            {
                return;
            }
            if (_behaviour.enabled && !_behaviour.m_enableSent)
            {
                _behaviour.m_enableSent = true;
                Send(_behaviour, "OnEnable");
            }
            else if (!_behaviour.enabled && _behaviour.m_enableSent)
            {
                _behaviour.m_enableSent = false;
                Send(_behaviour, "OnDisable");
            }
        }

        internal static void Destroy(Object _object, float _delay)
        {
            if (!ReferenceEquals(_object, null))
            {
                s_destroyQueue.Add(new KeyValuePair<Object, float>(_object, Time.time + _delay));
            }
        }

        internal static void DestroyNow(Object _object)
        {
            if (ReferenceEquals(_object, null) || _object.m_destroyed)
            {
                return;
            }
            if (_object is GameObject lObject)
            {
                GameObject[] lAll = lObject.SelfAndDescendants(true).ToArray();
                foreach (Component lComponent in lAll.SelectMany(o => o.m_components).ToArray().Where(c => c.m_enableSent))
                {
                    lComponent.m_enableSent = false;
                    Send(lComponent, "OnDisable");
                }
                foreach (Component lComponent in lAll.SelectMany(o => o.m_components).ToArray().Where(c => c.m_awoken))
                {
                    Send(lComponent, "OnDestroy");
                }
                lObject.transform.parent?.m_children.Remove(lObject.transform);
                foreach (GameObject lDead in lAll)
                {
                    StopCoroutines(c => c.m_owner.gameObject == lDead);
                    foreach (Component lComponent in lDead.m_components)
                    {
                        lComponent.m_destroyed = true;
                    }
                    lDead.m_destroyed = true;
                }
                s_gameObjects.RemoveAll(o => o.m_destroyed);
                s_behaviours.RemoveAll(b => b.m_destroyed);
            }
            else if (_object is Component lComponent)
            {
                if (lComponent is Transform)
                {
                    Debug.LogError("Destroying the transform component is not permitted.");
                    return;
                }
                if (lComponent.m_enableSent)
                {
                    lComponent.m_enableSent = false;
                    Send(lComponent, "OnDisable");
                }
                if (lComponent.m_awoken)
                {
                    Send(lComponent, "OnDestroy");
                }
                StopCoroutines(c => c.m_owner == lComponent);
                lComponent.m_destroyed = true;
                lComponent.gameObject.m_components.Remove(lComponent);
                s_behaviours.Remove(lComponent as MonoBehaviour);
            }
            else
            {
                _object.m_destroyed = true;
            }
        }

        private static void ProcessDestroys()
        {
            foreach (var lPending in s_destroyQueue.Where(p => p.Value <= Time.time).ToArray())
            {
                s_destroyQueue.Remove(lPending);
                DestroyNow(lPending.Key);
            }
        }

        /// <summary>
        /// A copy of the object (or of the object holding the component) with its children and the
        /// public and serialized fields of its components; Awake and OnEnable follow as in Unity.
        /// </summary>
        internal static T Instantiate<T>(T _original, Transform _parent) where T : Object
        {
            GameObject lSource = _original as GameObject ?? (_original as Component)?.gameObject;
            if (lSource == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            s_deferDepth++;
            GameObject lCopy;
            try
            {
                lCopy = Clone(lSource, _parent);
                lCopy.name = lSource.name + "(Clone)";
            }
            finally
            {
                s_deferDepth--;
            }
            if (lCopy.activeInHierarchy)
            {
                Activate(lCopy);
            }
            if (_original is Component lComponent)
            {
                return (T)(Object)lCopy.m_components[lSource.m_components.IndexOf(lComponent)];
            }
            return (T)(Object)lCopy;
        }

        private static GameObject Clone(GameObject _source, Transform _parent)
        {
            var lCopy = new GameObject(_source.name, _source.transform.GetType());
            lCopy.m_activeSelf = _source.m_activeSelf;
            lCopy.tag = _source.tag;
            lCopy.layer = _source.layer;
            lCopy.transform.SetParent(_parent, false);
            CopyFields(_source.transform, lCopy.transform);
            foreach (Component lComponent in _source.m_components.Skip(1))
            {
                CopyFields(lComponent, CreateComponent(lCopy, lComponent.GetType()));
            }
            foreach (Transform lChild in _source.transform.m_children.ToArray())
            {
                Clone(lChild.gameObject, lCopy.transform);
            }
            return lCopy;
        }

        /// <summary>
        /// Each field takes the source's value as is, so arrays, lists and [Serializable] objects
        /// are shared between the original and the copy. References to objects inside the copied
        /// hierarchy still point at the originals, whereas Unity deep-copies serialized data and
        /// redirects such references to the clones.
        /// </summary>
        private static void CopyFields(Component _from, Component _to)
        {
            for (Type lType = _from.GetType(); lType != typeof(Component) && lType != null; lType = lType.BaseType)
            {
                foreach (FieldInfo lField in lType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!lField.IsInitOnly && (lField.IsPublic || lField.IsDefined(typeof(SerializeField)) || lType.Namespace?.StartsWith("UnityEngine") == true)
                        && lField.Name != "m_children" && lField.Name != "m_parent")
                    {
                        lField.SetValue(_to, lField.GetValue(_from));
                    }
                }
            }
        }

        // ---------------------------------------------------------------- messages

        private static MethodInfo FindMessage(Type _type, string _name, int _parameterCount)
        {
            string lKey = _type.FullName + "." + _name + "/" + _parameterCount;
            lock (s_messages)
            {
                if (!s_messages.TryGetValue(lKey, out MethodInfo lMethod))
                {
                    for (Type lType = _type; lMethod == null && lType != null && lType != typeof(MonoBehaviour); lType = lType.BaseType)
                    {
                        lMethod = lType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                            .FirstOrDefault(m => m.Name == _name && m.GetParameters().Length == _parameterCount);
                    }
                    s_messages[lKey] = lMethod;
                }
                return lMethod;
            }
        }

        /// <summary>
        /// Calls the Unity message on a MonoBehaviour, if it declares one; an exception is logged and
        /// the frame goes on. An IEnumerator result runs as a coroutine.
        /// </summary>
        internal static void Send(Component _component, string _message, params object[] _args)
        {
            if (!(_component is MonoBehaviour lBehaviour) || _component.m_destroyed)
            {
                return;
            }
            MethodInfo lMethod = FindMessage(_component.GetType(), _message, _args.Length);
            if (lMethod == null)
            {
                return;
            }
            try
            {
                if (lMethod.Invoke(_component, _args) is IEnumerator lRoutine)
                {
                    StartCoroutine(lBehaviour, lRoutine);
                }
            }
            catch (TargetInvocationException lException)
            {
                Debug.LogException(lException.InnerException ?? lException);
            }
        }

        internal static bool HasMessage(Component _component, string _message, int _parameterCount)
        {
            return _component is MonoBehaviour && FindMessage(_component.GetType(), _message, _parameterCount) != null;
        }

        private static void SendToAll(string _message, Func<MonoBehaviour, bool> _filter)
        {
            foreach (MonoBehaviour lBehaviour in s_behaviours.ToArray())
            {
                if (!lBehaviour.m_destroyed && _filter(lBehaviour))
                {
                    Send(lBehaviour, _message);
                }
            }
        }

        // ---------------------------------------------------------------- coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour _owner, IEnumerator _routine)
        {
            if (_routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!_owner.gameObject.activeInHierarchy)
            {
                Debug.LogError(string.Format("Coroutine couldn't be started because the the game object '{0}' is inactive!", _owner.name));
                return null;
            }
            var lCoroutine = new Coroutine { m_owner = _owner, m_routine = _routine };
            lCoroutine.m_stack.Push(_routine);
            s_coroutines.Add(lCoroutine);
            Advance(lCoroutine);
            return lCoroutine;
        }

        internal static void StopCoroutine(MonoBehaviour _owner, object _routine)
        {
            StopCoroutines(c => c.m_owner == _owner && (c == _routine || c.m_routine == _routine));
        }

        private static void StopCoroutines(Func<Coroutine, bool> _filter)
        {
            foreach (Coroutine lCoroutine in s_coroutines.Where(_filter).ToArray())
            {
                lCoroutine.m_done = true;
                s_coroutines.Remove(lCoroutine);
            }
        }

        private static void Advance(Coroutine _coroutine)
        {
            while (!_coroutine.m_done)
            {
                if (_coroutine.m_stack.Count == 0)
                {
                    _coroutine.m_done = true;
                    break;
                }
                IEnumerator lTop = _coroutine.m_stack.Peek();
                bool lMoved;
                try
                {
                    lMoved = lTop.MoveNext();
                }
                catch (Exception lException)
                {
                    Debug.LogException(lException);
                    _coroutine.m_done = true;
                    break;
                }
                if (!lMoved)
                {
                    _coroutine.m_stack.Pop();
                    continue;
                }
                object lWait = lTop.Current;
                if (lWait is IEnumerator lNested)
                {
                    _coroutine.m_stack.Push(lNested);
                    continue;
                }
                _coroutine.m_wait = lWait;
                _coroutine.m_waitFrame = Time.frameCount;
                _coroutine.m_waitPhase = s_phase;
                if (lWait is WaitForSeconds lSeconds)
                {
                    _coroutine.m_waitUntil = Time.time + lSeconds.m_seconds;
                }
                return;
            }
            s_coroutines.Remove(_coroutine);
        }

        private static bool IsReady(Coroutine _coroutine, int _phase)
        {
            bool lLaterFrame = Time.frameCount > _coroutine.m_waitFrame;
            switch (_coroutine.m_wait)
            {
                case WaitForFixedUpdate _:
                    return _phase == k_phaseFixed && lLaterFrame;
                case WaitForEndOfFrame _:
                    return _phase == k_phaseEndOfFrame && (lLaterFrame || _coroutine.m_waitPhase < k_phaseEndOfFrame);
                case WaitForSeconds _:
                    return _phase == k_phaseUpdate && lLaterFrame && Time.time >= _coroutine.m_waitUntil;
                case Coroutine lOther:
                    return _phase == k_phaseUpdate && lOther.m_done;
                case AsyncOperation lOperation:
                    return _phase == k_phaseUpdate && lOperation.isDone;
                default:
                    return _phase == k_phaseUpdate && lLaterFrame;
            }
        }

        private static void RunCoroutines(int _phase)
        {
            s_phase = _phase;
            foreach (Coroutine lCoroutine in s_coroutines.ToArray())
            {
                if (!lCoroutine.m_done && IsReady(lCoroutine, _phase))
                {
                    Advance(lCoroutine);
                }
            }
        }

        // ---------------------------------------------------------------- scenes

        /// <summary>
        /// Registers the code that builds a scene.
        /// </summary>
        public static void RegisterScene(string _name, System.Action _build)
        {
            s_builders.Add(new KeyValuePair<string, System.Action>(_name, _build));
        }

        public static IEnumerable<string> SceneNames
        {
            get { return s_builders.Select(b => b.Key); }
        }

        /// <summary>
        /// Loads the scene the program starts in, at once.
        /// </summary>
        public static void Start(string _sceneName)
        {
            LoadScene(_sceneName, LoadSceneMode.Single);
        }

        internal static AsyncOperation QueueOperation(System.Action _action)
        {
            var lOperation = new AsyncOperation();
            s_operations.Add(new KeyValuePair<AsyncOperation, System.Action>(lOperation, _action));
            return lOperation;
        }

        private static void ProcessOperations()
        {
            foreach (var lOperation in s_operations.ToArray())
            {
                s_operations.Remove(lOperation);
                lOperation.Value();
                lOperation.Key.isDone = true;
            }
        }

        internal static void LoadScene(string _name, LoadSceneMode _mode)
        {
            int lIndex = s_builders.FindIndex(b => b.Key == _name);
            if (lIndex < 0)
            {
                Debug.LogError(string.Format("Scene '{0}' couldn't be loaded because it has not been added to the build settings.", _name));
                return;
            }
            if (_mode == LoadSceneMode.Single)
            {
                foreach (GameObject lRoot in AllGameObjects().Where(o => o.transform.parent == null && o.m_scene != DontDestroyOnLoadScene))
                {
                    DestroyNow(lRoot);
                }
                LoadedScenes.ForEach(s => { s.m_loaded = false; s.m_unloaded = true; });
                LoadedScenes.Clear();
                ActiveScene = null;
            }
            var lScene = new SceneData { m_handle = ++s_nextSceneHandle, m_name = _name };
            LoadedScenes.Add(lScene);
            ActiveScene = ActiveScene ?? lScene;
            s_buildingScene = lScene;
            s_built = new List<GameObject>();
            s_deferDepth++;
            try
            {
                s_builders[lIndex].Value();
            }
            catch (Exception lException)
            {
                Debug.LogException(lException);
            }
            finally
            {
                s_deferDepth--;
                s_buildingScene = null;
            }
            lScene.m_loaded = true;
            List<GameObject> lBuilt = s_built;
            s_built = null;
            foreach (GameObject lRoot in lBuilt.Where(o => !o.m_destroyed && o.transform.parent == null && o.activeSelf))
            {
                Activate(lRoot);
            }
        }

        internal static void UnloadScene(SceneData _scene)
        {
            if (_scene == null || _scene.m_unloaded)
            {
                return;
            }
            foreach (GameObject lRoot in new Scene(_scene).GetRootGameObjects())
            {
                DestroyNow(lRoot);
            }
            _scene.m_loaded = false;
            _scene.m_unloaded = true;
            LoadedScenes.Remove(_scene);
            if (ActiveScene == _scene)
            {
                ActiveScene = LoadedScenes.FirstOrDefault();
            }
        }

        // ---------------------------------------------------------------- frames

        /// <summary>
        /// One frame, in Unity's order.
        /// </summary>
        public static void Step()
        {
            SynchronizationContext lPrevious = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(s_context);
            try
            {
                double lNow = s_clock.Elapsed.TotalSeconds;
                float lDelta = FrameTime ?? (Time.frameCount == 0 ? 0.02f : (float)Math.Min(lNow - s_lastFrameTime, 0.3333));
                s_lastFrameTime = lNow;
                Time.frameCount++;
                Time.deltaTime = lDelta * Time.timeScale;
                Time.time += Time.deltaTime;
                s_unscaledTime += lDelta;

                s_context.RunPending();
                ProcessOperations();
                Input.BeginFrame();
                // The fixed phase here only resumes coroutines waiting on WaitForFixedUpdate, once
                // per frame, and sends no FixedUpdate message. Unity runs FixedUpdate and physics
                // zero or more times a frame at its fixed time step.
                RunCoroutines(k_phaseFixed);
                foreach (MonoBehaviour lBehaviour in s_behaviours.ToArray())
                {
                    if (!lBehaviour.m_started && lBehaviour.m_awoken && lBehaviour.isActiveAndEnabled)
                    {
                        lBehaviour.m_started = true;
                        Send(lBehaviour, "Start");
                    }
                }
                SendToAll("Update", b => b.m_started && b.isActiveAndEnabled);
                UpdateVideos();
                RunCoroutines(k_phaseUpdate);
                UpdateAnimators();
                SendToAll("LateUpdate", b => b.m_started && b.isActiveAndEnabled);
                ProcessDestroys();
                Render();
                DrawGui();
                RunCoroutines(k_phaseEndOfFrame);
                ProcessDestroys();
                s_phase = k_phaseFixed;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(lPrevious);
            }
        }

        /// <summary>
        /// Rendering and IMGUI of the frame; the parts that draw add themselves here.
        /// </summary>
        static partial void Render();

        static partial void UpdateVideos();

        static partial void UpdateAnimators();

        static partial void DrawGui();

        /// <summary>
        /// Runs frames (paced by Application.targetFrameRate, else 60 per second) until
        /// Application.Quit(), then quits as a player does. _beforeFrame runs on the main thread.
        /// </summary>
        public static void Run(System.Action _beforeFrame = null)
        {
            while (!QuitRequested)
            {
                double lStart = s_clock.Elapsed.TotalSeconds;
                _beforeFrame?.Invoke();
                Step();
                double lFrame = 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
                int lSleep = (int)((lStart + lFrame - s_clock.Elapsed.TotalSeconds) * 1000);
                if (lSleep > 0)
                {
                    Thread.Sleep(lSleep);
                }
            }
            Shutdown();
        }

        /// <summary>
        /// Steps frames until the condition holds (true) or the seconds of wall time pass (false).
        /// </summary>
        public static bool StepUntil(Func<bool> _condition, double _seconds = 10)
        {
            double lEnd = s_clock.Elapsed.TotalSeconds + _seconds;
            while (!_condition())
            {
                if (s_clock.Elapsed.TotalSeconds > lEnd)
                {
                    return false;
                }
                Step();
                Thread.Sleep(1);
            }
            return true;
        }

        /// <summary>
        /// What a player does on quitting: OnApplicationQuit, then OnDisable and OnDestroy everywhere.
        /// </summary>
        public static void Shutdown()
        {
            SynchronizationContext lPrevious = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(s_context);
            try
            {
                SendToAll("OnApplicationQuit", b => b.m_awoken);
                foreach (GameObject lRoot in AllGameObjects().Where(o => o.transform.parent == null))
                {
                    DestroyNow(lRoot);
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(lPrevious);
            }
        }

        /// <summary>
        /// Quits what runs and starts again from an empty world (tests).
        /// </summary>
        public static void Reset()
        {
            Shutdown();
            s_gameObjects.Clear();
            s_behaviours.Clear();
            s_coroutines.Clear();
            s_destroyQueue.Clear();
            s_operations.Clear();
            s_builders.Clear();
            LoadedScenes.Clear();
            ActiveScene = null;
            DontDestroyOnLoadScene = new SceneData { m_name = "DontDestroyOnLoad", m_loaded = true };
            lock (s_assets)
            {
                s_assets.Clear();
            }
            Input.Reset();
            QuitRequested = false;
            Time.time = 0f;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            s_unscaledTime = 0f;
            Application.targetFrameRate = -1;
            Screen.SetResolution(1280, 720, true);
            Cursor.visible = true;
            ResetDevices();
        }

        static partial void ResetDevices();

        /// <summary>
        /// Runs async-method continuations on the main thread, at the start of the next frame.
        /// </summary>
        private class MainThreadContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>> m_pending = new ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>>();

            public override void Post(SendOrPostCallback _callback, object _state)
            {
                m_pending.Enqueue(new KeyValuePair<SendOrPostCallback, object>(_callback, _state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }

            public void RunPending()
            {
                int lCount = m_pending.Count;
                while (lCount-- > 0 && m_pending.TryDequeue(out var lWork))
                {
                    try
                    {
                        lWork.Key(lWork.Value);
                    }
                    catch (Exception lException)
                    {
                        Debug.LogException(lException);
                    }
                }
            }
        }
    }
}
