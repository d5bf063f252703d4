/*
 * Incoming trigger data reaches a nested action, which raises one event per data kind, and private
 * handlers subscribed to those events choose an entry from m_objectByTag. The SetActiveObject
 * coroutine then hides every other entry, unloads or loads an additive scene if needed, and shows
 * the chosen object. LateUpdate afterwards reports the shown object's name through the nested
 * trigger. Key and ShiftX handlers move, rotate or scale the shown object and write transforms to
 * PlayerPrefs.xml, which Start reads back. OnEnable may replace the entry array from a definition
 * file before the first SetActiveObject(null), and Start then hides all objects and applies stored
 * transforms.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;
using UnityEngine;
using UnityEngine.SceneManagement;

using QuareRix.Base.Scripts.Common;

namespace QuareRix.Base.Scripts
{
    /// <summary>
    /// The SceneManagerTriggerAction switches between game objects (or additively loaded scenes) according to RFID tags, plate changes and keyboard input.
    /// With several RFID readers configured, the current tags of all readers are joined with "_" and matched against the TagObject tags.
    /// Plate changes are matched against the TagObject plate values when plates are used.
    /// The position, rotation and scale of the active object can be shifted by keys or ShiftX events, and are stored in an XML player preferences file.
    /// </summary>
    [Obsolete("Do not use in any new projects, use ObjectManagerTriggerAction instead")]
	public class SceneManagerTriggerAction : AMonoBehaviourTriggerAction
	{
        #region Event handlers

        /// <summary>
        /// Receives the trigger data this component accepts and turns each kind into a C# event
        /// that the outer component subscribes to.
        /// </summary>
        private class SceneManagerActionImpl : AAction
        {
            /// <summary>
            /// Builds a new list on every read, naming the four data interfaces that the base
            /// action accepts.
            /// </summary>
            public override IEnumerable<Type> SupportedTriggerDataTypes
            {
                get
                {
                    List<Type> lSupportedTrigger = new List<Type>();
                    lSupportedTrigger.Add(typeof(IRFIDTagChangedTriggerData));
                    lSupportedTrigger.Add(typeof(IPlateChangedTriggerData));
                    lSupportedTrigger.Add(typeof(IKeyInputTriggerData));
                    lSupportedTrigger.Add(typeof(IShiftXEventTriggerData));
                    return lSupportedTrigger;
                }
            }

            /// <summary>
            /// The four type tests are separate checks, not else-if, so a source that implements
            /// several interfaces raises each matching event, in the order tag, plate, key, ShiftX.
            /// An event with no subscriber is skipped by its null check.
            /// </summary>
            protected override void OnTriggerFired(ITriggerData _source)
            {
                IRFIDTagChangedTriggerData lTagChangedData = _source as IRFIDTagChangedTriggerData;
                if (lTagChangedData != null)
                {
                    if (OnTagChanged != null) OnTagChanged.Invoke(lTagChangedData.Tag, lTagChangedData.DeviceId, lTagChangedData.DeviceType);
                }

                IPlateChangedTriggerData lPlateChangedData = _source as IPlateChangedTriggerData;
                if (lPlateChangedData != null)
                {
                    if (OnPlateChanged != null) OnPlateChanged.Invoke(lPlateChangedData.NewPlate);
                }

                IKeyInputTriggerData lKeyInputData = _source as IKeyInputTriggerData;
                if (lKeyInputData != null)
                {
                    if (OnKeyInput != null) OnKeyInput.Invoke(lKeyInputData.Key, lKeyInputData.KeyCode);
                }

                IShiftXEventTriggerData lShiftXEventData = _source as IShiftXEventTriggerData;
                if (lShiftXEventData != null)
                {
                    if (OnShiftXEvent != null) OnShiftXEvent.Invoke(lShiftXEventData.Action, lShiftXEventData.Type, lShiftXEventData.Axis, lShiftXEventData.Value, lShiftXEventData.Tag);
                }

            }
            /// <summary>
            /// OnEnable subscribes the outer handlers and OnDisable removes them, so data that
            /// arrives while the component is disabled reaches no handler.
            /// </summary>
            public event TagChangedDelegate OnTagChanged;
            public event PlateChangedDelegate OnPlateChanged;
            public event KeyInputDelegate OnKeyInput;
            public event ShiftXEventDelegate OnShiftXEvent;
        }

        /// <summary>
        /// Emits the object-changed data that other listeners receive once an object switch has
        /// completed.
        /// </summary>
        private class SceneManagerTriggerImpl : ATrigger
        {
            public override IEnumerable<Type> EmittedTriggerDataTypes
            {
                get
                {
                    List<Type> lEmittedTrigger = new List<Type>();
                    lEmittedTrigger.Add(typeof(IObjectChangedTriggerData));
                    return lEmittedTrigger;
                }
            }

            /// <summary>
            /// Called only from LateUpdate. It wraps the name in new trigger data and sends it
            /// through the base FireTrigger.
            /// </summary>
            public void TriggerObjectChanged(string _newObject)
            {
                FireTrigger(new ObjectChangedTriggerData(_newObject));
            }

            /// <summary>
            /// ObjectName is set once in the constructor and is read-only to everyone else.
            /// </summary>
            public class ObjectChangedTriggerData : ATriggerData, IObjectChangedTriggerData
            {
                public ObjectChangedTriggerData(string _newObject)
                {
                    ObjectName = _newObject;
                }

                public string ObjectName { get; private set; }
            }
        }

        #endregion //Event handlers

        /// <summary>
        /// Step sizes for one key press: translation 0.001 world units (0.0005 in finer mode),
        /// rotation 0.1 degrees, scale 0.001 per axis.
        /// </summary>
        private const float k_translationOffset = 0.001f;
        private const float k_rotationOffset = 0.1f;
        private const float k_scaleOffset = 0.001f;

		/// <summary>
		/// One configured entry. m_tag and m_plate are the keys the handlers match against.
		/// m_object is the shown GameObject; for scene entries it is filled in after m_sceneName is
		/// loaded, either from m_objectPath or from the scene's first root.
		/// </summary>
		[Serializable]
		public class TagObject
		{
			public string m_tag;
			public GameObject m_object;
			public string m_sceneName;
			public string m_objectPath;
			public int m_plate;

		    /// <summary>
		    /// Because this is a property, Unity does not serialize it. It is set at run time by
		    /// loadAllObjectOffsets for entries without an object, or by SaveOffset.
		    /// </summary>
		    public SPObject m_spObject { get; set; }

		    /// <summary>
		    /// Creates a record from the current transform only when there is none and an object
		    /// exists; an existing record is kept. SetActiveObject calls this right before
		    /// ApplyOffset, so an object without a stored record gets its own transform written
		    /// back, with no visible change.
		    /// </summary>
		    public void LoadOffset()
		    {
		        if (m_spObject == null && m_object != null)
		        {
		            SaveOffset();
		        }
		    }

		    /// <summary>
		    /// Copies the stored world position, Euler angles and local scale onto the transform.
		    /// Nothing happens when the object or the record is missing.
		    /// </summary>
		    public void ApplyOffset()
		    {
                if (m_object != null && m_spObject != null)
		        {
                    m_object.transform.position = m_spObject.Position;
                    m_object.transform.eulerAngles = m_spObject.Rotation;
                    m_object.transform.localScale = m_spObject.Scale;
                }
		    }

		    /// <summary>
		    /// m_object is read without a check, so it must be set. A missing record is created
		    /// under the object's name, and all nine values are then overwritten with the current
		    /// world position, Euler angles and local scale.
		    /// </summary>
		    public void SaveOffset()
		    {
		        if (m_spObject == null)
		        {
                    m_spObject = new SPObject()
                    {
                        ObjectName = m_object.name,
                    };
                }
                m_spObject.Tx = m_object.transform.position.x;
                m_spObject.Ty = m_object.transform.position.y;
                m_spObject.Tz = m_object.transform.position.z;
                m_spObject.Rx = m_object.transform.eulerAngles.x;
                m_spObject.Ry = m_object.transform.eulerAngles.y;
                m_spObject.Rz = m_object.transform.eulerAngles.z;
                m_spObject.Sx = m_object.transform.localScale.x;
                m_spObject.Sy = m_object.transform.localScale.y;
                m_spObject.Sz = m_object.transform.localScale.z;
            }
		}

        /// <summary>
        /// Root of PlayerPrefs.xml: a playerprefs element holding an objects list of object
        /// elements, one per SPObject.
        /// </summary>
        [XmlRoot("playerprefs")]
        public class XmlPlayerPrefs
		{
            [XmlArray("objects")]
            [XmlArrayItem("object")]
            public List<SPObject> Objects { get; set; }
        }

        /// <summary>
        /// A stored transform keyed by GameObject name: T is the world position, R the Euler angles
        /// in degrees, S the local scale. m_shiftXPos also uses this type to hold a ShiftX delta
        /// rather than an absolute state.
        /// </summary>
        public class SPObject
        {
            public string ObjectName { get; set; }

            public float Tx { get; set; }
            public float Ty { get; set; }
            public float Tz { get; set; }

            public float Rx { get; set; }
            public float Ry { get; set; }
            public float Rz { get; set; }

            public float Sx { get; set; }
            public float Sy { get; set; }
            public float Sz { get; set; }

            /// <summary>
            /// Position, Rotation and Scale are get-only, so XmlSerializer writes only the name and
            /// the nine float properties.
            /// </summary>
            public Vector3 Position { get { return new Vector3(Tx, Ty, Tz); } }

            public Vector3 Rotation { get { return new Vector3(Rx, Ry, Rz); } }

            public Vector3 Scale { get { return new Vector3(Sx, Sy, Sz); } }

            /// <summary>
            /// Scale starts at zero, not one. Records used as absolute states must therefore set
            /// scale explicitly, as loadAllObjectOffsets does with 1. Zero fits the ShiftX delta,
            /// which is added to a base scale.
            /// </summary>
            public SPObject()
            {
                Tx = Ty = Tz = 0f;
                Rx = Ry = Rz = 0f;
                Sx = Sy = Sz = 0f;
            }

            /// <summary>
            /// Example: a unit-scale object at (1,2,3) turned 90 degrees about Y prints "T=(1;2;3)
            /// R=(0;90;0) S=(1;1;1)".
            /// </summary>
            public override string ToString()
            {
                StringBuilder lResult = new StringBuilder();
                lResult.AppendFormat("T=({0};{1};{2}) R=({3};{4};{5}) S=({6};{7};{8})", Tx, Ty, Tz, Rx, Ry, Rz, Sx, Sy, Sz);
                return lResult.ToString();
            }
        }
        
        /// <summary>
        /// Both are created with the component and handed to the base class through the Action and
        /// Trigger overrides below.
        /// </summary>
        private SceneManagerActionImpl m_action = new SceneManagerActionImpl();
        private SceneManagerTriggerImpl m_internalTrigger = new SceneManagerTriggerImpl();

        /// <summary>
        /// Null until a SetActiveObject run with a non-null entry completes. Apart from that
        /// coroutine, only SkipNextObjects sets it.
        /// </summary>
        public TagObject ActiveObject
        {
            get { return m_activeObject; }
        }

        protected override AAction Action
        {
            get { return m_action; }
        }

        protected override ATrigger Trigger
        {
            get { return m_internalTrigger; }
        }

        /// <summary>
        /// When true, OnKeyInput drops move, rotate and scale keys. Every tag or plate event clears
        /// it.
        /// </summary>
        [HideInInspector]
        public bool m_disableKeyboardShiftX = false;
        /// <summary>
        /// When false, plate events still clear the shift flags but do not change the shown object.
        /// </summary>
        [Header("Defines whether plate events change objects")]
        public bool m_usePlates = true;

		/// <summary>
		/// Order matters: tag and plate lookups take the first match, the 'n' key cycles through
		/// entries in this order, and saveAllOffsets keeps the first entry per object name.
		/// </summary>
		public TagObject[] m_objectByTag;
        /// <summary>
        /// If this file exists when OnEnable runs, LoadObjectsDefinitionFromXMLFile rebuilds
        /// m_objectByTag from it.
        /// </summary>
        public string m_objectsFilename;
        public string m_objectsFilenameEditor;
        /// <summary>
        /// In-memory copy of the transform records. It is null until loadAllObjectOffsets reads a
        /// file, saveAllOffsets writes one, or a ShiftX event creates it. saveAllOffsets replaces
        /// it entirely.
        /// </summary>
        private XmlPlayerPrefs m_playerPrefs = null;

        /// <summary>
        /// Both names are relative, so File.Exists and the file streams resolve them against the
        /// process working directory.
        /// </summary>
        private const string k_playerPrefsFileName = "PlayerPrefs.xml";
        /// <summary>
        /// saveAllOffsets creates this copy from PlayerPrefs.xml when the copy does not yet exist.
        /// The ShiftX FactoryReset action reads it.
        /// </summary>
        private const string k_factoryPlayerPrefsFileName = "PlayerPrefs.factory.xml";

        private TagObject m_activeObject = null;

        /// <summary>
        /// Toggled by each LeftControl key event; when set, translation steps are halved.
        /// </summary>
        private bool m_finerShiftX = false;
        /// <summary>
        /// Toggled by Ctrl+F8; when set, keyboard shifts are dropped. Tag and plate events clear
        /// it.
        /// </summary>
        private bool m_ignoreShiftX = false;

        /// <summary>
        /// Accumulated ShiftX delta for one object, matched by name. It is rebuilt when the target
        /// object changes and on Store, Reset and a successful FactoryReset.
        /// </summary>
        private SPObject m_shiftXPos = null;

        /// <summary>
        /// Root objects of the additively loaded scene after they are moved under this transform.
        /// They are destroyed when a different scene, or no object, is chosen.
        /// </summary>
        private GameObject[] m_currentObjectSceneRoot = new GameObject[0];
        /// <summary>
        /// Set at the end of SetActiveObject and cleared by LateUpdate, so the object-changed
        /// trigger fires once per completed switch, after that frame's updates.
        /// </summary>
        private bool m_triggerObjectChangeOnLateUpdate = false;

        //Used to match the RFID reader with its device id
        [Serializable]
        public class RFIDDevice
        {
            /// <summary>
            /// Label for the reader, plus the device id that tag events carry and OnTagChanged
            /// compares against.
            /// </summary>
            public string m_propertyFriendlyName;
            public int m_deviceId;
        }

        /// <summary>
        /// When non-empty, tag events are combined across all listed readers. When empty, the
        /// event's own tag is matched directly and the device id is ignored.
        /// </summary>
        public RFIDDevice[] m_RFIDReaders;


        //RFID handling variables, used internally to process RFID inputs.

        [Serializable]
        public class RFIDDeviceState
        {
            /// <summary>
            /// Last tag seen by one reader. Entries are index-aligned with m_RFIDReaders.
            /// </summary>
            public RFIDDevice m_device;

            public string m_currentTag;
        }

        /// <summary>
        /// Built in Awake with one state per reader. It stays null when no readers are configured.
        /// </summary>
        private RFIDDeviceState[] m_RFIDStates;

        /// <summary>
        /// The state array matches m_RFIDReaders in length and order, so OnTagChanged can use the
        /// same index for both.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            if (m_RFIDReaders != null && m_RFIDReaders.Length > 0)
            {
                //Initialize the tracking state on awake.
                m_RFIDStates = new RFIDDeviceState[m_RFIDReaders.Length];
                for (int i = 0; i < m_RFIDReaders.Length; i++)
                {
                    m_RFIDStates[i] = new RFIDDeviceState();
                    m_RFIDStates[i].m_device = m_RFIDReaders[i];
                }
            }
        }
		
		/// <summary>
		/// The definition file is read before the first SetActiveObject, so that coroutine hides
		/// the final set of entries. SetActiveObject(null) unloads any additive scene and leaves
		/// nothing active. It runs as a coroutine because unloading can span frames, and the
		/// subscriptions below are added without waiting for it.
		/// </summary>
		private void OnEnable()
		{
            if (File.Exists(m_objectsFilename))
			{
				LoadObjectsDefinitionFromXMLFile(m_objectsFilename);
			}
            StartCoroutine(SetActiveObject(null));

            m_action.OnTagChanged += OnTagChanged;
            m_action.OnPlateChanged += OnPlateChanged;
            m_action.OnKeyInput += OnKeyInput;
            m_action.OnShiftXEvent += OnShiftXEvent;
        }

        /// <summary>
        /// Removes exactly the four handlers OnEnable added, so repeated enable and disable cycles
        /// do not stack subscriptions.
        /// </summary>
        private void OnDisable()
        {
            m_action.OnTagChanged -= OnTagChanged;
            m_action.OnPlateChanged -= OnPlateChanged;
            m_action.OnKeyInput -= OnKeyInput;
            m_action.OnShiftXEvent -= OnShiftXEvent;
        }

        /// <summary>
        /// Hides every configured object. Objects that carry the handler component get its
        /// deactivate call; all others are set inactive. loadAllObjectOffsets then applies stored
        /// transforms and attaches records to entries that do not yet have an object.
        /// </summary>
        private void Start()
        {
            foreach (var lObject in m_objectByTag)
            {
                if (lObject.m_object != null)
                {
                    var lHandler = lObject.m_object.GetComponent<IIxrovelRensazoHandlerDoNotUseItForAnyOtherGameObjectDangerDeMort>();
                    if (lHandler != null)
                    {
                        lHandler.deactivate();
                    }
                    else
                    {
                        lObject.m_object.SetActive(false);
                    }
                }
            }
            #region fix
            this.loadAllObjectOffsets();
            #endregion
        }

        /// <summary>
        /// Returns the entry after the given one, wrapping at the end. With three entries, index 2
        /// gives index (2+1)%3 = 0. A null input gives the first entry; an entry not in the array,
        /// or an empty array, gives null.
        /// </summary>
        private TagObject GetNext(TagObject _object)
        {
            TagObject lNextObject = null;

            if (m_objectByTag.Length > 0)
            {
                if (_object == null)
                {
                    lNextObject = m_objectByTag[0];
                }
                else
                {
                    for (int i = 0; i < m_objectByTag.Length; i++)
                    {
                        if (m_objectByTag[i] == _object)
                        {
                            lNextObject = m_objectByTag[(i + 1) % m_objectByTag.Length];
                            break;
                        }
                    }
                }
            }

            return lNextObject;
        }

        /// <summary>
        /// Skip the next _objectCountToSkip objects registered in the m_objectsByTags array.
        /// </summary>
        /// <param name="_objectCountToSkip"></param>
        public void SkipNextObjects(int _objectCountToSkip)
        {
            // Only moves the active-entry pointer. SetActiveObject is not run, so nothing is shown
            // or hidden and no object-changed trigger fires. Example: with four entries, active
            // index 1 and a count of 2, the pointer ends at index 3. A count of zero or less
            // leaves the pointer unchanged.
            TagObject lNextObject = ActiveObject;

            for (int i = 0; i < _objectCountToSkip; i++)
            {
                lNextObject = GetNext(lNextObject);
            }

            m_activeObject = lNextObject;
        }

        /// <summary>
        /// Coroutine that runs in three phases: tear down the additive scene if it is no longer
        /// wanted, hide all entries, then load and show the target. Because it waits across frames,
        /// two runs started close together can interleave.
        /// </summary>
        private IEnumerator SetActiveObject(TagObject _object)
        {
            bool lDestroyCurrentSceneAndSceneObjects = false;
            Debug.LogFormat("SetActiveObject: {0}", _object == null ? null : _object.m_tag);

            // The scene is kept when the target uses the scene already loaded, so switching
            // between two entries of one scene reloads nothing. Its roots are destroyed first, and
            // the loop then waits each frame until the unload finishes.
            if (m_currentObjectScene.IsValid())
            {
                if (_object == null || _object.m_sceneName != m_currentObjectScene.name)
                {
                    lDestroyCurrentSceneAndSceneObjects = true;
                    foreach (GameObject lRootGO in m_currentObjectSceneRoot)
                    {
                        Debug.LogFormat("Destoying GameObject: {0}", lRootGO.name);
                        Destroy(lRootGO);
                    }
                    m_currentObjectSceneRoot = new GameObject[0];

                    var lAsyncUnload = SceneManager.UnloadSceneAsync(m_currentObjectScene);
                    while (!lAsyncUnload.isDone)
                    {
                        yield return null;
                    }
                }
            }


            // After a teardown, scene entries drop their object reference because those
            // GameObjects were destroyed; otherwise they are only set inactive. Plain entries are
            // hidden through the handler component's deactivate when present.
            foreach (TagObject lTagObject in m_objectByTag)
            {
                

                if(!string.IsNullOrEmpty(lTagObject.m_sceneName))
                {
                    if(lDestroyCurrentSceneAndSceneObjects)
                    {
                        lTagObject.m_object = null;
                    }
                    else if (lTagObject.m_object != null)
                    {
                        lTagObject.m_object.SetActive(false);
                    }
                }
                else if (lTagObject.m_object != null)
                {
                    var lHandler = lTagObject.m_object.GetComponent<IIxrovelRensazoHandlerDoNotUseItForAnyOtherGameObjectDangerDeMort>();
                    if (lHandler != null)
                    {
                        lHandler.deactivate();
                    }
                    else
                    {
                        lTagObject.m_object.SetActive(false);
                    }
                }
            }

            if (_object != null)
            {
                if (!string.IsNullOrEmpty(_object.m_sceneName))
                {
                    // Loads the target scene only when none is loaded. When the current scene was
                    // kept above, the code goes straight to the path lookup.
                    if(!m_currentObjectScene.IsValid() || !m_currentObjectScene.isLoaded)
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

                        foreach(var lRootGO in m_currentObjectSceneRoot)
                        {
                            // Roots move into the scene at build index 0 and under this transform,
                            // so they are not tied to the additive scene. This is why the path
                            // lookup below is prefixed with this object's name.
                            SceneManager.MoveGameObjectToScene(lRootGO, SceneManager.GetSceneAt(0));
                            lRootGO.transform.SetParent(transform);
                        }

                        // Without an object path, the first root of the loaded scene becomes the
                        // entry's object.
                        if(string.IsNullOrEmpty(_object.m_objectPath) && m_currentObjectSceneRoot.Length > 0)
                        {
                            _object.m_object = m_currentObjectSceneRoot[0];
                            if(_object.m_object != null)
                            {
                                _object.m_object.SetActive(true);
                            }
                        }
                    }
                    
                    // The path is looked up as this object's name, a slash, then m_objectPath. A
                    // failed lookup is only logged and leaves m_object null.
                    if(!string.IsNullOrEmpty(_object.m_objectPath))
                    {
                        _object.m_object = GameObject.Find(name + "/" + _object.m_objectPath);
                        if (_object.m_object != null)
                        {
                            Debug.LogFormat("Found object with path {0}: {1}", name + "/" + _object.m_objectPath, _object.m_object.name);
                            _object.m_object.SetActive(true);
                        }
                        else
                        {
                            Debug.LogFormat("Could not find object with path {0}", name + "/" + _object.m_objectPath);
                        }
                    }

                    // A record attached by loadAllObjectOffsets, matched by the path-derived name,
                    // now repositions the object. Without one, LoadOffset records the current
                    // transform, so applying it changes nothing.
                    _object.LoadOffset();
                    _object.ApplyOffset();
                }

                // Final show step for both scene and plain entries: reactivate through the handler
                // component when present, otherwise set the object active.
                if (_object.m_object != null)
                {
                    var lHandler = _object.m_object.GetComponent<IIxrovelRensazoHandlerDoNotUseItForAnyOtherGameObjectDangerDeMort>();
                    if (lHandler != null)
                    {
                        lHandler.reactivate();
                    }
                    else
                    {
                        _object.m_object.SetActive(true);
                    }
                }
                
            }
            // Assigned only after all waits, so ActiveObject keeps its old value while a scene
            // loads. A null target leaves no active entry.
            m_activeObject = _object;

            m_triggerObjectChangeOnLateUpdate = true;           
        }

        /// <summary>
        /// Sends the shown object's name, or an empty string when there is no active entry or the
        /// entry has no object.
        /// </summary>
        private void LateUpdate()
        {
            if (m_triggerObjectChangeOnLateUpdate)
            {
                m_triggerObjectChangeOnLateUpdate = false;
                if (m_activeObject != null)
                {
                    m_internalTrigger.TriggerObjectChanged(m_activeObject.m_object != null ? m_activeObject.m_object.name : string.Empty);
                }
                else
                {
                    m_internalTrigger.TriggerObjectChanged(string.Empty);
                }
            }
        }

        /// <summary>
        /// Any tag event re-enables keyboard and ShiftX shifts. With readers configured, the
        /// reader's state is updated, and the tags of all readers are joined in reader order.
        /// Example: reader ids 3 and 5 holding "12" and "34" give "12_34". A reader that has not
        /// reported yet holds null, which string.Join treats as empty, giving "12_".
        /// </summary>
        private void OnTagChanged(string _tag, int _deviceId, EmitterDeviceType _deviceType)
        {
            m_ignoreShiftX = false;
            m_disableKeyboardShiftX = false;
            
            string lRFIDConcatenatedTag = _tag;
            //Update the RFIDStates array, by updating the RFID tag of the concerned reader
            if (m_RFIDReaders != null && m_RFIDReaders.Length > 0)
            {
                bool lConcernedDeviceFound = false;

                //For each RFID reader we check if the _deviceId corresponds to its deviceId
                for (int i = 0; i < m_RFIDReaders.Length; i++)
                {
                    // Every reader entry with this id is updated, so duplicated ids share one tag.
                    // An id not in the list ends the handler with no switch.
                    if (m_RFIDReaders[i].m_deviceId == _deviceId)
                    {
                        lConcernedDeviceFound = true;
                        if (i < m_RFIDStates.Length)
                            m_RFIDStates[i].m_currentTag = _tag;
                    }
                }

                if (!lConcernedDeviceFound)
                {
                    //Exit function if device not found
                    return;
                }


                //Convert RFIDDeviceState to an array of string to join them later to concatenate tags to a single string to look for the appropriate object
                string[] lTagsConcatenatedArray = m_RFIDStates.Select(x => x.m_currentTag).ToArray();

                lRFIDConcatenatedTag = string.Join("_", lTagsConcatenatedArray);
            }


            // The first entry whose tag equals the combined tag wins. With no match,
            // SetActiveObject(null) runs and hides everything, so an unknown tag shows nothing.
            TagObject lMatch = null;
            foreach (var t in m_objectByTag)
            {
                if (t.m_tag == lRFIDConcatenatedTag)
                {
                    lMatch = t;
                    break;
                }
            }

            StartCoroutine(SetActiveObject(lMatch));
        }

        /// <summary>
        /// The shift flags are cleared even when plates are ignored. The first entry whose plate
        /// equals the new value is shown; with no match, everything is hidden. Entries built from
        /// the definition file without a plate hold Int32.MinValue and so match only that value.
        /// </summary>
        private void OnPlateChanged(int _newPlate)
        {
            m_ignoreShiftX = false;
            m_disableKeyboardShiftX = false;

            if (m_usePlates)
            {
                TagObject lMatch = null;
                Debug.Log("New plate: " + _newPlate);
                foreach (var t in m_objectByTag)
                {
                    if (t.m_plate == _newPlate)
                    {
                        lMatch = t;
                        break;
                    }
                }

                StartCoroutine(SetActiveObject(lMatch));
            }
        }

        /// <summary>
        /// The character selects the action: lowercase adds a step and uppercase subtracts it. For
        /// example, 'x' in finer mode moves +0.0005 along world X. 'n' shows the next entry, and
        /// 'S' and 'L' write and read the test file. The key code is checked separately below for
        /// the toggles.
        /// </summary>
        private void OnKeyInput(char _key, KeyCode _keyCode)
        {
            float lShiftOffsetX = 0f;
            float lShiftOffsetY = 0f;
            float lShiftOffsetZ = 0f;
            float lShiftRotationOffsetX = 0f;
            float lShiftRotationOffsetY = 0f;
            float lShiftRotationOffsetZ = 0f;
            float lShiftScaleX = 0f;
            float lShiftScaleY = 0f;
            float lShiftScaleZ = 0f;
            float lOffsetScale = k_translationOffset;

            if (m_finerShiftX)
            {
                lOffsetScale = k_translationOffset / 2.0f;
            }

            switch (_key)
            {
                case 'n':
                    StartCoroutine(SetActiveObject(GetNext(m_activeObject)));
                    break;
                case 'x': lShiftOffsetX += lOffsetScale; break;
                case 'X': lShiftOffsetX -= lOffsetScale; break;
                case 'y': lShiftOffsetY += lOffsetScale; break;
                case 'Y': lShiftOffsetY -= lOffsetScale; break;
                case 'z': lShiftOffsetZ += lOffsetScale; break;
                case 'Z': lShiftOffsetZ -= lOffsetScale; break;
                case 'u': lShiftRotationOffsetX += k_rotationOffset; break;
                case 'U': lShiftRotationOffsetX -= k_rotationOffset; break;
                case 'v': lShiftRotationOffsetY += k_rotationOffset; break;
                case 'V': lShiftRotationOffsetY -= k_rotationOffset; break;
                case 'w': lShiftRotationOffsetZ += k_rotationOffset; break;
                case 'W': lShiftRotationOffsetZ -= k_rotationOffset; break;
                case 'a': lShiftScaleX += k_scaleOffset; break;
                case 'A': lShiftScaleX -= k_scaleOffset; break;
                case 'b': lShiftScaleY += k_scaleOffset; break;
                case 'B': lShiftScaleY -= k_scaleOffset; break;
                case 'd': lShiftScaleZ += k_scaleOffset; break;
                case 'D': lShiftScaleZ -= k_scaleOffset; break;
                case 'S': TestSave(); break;
                case 'L': TestLoad(); break;
            }

            // Ctrl+F8 toggles ignoring shifts, but only while no SubmeshPositionManagerAction
            // exists in the scene. Each LeftControl key event flips finer mode.
            if (_keyCode == KeyCode.F8)
            {
                if (Input.GetKey(KeyCode.LeftControl) && FindObjectOfType<SubmeshPositionManagerAction>() == null)
                { 
                    m_ignoreShiftX = !m_ignoreShiftX;
                }
            }
            else if (_keyCode == KeyCode.LeftControl)
            {
                m_finerShiftX = !m_finerShiftX;
            }

            // Each non-zero group calls its add method, and each of those ends with
            // saveAllOffsets, so one move key press rewrites PlayerPrefs.xml.
            if (!m_ignoreShiftX && !m_disableKeyboardShiftX)
            {
                if (lShiftOffsetX != 0f || lShiftOffsetY != 0f || lShiftOffsetZ != 0f)
                {
                    addOffset(lShiftOffsetX, lShiftOffsetY, lShiftOffsetZ);
                }

                if (lShiftRotationOffsetX != 0f || lShiftRotationOffsetY != 0f || lShiftRotationOffsetZ != 0f)
                {
                    addRotationOffset(lShiftRotationOffsetX, lShiftRotationOffsetY, lShiftRotationOffsetZ);
                }

                if (lShiftScaleX != 0f || lShiftScaleY != 0f || lShiftScaleZ != 0f)
                {
                    addScaleOffset(lShiftScaleX, lShiftScaleY, lShiftScaleZ);
                }
            }
        }

        /// <summary>
        /// Applies remote shift commands to the first entry whose GameObject is activeSelf.
        /// activeSelf is checked directly, not through the handler component, and the chosen entry
        /// need not be ActiveObject. Events with a non-empty tag are ignored here.
        /// </summary>
        private void OnShiftXEvent(ShiftXAction _action, ShiftXType _type, ShiftXAxis _axis, float _value, string _tag)
        {
            // if !String.Empty(_tag), it means the object shifting is to be controlled not by subscenes, but else where
            if (string.IsNullOrEmpty(_tag))
            {
                TagObject lCurrentObject = null;

                // First need to find the first object in the scene whose gameobject is active
                foreach (var obj in m_objectByTag)
                {
                    if (obj.m_object != null && obj.m_object.activeSelf == true)
                    {
                        lCurrentObject = obj;
                        break;
                    }
                }

                if (lCurrentObject != null)
                {
                    // A new delta starts at zero on every axis when the target's name differs from
                    // the last one. Its zero scale is correct because the flush adds it to the
                    // base scale.
                    if (m_shiftXPos == null || m_shiftXPos.ObjectName != lCurrentObject.m_object.name)
                    {
                        m_shiftXPos = new SPObject()
                        {
                            ObjectName = lCurrentObject.m_object.name,
                            Sx = 0, Sy = 0, Sz = 0, // Scale offset, added to the stored scale
                        };
                    }

                    // Is there a player preference for the object around already ? If not, come-up with one with current transform
                    SPObject lCurrentObjectSpTransform = null;
                    // The base state is the stored record with the same name. When none exists,
                    // one is built from the current transform and added to m_playerPrefs, so later
                    // events measure from that same base.
                    if (m_playerPrefs != null)
                    {
                        lCurrentObjectSpTransform = m_playerPrefs.Objects.FirstOrDefault(o => o.ObjectName == lCurrentObject.m_object.name);
                    }

                    if (lCurrentObjectSpTransform == null)
                    {
                        // Support for "storing" by creating a new SPObject instance
                        lCurrentObjectSpTransform = new SPObject()
                        {
                            ObjectName = lCurrentObject.m_object.name,
                            Tx = lCurrentObject.m_object.transform.position.x,
                            Ty = lCurrentObject.m_object.transform.position.y,
                            Tz = lCurrentObject.m_object.transform.position.z,

                            Rx = lCurrentObject.m_object.transform.eulerAngles.x,
                            Ry = lCurrentObject.m_object.transform.eulerAngles.y,
                            Rz = lCurrentObject.m_object.transform.eulerAngles.z,

                            Sx = lCurrentObject.m_object.transform.localScale.x,
                            Sy = lCurrentObject.m_object.transform.localScale.y,
                            Sz = lCurrentObject.m_object.transform.localScale.z
                        };

                        // Plus, store it in the playerPref buffer
                        if (m_playerPrefs == null)
                        {
                            m_playerPrefs = new XmlPlayerPrefs();
                            m_playerPrefs.Objects = new List<SPObject>();
                        }
                        m_playerPrefs.Objects.Add(lCurrentObjectSpTransform);
                    }

                    bool mustFlush = false;
                    switch (_action)
                    {
                        // saveAllOffsets writes live transforms, which already include earlier
                        // shifts, and replaces m_playerPrefs. Resetting the delta then makes later
                        // Relative events measure from the newly stored state.
                        case ShiftXAction.Store:
                            // Write it using the standard mechanism
                            saveAllOffsets();

                            // Prepare to shifting things from now on
                            m_shiftXPos = new SPObject()
                            {
                                ObjectName = lCurrentObject.m_object.name,
                            };
                            break;
                        // With a zero delta, the flush below puts the object back at its base
                        // record.
                        case ShiftXAction.Reset:
                            // Support for resetting: set shifting pos to null
                            m_shiftXPos = new SPObject()
                            {
                                ObjectName = lCurrentObject.m_object.name,
                            };

                            // Just mark the state to flush the object to reset its state to the SPObject instance (most probably the scene), which is not null for sure at this point
                            mustFlush = true;
                            break;
                        // The factory record becomes the base for this event only; it is not put
                        // into m_playerPrefs. If the factory file or a record with this name is
                        // missing, nothing changes.
                        case ShiftXAction.FactoryReset:
                            if (File.Exists(k_factoryPlayerPrefsFileName))
                            {
                                var lFactoryXmlPlayerPrefs = Helpers.ReadFromXml<XmlPlayerPrefs>(k_factoryPlayerPrefsFileName);
                                var lFactoryObjectTransform = lFactoryXmlPlayerPrefs.Objects.FirstOrDefault(o => o.ObjectName == lCurrentObject.m_object.name);
                                if (lFactoryObjectTransform != null)
                                {
                                    lCurrentObjectSpTransform = lFactoryObjectTransform;
                                    m_shiftXPos = new SPObject()
                                    {
                                        ObjectName = lCurrentObject.m_object.name,
                                    };
                                    // Just mark the state to flush the object to reset its state to the SPObject instance (most probably the scene), which is not null for sure at this point
                                    mustFlush = true;
                                }
                            }
                            break;
                        // The value replaces, rather than adds to, the delta on one axis of one
                        // type. Example: Translation X 0.02, then Translation Y 0.01, gives a
                        // delta of (0.02, 0.01, 0). A later Translation X 0.05 gives (0.05, 0.01,
                        // 0).
                        case ShiftXAction.Relative:
                            // Support for shifting relatively to the current (playerPref?) state
                            mustFlush = true;
                            switch (_type)
                            {
                                case ShiftXType.Translation:
                                    m_shiftXPos.Tx = _axis == ShiftXAxis.X ? _value : m_shiftXPos.Tx;
                                    m_shiftXPos.Ty = _axis == ShiftXAxis.Y ? _value : m_shiftXPos.Ty;
                                    m_shiftXPos.Tz = _axis == ShiftXAxis.Z ? _value : m_shiftXPos.Tz;
                                    break;
                                case ShiftXType.Rotation:
                                    m_shiftXPos.Rx = _axis == ShiftXAxis.X ? _value : m_shiftXPos.Rx;
                                    m_shiftXPos.Ry = _axis == ShiftXAxis.Y ? _value : m_shiftXPos.Ry;
                                    m_shiftXPos.Rz = _axis == ShiftXAxis.Z ? _value : m_shiftXPos.Rz;
                                    break;
                                case ShiftXType.Scale:
                                    m_shiftXPos.Sx = _axis == ShiftXAxis.X ? _value : m_shiftXPos.Sx;
                                    m_shiftXPos.Sy = _axis == ShiftXAxis.Y ? _value : m_shiftXPos.Sy;
                                    m_shiftXPos.Sz = _axis == ShiftXAxis.Z ? _value : m_shiftXPos.Sz;
                                    break;
                            }
                            break;
                    }

                    if (mustFlush)
                    {
                        // Rebuilds the transform as base plus delta. Translate works in the
                        // object's own space, using its rotation before the next line restores the
                        // base angles. The rotation delta is then applied about the world X, Y and
                        // Z axes in that order. Scale is added: a base of (1,1,1) with Sx 0.1
                        // gives (1.1,1,1).
                        lCurrentObject.m_object.transform.position = lCurrentObjectSpTransform.Position;
                        lCurrentObject.m_object.transform.Translate(m_shiftXPos.Position);
                        lCurrentObject.m_object.transform.eulerAngles = lCurrentObjectSpTransform.Rotation;
                        lCurrentObject.m_object.transform.Rotate(Vector3.right * m_shiftXPos.Rx, Space.World);
                        lCurrentObject.m_object.transform.Rotate(Vector3.up * m_shiftXPos.Ry, Space.World);
                        lCurrentObject.m_object.transform.Rotate(Vector3.forward * m_shiftXPos.Rz, Space.World);
                        lCurrentObject.m_object.transform.localScale = lCurrentObjectSpTransform.Scale + m_shiftXPos.Scale;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the current in-memory records to a separate test file, leaving PlayerPrefs.xml
        /// untouched.
        /// </summary>
        private void TestSave()
        {
            Helpers.SerializeToXmlFile(m_playerPrefs, "test_playerprefs.xml", false);
        }

        /// <summary>
        /// Reads the test file back and only logs the result; no transform or field changes.
        /// </summary>
        private void TestLoad()
        {
            var lPlayerPrefs = Helpers.ReadFromXml<XmlPlayerPrefs>("test_playerprefs.xml");
            Debug.Log("Loaded test PlayerPrefs: " + lPlayerPrefs);
        }

        /// <summary>
        /// Without PlayerPrefs.xml this returns at once, leaving m_playerPrefs and all transforms
        /// unchanged. Entries with an object take their stored transform, or have a record built
        /// from the current one in memory only, which is not written to disk. Entries without an
        /// object get a record attached for use when their scene loads.
        /// </summary>
        public void loadAllObjectOffsets()
        {
            XmlSerializer lSerializer = new XmlSerializer(typeof(XmlPlayerPrefs));

            
            if (File.Exists(k_playerPrefsFileName))
            {
                using (StreamReader lStreamReader = new StreamReader(k_playerPrefsFileName, Encoding.UTF8))
                {
                    m_playerPrefs = lSerializer.Deserialize(lStreamReader) as XmlPlayerPrefs;
                }
            }
            else
            {
                return;
            }

            foreach (var lObject in m_objectByTag)
            {
                if (lObject.m_object != null && m_playerPrefs != null)
                {
                    var lObjectPrefs = m_playerPrefs.Objects.FirstOrDefault(o => o.ObjectName == lObject.m_object.name);
                    if (lObjectPrefs == null)
                    {
                        m_playerPrefs.Objects.Add(new SPObject()
                        {
                            ObjectName = lObject.m_object.name,
                            Tx = lObject.m_object.transform.position.x,
                            Ty = lObject.m_object.transform.position.y,
                            Tz = lObject.m_object.transform.position.z,

                            Rx = lObject.m_object.transform.eulerAngles.x,
                            Ry = lObject.m_object.transform.eulerAngles.y,
                            Rz = lObject.m_object.transform.eulerAngles.z,

                            Sx = lObject.m_object.transform.localScale.x,
                            Sy = lObject.m_object.transform.localScale.y,
                            Sz = lObject.m_object.transform.localScale.z
                        });
                    }
                    else
                    {
                        lObject.m_object.transform.position = lObjectPrefs.Position;
                        lObject.m_object.transform.eulerAngles = lObjectPrefs.Rotation;
                        lObject.m_object.transform.localScale = lObjectPrefs.Scale;
                    }
                }
                else if (m_playerPrefs != null)
                {
                    // The record name is the object path with the scene name and a slash removed.
                    // Example: scene "Lab" and path "Lab/Desk" give "Desk". A path without that
                    // prefix is used unchanged.
                    var lObjectName = lObject.m_objectPath.Replace(lObject.m_sceneName + "/", string.Empty);
                    var lObjectPrefs = m_playerPrefs.Objects.FirstOrDefault(o => o.ObjectName == lObjectName);
                    if (lObjectPrefs == null)
                    {
                        // A missing record gets zero position and rotation with unit scale, so
                        // applying it later places the object at the origin.
                        lObjectPrefs = new SPObject()
                        {
                            ObjectName = lObjectName,
                            Sx = 1f,
                            Sy = 1f,
                            Sz = 1f
                        };
                        m_playerPrefs.Objects.Add(lObjectPrefs);
                    }

                    lObject.m_spObject = lObjectPrefs;
                }
            }
        }

        /// <summary>
        /// public method to add a specified x,y,z object offset (see also OnKeyInput(..))
        /// </summary>
        /// <param name="_offsetX"></param>
        /// <param name="_offsetY"></param>
        /// <param name="_offsetZ"></param>
        public void addOffset(float _offsetX, float _offsetY, float _offsetZ)
        {
            // Moves only the first entry judged active, in world space, by adding the offset to
            // its position; the handler's isActivated counts when the component exists.
            // saveAllOffsets runs even when no entry moved.
            foreach (var lObject in m_objectByTag)
            {
                if (lObject.m_object != null)
                {
                    bool lObjectActive = false;
                    var lHandler = lObject.m_object.GetComponent<IIxrovelRensazoHandlerDoNotUseItForAnyOtherGameObjectDangerDeMort>();
                    if (lHandler != null)
                    {
                        lObjectActive = lHandler.isActivated();
                    }
                    else
                    {
                        lObjectActive = lObject.m_object.activeSelf;
                    }

                    if (lObjectActive)
                    {
                        lObject.m_object.transform.position += new Vector3(_offsetX, _offsetY, _offsetZ);
                        break;
                    }
                }
            }

            saveAllOffsets();
        }

        /// <summary>
        /// public method to add a specified x,y,z object rotationoffset (see also OnKeyInput(..))
        /// </summary>
        /// <param name="_offsetX"></param>
        /// <param name="_offsetY"></param>
        /// <param name="_offsetZ"></param>
        public void addRotationOffset(float _offsetX, float _offsetY, float _offsetZ)
        {
            // Turns the first active entry about the world X, Y and Z axes, in that order, by the
            // given degrees, then saves.
            foreach (var lObject in m_objectByTag)
            {
                if (lObject.m_object != null)
                {
                    bool lObjectActive = false;
                    var lHandler = lObject.m_object.GetComponent<IIxrovelRensazoHandlerDoNotUseItForAnyOtherGameObjectDangerDeMort>();
                    if (lHandler != null)
                    {
                        lObjectActive = lHandler.isActivated();
                    }
                    else
                    {
                        lObjectActive = lObject.m_object.activeSelf;
                    }

                    if (lObjectActive)
                    {
                        lObject.m_object.transform.Rotate(Vector3.right * _offsetX, Space.World);
                        lObject.m_object.transform.Rotate(Vector3.up * _offsetY, Space.World);
                        lObject.m_object.transform.Rotate(Vector3.forward * _offsetZ, Space.World);
                        break;
                    }
                }
            }

            saveAllOffsets();
        }

        /// <summary>
        /// public method to add a specified x,y,z object scaling offset (see also OnKeyInput(..))
        /// </summary>
        /// <param name="_scaleX"></param>
        /// <param name="_scaleY"></param>
        /// <param name="_scaleZ"></param>
        public void addScaleOffset(float _scaleX, float _scaleY, float _scaleZ)
        {
            // Adds to local scale: (1,1,1) plus one 'a' step gives (1.001,1,1). The result is then
            // saved.
            foreach (var lObject in m_objectByTag)
            {
                if (lObject.m_object != null)
                {
                    bool lObjectActive = false;
                    var lHandler = lObject.m_object.GetComponent<IIxrovelRensazoHandlerDoNotUseItForAnyOtherGameObjectDangerDeMort>();
                    if (lHandler != null)
                    {
                        lObjectActive = lHandler.isActivated();
                    }
                    else
                    {
                        lObjectActive = lObject.m_object.activeSelf;
                    }

                    if (lObjectActive)
                    {
                        lObject.m_object.transform.localScale += new Vector3(_scaleX, _scaleY, _scaleZ);
                        break;
                    }
                }
            }

            saveAllOffsets();
        }

        /// <summary>
        /// Save all the objects to the file
        /// </summary>
		public void saveAllOffsets()
        {
            // First refreshes the active entry's record from its live transform. The file is then
            // rebuilt from the entries alone, so records whose names match no entry are not
            // written.
            if (ActiveObject != null)
            {
                ActiveObject.SaveOffset();
            }

            XmlPlayerPrefs lXMLPlayerPrefs = new XmlPlayerPrefs();
            lXMLPlayerPrefs.Objects = new List<SPObject>();
            // Entries are grouped by object name and only the first of each group is kept. Several
            // tags that share one object therefore produce a single XML record. An entry with
            // neither an object nor a stored record has nothing to write.
            var lDistinctObjects = m_objectByTag
                .Where(x => x.m_object != null || x.m_spObject != null)
                .GroupBy(x => x.m_object == null ? x.m_spObject.ObjectName : x.m_object.name)
                .Select(x => x.First());
            foreach (var lObject in lDistinctObjects)
            {
                // Entries with an object store their live transform. The others store the attached
                // record, which keeps the saved values of a scene that is not loaded.
                if (lObject.m_object != null)
                {
                    lXMLPlayerPrefs.Objects.Add(new SPObject()
                    {
                        ObjectName = lObject.m_object.name,
                        Tx = lObject.m_object.transform.position.x,
                        Ty = lObject.m_object.transform.position.y,
                        Tz = lObject.m_object.transform.position.z,

                        Rx = lObject.m_object.transform.eulerAngles.x,
                        Ry = lObject.m_object.transform.eulerAngles.y,
                        Rz = lObject.m_object.transform.eulerAngles.z,

                        Sx = lObject.m_object.transform.localScale.x,
                        Sy = lObject.m_object.transform.localScale.y,
                        Sz = lObject.m_object.transform.localScale.z
                    });
                }
                else
                {
                    lXMLPlayerPrefs.Objects.Add(lObject.m_spObject);
                }
            }
            
            // The factory copy is made at the first save that finds PlayerPrefs.xml present and no
            // factory file. It therefore holds the state from before that save's overwrite. When
            // PlayerPrefs.xml does not exist yet, the copy waits for a later save.
            if (!File.Exists(k_factoryPlayerPrefsFileName))
            {
                if (File.Exists(k_playerPrefsFileName))
                {
                    File.Copy(k_playerPrefsFileName, k_factoryPlayerPrefsFileName);
                }
            }
            XmlSerializer lSerializer = new XmlSerializer(typeof(XmlPlayerPrefs));
            // Overwrites the file in UTF-8, then adopts the new list as the in-memory records.
            using (StreamWriter lStreamWriter = new StreamWriter(k_playerPrefsFileName, false, Encoding.UTF8))
            {
                lSerializer.Serialize(lStreamWriter, lXMLPlayerPrefs);
            }

            m_playerPrefs = lXMLPlayerPrefs;
        }
		
		/// <summary>
		/// Expects a scene element holding object elements, each with child object, tag and plate
		/// elements. Only names that match a GameObject in the current entries are kept, and the
		/// new entries carry only object, tag and plate, with no scene or path.
		/// </summary>
		private void LoadObjectsDefinitionFromXMLFile(string _filename)
		{
			XmlDocument xmlDoc = new XmlDocument();
			// With no resolver, document type declarations and external entities are not fetched
			// while loading.
			xmlDoc.XmlResolver = null;
			try
			{
				// A parse failure is logged and the entry array is left as it was.
				xmlDoc.Load(_filename);
			}
			catch (XmlException e)
			{
				Debug.LogWarningFormat("Error parsing the configuration file: \n" + _filename);
				Debug.LogWarningFormat("Error description: " + e);
				return;
			}
			
			try
			{
				List<TagObject> lObjectByTags = new List<TagObject>();
				
				// we should have only 1 scene
				XmlNodeList objectNodes = xmlDoc.SelectNodes("scene/object");
				
				foreach (XmlNode node in objectNodes)
				{
					string lObjectName = node.SelectSingleNode("object")?.InnerText;
					string lTag = node.SelectSingleNode("tag")?.InnerText;
					string lPlateValue = node.SelectSingleNode("plate")?.InnerText;
					TagObject lTagObject = m_objectByTag.FirstOrDefault(t => t.m_object != null && t.m_object.name == lObjectName);
					GameObject lObject = null;
					if(lTagObject != null)
					{
						lObject = lTagObject.m_object;
					}

					// A missing or empty plate leaves Int32.MinValue. When TryParse fails, it sets
					// lPlate to 0, so "<plate>x</plate>" gives 0.
					int lPlate = Int32.MinValue;
					if (!String.IsNullOrEmpty(lPlateValue))
					{
						Int32.TryParse(lPlateValue, out lPlate);
					}
					
					if(lObject != null)
					{
						TagObject lNewTagObject = new TagObject
						{
							m_object = lObject,
							m_tag = lTag,
							m_plate = lPlate
						};
						
						lObjectByTags.Add(lNewTagObject);
					}
					else
					{
						Debug.LogError(string.Format("Object corresponding to the tag {0} is not found!", lTag));
					}
				}
				
				// The array is replaced only after every node is processed, and entries that match
				// no node are dropped. An exception caught below leaves the old array in place.
				m_objectByTag = lObjectByTags.ToArray();
			}
			catch (FormatException e)
			{
				Debug.Log("XML Format Exception: " + e);
			}
			catch (OverflowException e)
			{
				Debug.Log("XML Overflow Exception: " + e);
			}
		}

        /// <summary>
        /// These signatures match the private handlers, which OnEnable attaches to the action's
        /// events.
        /// </summary>
        private delegate void TagChangedDelegate(string _tag, int _deviceId, EmitterDeviceType _deviceType);
        private delegate void PlateChangedDelegate(int _newPlate);
        private delegate void KeyInputDelegate(char _key, KeyCode _keyCode);
        private delegate void ShiftXEventDelegate(ShiftXAction _action, ShiftXType _type, ShiftXAxis _axis, float _value, string _tag);

        /// <summary>
        /// Left at its default until the first scene load. A default Scene is not valid, so
        /// SetActiveObject skips both the teardown and the already-loaded check until then.
        /// </summary>
        private Scene m_currentObjectScene;
    }
}
