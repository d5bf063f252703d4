/*
 * Switches which one of a list of configured entries is shown, driven by RFID tag, plate and key
 * events. The nested action receives trigger data and raises private events, and the handlers turn
 * each event into an entry. Each switch runs in the SetActiveObject coroutine, which hides every
 * entry, unloads the previous additive scene when the new entry needs another, and loads the
 * entry's scene with its roots moved under this object. It then resolves and activates the entry's
 * object. A flag then makes LateUpdate fire an object-changed trigger carrying the shown object's
 * name. Switches are serialized by m_switchInProgress, so one waiting on a scene holds back the
 * next.
 */
using UnityEngine;

using QuareRix.Base.Scripts.Common;

using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine.SceneManagement;
using System.Linq;

namespace QuareRix.Base.Scripts
{
    public class ObjectManagerBaseTriggerAction : AMonoBehaviourTriggerAction
    {
        /// <summary>
        /// One selectable entry, matched by m_tag for tag events and by m_plate for plate events.
        /// m_object is either set directly or, when m_sceneName is set, filled in after that scene
        /// loads, from m_objectPath under this object or else from the scene's first root.
        /// </summary>
        [System.Serializable]
        public class TagObject
        {
            /// <summary>
            /// Returned by GetObjectByTag for events from unlisted devices. OnTagChanged compares
            /// by reference, so only this instance means ignore; a configured entry with an empty
            /// tag is not treated the same.
            /// </summary>
            public static TagObject ignoreTag = new TagObject() { m_tag = string.Empty };

            public string m_tag;
            public GameObject m_object;
            public string m_sceneName;
            public string m_objectPath;

            public int m_plate;
        }

        private ObjectManagerActionImpl m_action = new ObjectManagerActionImpl();
        private ObjectManagerTriggerImpl m_internalTrigger = new ObjectManagerTriggerImpl();

        public TagObject[] m_objectByTag;
        public string m_objectsFilename;
        public string m_objectsFilenameEditor;
        /// <summary>
        /// Null means no entry is shown, though SkipNextObjects can move it without showing
        /// anything.
        /// </summary>
        private TagObject m_activeObject;
        public TagObject ActiveObject { get => m_activeObject; }
        /// <summary>
        /// Set at the end of each switch and cleared by LateUpdate, so several switches finishing
        /// in one frame produce one announcement of the last.
        /// </summary>
        private bool m_triggerObjectChangeOnLateUpdate;

        /// <summary>
        /// Set while a switch waits for a scene, so that the next switch waits for it in turn.
        /// </summary>
        private bool m_switchInProgress;

        /// <summary>
        /// Roots of the loaded entry scene after they are reparented under this object. They are
        /// kept so they can be destroyed before that scene is unloaded, since after the move they
        /// no longer belong to it.
        /// </summary>
        private GameObject[] m_currentObjectSceneRoot = new GameObject[0];

        private delegate void TagChangedDelegate(string _tag, int _deviceId, EmitterDeviceType _deviceType);
        private delegate void PlateChangedDelegate(int _newPlate);
        private delegate void KeyInputDelegate(char _key, KeyCode _keyCode);

        [Header("Defines whether plate events change objects")]
        public bool m_usePlates = true;

        [System.Serializable]
        public class RFIDDevice
        {
            public string m_propertyFriendlyName;
            public int m_deviceId;
        }

        [System.Serializable]
        public class RFIDDeviceState
        {
            public RFIDDevice m_device;
            public string m_currentTag;
        }

        public RFIDDevice[] m_RFIDReaders;
        /// <summary>
        /// One state per reader, in the same order as m_RFIDReaders, remembering the last tag each
        /// reader reported. It is built in Awake only when readers are listed.
        /// </summary>
        private RFIDDeviceState[] m_RFIDStates;

        protected override AAction Action
        {
            get => m_action;
        }

        protected override ATrigger Trigger
        {
            get => m_internalTrigger;
        }

        /// <summary>
        /// The default value is an invalid scene, so the first switch never unloads anything.
        /// </summary>
        private Scene m_currentObjectScene;

        protected override void Awake()
        {
            base.Awake();

            if (m_RFIDReaders != null
                && m_RFIDReaders.Length > 0)
            {
                m_RFIDStates = new RFIDDeviceState[m_RFIDReaders.Length];

                for (var i = 0; i < m_RFIDReaders.Length; i++)
                {
                    m_RFIDStates[i] = new RFIDDeviceState();
                    m_RFIDStates[i].m_device = m_RFIDReaders[i];
                }
            }
        }

        /// <summary>
        /// Starts with a switch to null, which hides every entry and later announces an empty
        /// object name. With no switch pending it has nothing to wait for, so it runs to its end
        /// before the handlers are subscribed.
        /// </summary>
        protected  virtual void OnEnable()
        {
            StartCoroutine(SetActiveObject(null));

            m_action.OnTagChanged += OnTagChanged;
            m_action.OnPlateChanged += OnPlateChanged;
            m_action.OnKeyInput += OnKeyInput;
        }

        protected virtual void OnDisable()
        {
            m_action.OnTagChanged -= OnTagChanged;
            m_action.OnPlateChanged -= OnPlateChanged;
            m_action.OnKeyInput -= OnKeyInput;
        }

        /// <summary>
        /// Hides every object assigned in the inspector.
        /// </summary>
        void Start()
        {
            foreach (var objectByTag in m_objectByTag)
            {
                if (objectByTag.m_object != null)
                {
                    objectByTag.m_object.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Does nothing here. Overrides run inside the switch coroutine after m_switchInProgress is
        /// cleared, with the entry's object set and not null.
        /// </summary>
        protected virtual void VirtualObjectBeforeActivated(TagObject _object)
        {
        }

        /// <summary>
        /// Gives the cyclic successor by reference in m_objectByTag: null gives the first entry and
        /// the last entry wraps to the first. An entry not in the array, or an empty array, gives
        /// null. Example with three entries: index 2 gives (2 + 1) % 3 = 0.
        /// </summary>
        private TagObject GetNext(TagObject _object)
        {
            TagObject ret = null;

            if (m_objectByTag.Length > 0)
            {
                if (_object == null)
                {
                    ret = m_objectByTag[0];
                }
                else
                {
                    for (var i = 0; i < m_objectByTag.Length; i++)
                    {
                        if (m_objectByTag[i] == _object)
                        {
                            ret = m_objectByTag[(i + 1) % m_objectByTag.Length];
                            break;
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Advances the active entry through GetNext without hiding, showing or announcing
        /// anything. A count of zero or less leaves it unchanged. Example: from null, a count of 2
        /// lands on the second entry.
        /// </summary>
        public void SkipNextObjects(int _objectCountToSkip)
        {
            var lNextObject = ActiveObject;
            for (int i = 0; i < _objectCountToSkip; i++)
            {
                lNextObject = GetNext(lNextObject);
            }

            m_activeObject = lNextObject;
        }

        private IEnumerator SetActiveObject(TagObject _object)
        {
            // Set when the previous scene is torn down, so entries from that scene drop their
            // destroyed objects below.
            var lDestroyCurrentSceneAndSceneObjects = false;

            Debug.LogFormat("SetActiveObject: {0}", _object == null ? null : _object.m_tag);

            // Switches asked for while another one waits for a scene run after it, in order.
            while (m_switchInProgress)
            {
                yield return null;
            }
            m_switchInProgress = true;


            // A null entry, or one from the same scene, keeps the loaded scene. An entry without a
            // scene name differs from the loaded scene's name, so it unloads that scene.
            if (m_currentObjectScene.IsValid() && _object != null && _object.m_sceneName != m_currentObjectScene.name)
            {
                lDestroyCurrentSceneAndSceneObjects = true;

                // The roots were moved out of the scene on load, so unloading it would not remove
                // them; they are destroyed here instead.
                foreach (var root in m_currentObjectSceneRoot)
                {
                    Debug.LogFormat("Destoying GameObject: {0}", root.name);
                    Destroy(root);
                }

                m_currentObjectSceneRoot = new GameObject[0];

                var lAsyncUnload = SceneManager.UnloadSceneAsync(m_currentObjectScene);
                while (!lAsyncUnload.isDone)
                {
                    yield return null;
                }
            }

            // Every entry is hidden before the new one is shown. After a teardown, scene-based
            // entries are cleared so they are looked up again after the next load.
            foreach (var objectByTag in m_objectByTag)
            {
                if (!string.IsNullOrEmpty(objectByTag.m_sceneName))
                {
                    if (lDestroyCurrentSceneAndSceneObjects)
                    {
                        objectByTag.m_object = null;
                    }
                    else if (objectByTag.m_object != null)
                    {
                        objectByTag.m_object.SetActive(false);
                    }
                }
                else if (objectByTag.m_object != null)
                {
                    objectByTag.m_object.SetActive(false);
                }
            }

            if (_object != null)
            {
                if (!string.IsNullOrEmpty(_object.m_sceneName))
                {
                    // A scene still loaded here has the entry's name, since any other was unloaded
                    // above. After that unload the old scene reports not loaded, so the new one is
                    // loaded.
                    if (!m_currentObjectScene.IsValid() || !m_currentObjectScene.isLoaded)
                    {
                        var lAsyncLoad = SceneManager.LoadSceneAsync(_object.m_sceneName, LoadSceneMode.Additive);
                        while (!lAsyncLoad.isDone)
                        {
                            yield return null;
                        }

                        Debug.LogFormat("Loaded Scene Additive.");

                        Debug.LogFormat("GetSceneByName: {0}", _object.m_sceneName);
                        m_currentObjectScene = SceneManager.GetSceneByName(_object.m_sceneName);

                        Debug.LogFormat("Scene is Valid: {0}", m_currentObjectScene.IsValid());

                        m_currentObjectSceneRoot = m_currentObjectScene.GetRootGameObjects();

                        foreach (var root in m_currentObjectSceneRoot)
                        {
                            // Moving roots to the scene at index 0 and under this object keeps
                            // them alive apart from the entry scene and lets the path search below
                            // start at this object's name.
                            SceneManager.MoveGameObjectToScene(root, SceneManager.GetSceneAt(0));
                            root.transform.SetParent(transform);
                        }

                        // With no path, the first root becomes the entry's object and is already
                        // active when the hook runs.
                        if (string.IsNullOrEmpty(_object.m_objectPath)
                            && m_currentObjectSceneRoot.Length > 0)
                        {
                            _object.m_object = m_currentObjectSceneRoot[0];
                            if (_object.m_object != null)
                            {
                                _object.m_object.SetActive(true);
                            }
                        }
                    }

                    // An object already found in this scene is kept, since the search below does not
                    // find it once an earlier switch has hidden it.
                    if (!string.IsNullOrEmpty(_object.m_objectPath) && _object.m_object == null)
                    {
                        // The path is relative to this object, which now holds the scene roots.
                        string lPath = name + "/" + _object.m_objectPath;
                        _object.m_object = GameObject.Find(lPath);

                        if (_object.m_object == null)
                        {
                            Debug.LogFormat("Could not find object with path {0}", lPath);
                        }
                        else
                        {
                            Debug.LogFormat("Found object with path {0}: {1}", lPath, _object.m_object.name);
                        }
                    }
                }

                // Nothing below waits, so the next switch may go on whatever the hook does.
                m_switchInProgress = false;

                // Hook for subclasses, called after the object is resolved but before it is
                // activated; an entry whose object was not found has nothing to prepare.
                if (_object.m_object != null)
                {
                    VirtualObjectBeforeActivated(_object);
                    _object.m_object.SetActive(true);
                }
            }

            // Set even for a null entry or an unresolved object, so the LateUpdate announcement
            // reflects it.
            m_activeObject = _object;
            m_triggerObjectChangeOnLateUpdate = true;
            m_switchInProgress = false;
        }

        void LateUpdate()
        {
            if (m_triggerObjectChangeOnLateUpdate)
            {
                m_triggerObjectChangeOnLateUpdate = false;
                if (m_activeObject != null)
                {
                    // An active entry whose object could not be resolved announces an empty name.
                    m_internalTrigger.TriggerObjectChanged(m_activeObject.m_object != null ? m_activeObject.m_object.name : string.Empty);
                }
                else
                {
                    m_internalTrigger.TriggerObjectChanged(string.Empty);
                }
            }
        }

        /// <summary>
        /// With no readers listed, the raw tag is matched against m_tag. Otherwise the reporting
        /// reader's last tag is stored, an unlisted device id gives ignoreTag, and the key joins
        /// all readers' last tags with '§' in reader order. Example: readers 1 and 2 with last tags
        /// "a" and none; when reader 2 reports "b" the key becomes "a§b". A reader that never
        /// reported adds an empty part. The first entry with an equal tag is returned, or null when
        /// none matches.
        /// </summary>
        protected TagObject GetObjectByTag(string _tag, int _deviceId, EmitterDeviceType _deviceType)
        {
            var lTag = _tag;

            if (m_RFIDReaders != null && m_RFIDReaders.Length > 0)
            {
                bool lMatch = false;
                for (int i = 0; i < m_RFIDReaders.Length; i++)
                {
                    if (m_RFIDReaders[i].m_deviceId == _deviceId)
                    {
                        lMatch = true;
                        if (i < m_RFIDStates.Length)
                        {
                            m_RFIDStates[i].m_currentTag = _tag;
                        }
                    }
                }

                if (!lMatch)
                {
                    return TagObject.ignoreTag;
                }

                var tagList = m_RFIDStates.Select(x => x.m_currentTag).ToArray();
                lTag = String.Join("§", tagList);

            }

            TagObject lTagObject = null;
            foreach (var tagObject in m_objectByTag)
            {
                if (tagObject.m_tag == lTag)
                {
                    lTagObject = tagObject;
                    break;
                }
            }
            return lTagObject;
        }

        /// <summary>
        /// A null result still starts a switch, which hides every entry; only ignoreTag is dropped.
        /// </summary>
        protected virtual void OnTagChanged(string _tag, int _deviceId, EmitterDeviceType _deviceType)
        {
            var lTagObject = GetObjectByTag(_tag, _deviceId, _deviceType);

            if (lTagObject != TagObject.ignoreTag)
            {
                StartCoroutine(SetActiveObject(lTagObject));
            }

        }

        /// <summary>
        /// Picks the first entry whose plate equals the new one, and with none the switch to null
        /// hides every entry. Entries whose plate was never set hold 0 and so match plate 0.
        /// </summary>
        void OnPlateChanged(int _newPlate)
        {
            if (m_usePlates)
            {
                TagObject lTagObject = null;
                foreach (var tagObject in m_objectByTag)
                {
                    if (tagObject.m_plate == _newPlate)
                    {
                        lTagObject = tagObject;
                        break;
                    }
                }
                StartCoroutine(SetActiveObject(lTagObject));
            }
        }

        /// <summary>
        /// Key n steps to the next entry in cyclic order; other keys are ignored.
        /// </summary>
        void OnKeyInput(char _key, KeyCode _keyCode)
        {
            switch (_key)
            {
                case 'n':
                    StartCoroutine(SetActiveObject(GetNext(m_activeObject)));
                    break;
            }
        }

        /// <summary>
        /// Receives trigger data and raises the matching private event. Each interface is checked
        /// on its own, so data implementing several of them raises each event.
        /// </summary>
        private class ObjectManagerActionImpl : AAction
        {
            public event TagChangedDelegate OnTagChanged;
            public event PlateChangedDelegate OnPlateChanged;
            public event KeyInputDelegate OnKeyInput;


            public override IEnumerable<System.Type> SupportedTriggerDataTypes => new List<Type>()
            {
                typeof(IRFIDTagChangedTriggerData),
                typeof(IPlateChangedTriggerData),
                typeof(IKeyInputTriggerData),
                typeof(IShiftXEventTriggerData),
            };


            protected override void OnTriggerFired(ITriggerData _source)
            {
                var lTagChangedEvent = _source as IRFIDTagChangedTriggerData;
                if (lTagChangedEvent != null
                    && OnTagChanged != null)
                {
                    OnTagChanged(lTagChangedEvent.Tag, lTagChangedEvent.DeviceId, lTagChangedEvent.DeviceType);
                }

                var lPlateChangedEvent = _source as IPlateChangedTriggerData;
                if (lPlateChangedEvent != null
                    && OnPlateChanged != null)
                {
                    OnPlateChanged(lPlateChangedEvent.NewPlate);
                }

                var lKeyInputEvent = _source as IKeyInputTriggerData;
                if (lKeyInputEvent != null
                    && OnKeyInput != null)
                {
                    OnKeyInput(lKeyInputEvent.Key, lKeyInputEvent.KeyCode);
                }
            }
        }

        /// <summary>
        /// Emits object-changed data carrying the shown object's name, fired from LateUpdate.
        /// </summary>
        private class ObjectManagerTriggerImpl : ATrigger
        {
            public override IEnumerable<Type> EmittedTriggerDataTypes => new List<Type>()
            {
                typeof(IObjectChangedTriggerData)
            };

            public void TriggerObjectChanged(string _newObject)
            {
                FireTrigger(new ObjectChangedTriggerData(_newObject));
            }

            public class ObjectChangedTriggerData : ATriggerData, IObjectChangedTriggerData
            {
                public ObjectChangedTriggerData(string _newObject)
                {
                    ObjectName = _newObject;
                }

                public string ObjectName { get; private set; }
            }
        }
    }
}
