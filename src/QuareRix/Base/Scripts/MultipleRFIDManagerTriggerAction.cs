/*
 * Coordinates several Phidgets RFID readers, each wrapped in a MultipleRFIDSingleDeviceTrigger
 * listed in m_devices, and republishes their tag changes as one stream of trigger data. The nested
 * action receives three kinds of input and raises one event per kind. Per-reader tag reports are
 * checked for conflicts. Digit keys simulate tags. Object-change notices replay the last real
 * tags. The nested trigger emits tag-changed and shift-X-allowed data. Start may overwrite serial
 * numbers and m_canBeWrong from a JSON file, and Update retries Initialize until enough devices
 * are seen, then rotates the single active antenna through the readers. Per-device tag state lives
 * in DeviceDefinition and is written only by SetNewTagForDevice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Phidgets;
using Phidgets.Events;
using QuareRix.Base.Scripts.Common;
using UnityEngine;

namespace QuareRix.Base.Scripts
{
    public class MultipleRFIDManagerTriggerAction : AMonoBehaviourTriggerAction
    {

        protected override AAction Action { get { return m_action; } }
        protected override ATrigger Trigger { get { return m_internalTrigger; } }

        private MultipleRFIDManagerActionImpl m_action = new MultipleRFIDManagerActionImpl();
        private MultipleRFIDManagerTriggerImpl m_internalTrigger = new MultipleRFIDManagerTriggerImpl();
        /// <summary>
        /// Tag values counted as "no tag". A device holding one is not a real holder in conflict
        /// checks or in the shift-X count, and it never becomes m_lastNotEmptyTag.
        /// </summary>
        private HashSet<string> m_noTagIds = new HashSet<string>{ "000000"};
        /// <summary>
        /// Its Devices count gates Initialize: readers are opened only once it lists at least
        /// m_devices.Length devices.
        /// </summary>
        private Phidgets.Manager m_phidgetsRFIDManager = new global::Phidgets.Manager();

        /// <summary>
        /// Array order is the antenna rotation order. m_deviceId must match the DeviceId carried by
        /// incoming tag data and the ids in the JSON file.
        /// </summary>
        public DeviceDefinition[] m_devices;
        /// <summary>
        /// Read in Start only when m_loadDevicesFromJson is set and the file exists. It holds a
        /// JSON array of DeviceDefinition.
        /// </summary>
        public string m_configFileName;
        public bool m_loadDevicesFromJson;

        /// <summary>
        /// Set once enough devices are present, even if opening a reader then fails. Only
        /// OnReaderDetached clears it and allows another attempt.
        /// </summary>
        private bool m_triedToInitialize = false;
        private bool m_initializationSucceeded = false;

        private int m_frameCnt;
        /// <summary>
        /// Frames each reader keeps its antenna on. With 3 readers and 20 frames, a full cycle is
        /// 60 frames.
        /// </summary>
        public int m_switchRFIDAfterFrameNumber = 20;

        /// <summary>
        /// When false, a real tag reported by one device while another holds it is resolved in
        /// OnTagChanged through m_canBeWrong.
        /// </summary>
        public bool m_sameTagAllowedOnMultipleDevices = true;
        public bool m_resendInformationOnObjectChange = false;

        /// <summary>
        /// -1 means no slot is chosen. The first digit key picks a slot, and the second picks a tag
        /// within it.
        /// </summary>
        private int m_currentSlot = -1;
        /// <summary>
        /// Simulated tags: the outer key is a slot compared with m_deviceId, the inner key a digit
        /// key. Pressing '1' then '3' gives the device with id 1 the value under '3' in slot 1.
        /// Empty entries still fire a change, but m_lastNotEmptyTag stays as it was.
        /// </summary>
        private Dictionary<int, Dictionary<char, string>> m_simTagsDict = new Dictionary<int, Dictionary<char, string>>()
        {
            { 0, new Dictionary<char, string>(){
                { '0', "000000" }, 
                { '1', "Swatch_gent_df_01" }, 
                { '2', "Swatch_gent_c_01"  },
                { '3', "Swatch_newgent_df_01" }, 
                { '4', "Swatch_newgent_c_01" }, 
                { '5', "" }, 
                { '6', "" }, 
                { '7', "" }, 
                { '8', "" }, 
                { '9', "" }, } },
            { 1, new Dictionary<char, string>(){ 
                { '0', "000000" }, 
                { '1', "Swatch_gent_df_01" }, 
                { '2', "Swatch_gent_c_01" }, 
                { '3', "Swatch_newgent_df_01" }, 
                { '4', "Swatch_newgent_c_01" }, 
                { '5', "Swatch_gent_w_01" }, 
                { '6', "Swatch_newgent_w_01" }, 
                { '7', "" }, 
                { '8', "" }, 
                { '9', "" }, } }, 
            { 2, new Dictionary<char, string>(){ 
                { '0', "000000" }, 
                { '1', "Swatch_gent_df_01" }, 
                { '2', "Swatch_gent_c_01" }, 
                { '3', "Swatch_newgent_df_01" }, 
                { '4', "Swatch_newgent_c_01" }, 
                { '5', "" }, 
                { '6', "" }, 
                { '7', "" }, 
                { '8', "" }, 
                { '9', "" }, } }, 
        };
        private const string k_simTagDictFilename = "MultipleRFIDSimulationConfig(Debug).json";

        /// <summary>
        /// Unity calls Start before this object's first Update, so serial numbers from the file are
        /// set before Initialize reads them.
        /// </summary>
        private void Start()
        {
            if (m_loadDevicesFromJson && System.IO.File.Exists(m_configFileName))
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(m_configFileName))
                {
                    var pairedDevices = JsonConvert.DeserializeObject<DeviceDefinition[]>(sr.ReadToEnd());
                    if (pairedDevices != null)
                    {
                        foreach (var pairedDevice in pairedDevices)
                        {
                            // Matched by m_deviceId. File entries with no matching device are
                            // ignored, and if ids repeat in the file the last entry wins. Only the
                            // serial number and m_canBeWrong are copied.
                            foreach(var device in m_devices)
                            {
                                if (pairedDevice.m_deviceId == device.m_deviceId)
                                {
                                    device.m_serialNumber = pairedDevice.m_serialNumber;
                                    device.m_canBeWrong = pairedDevice.m_canBeWrong;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The manager is opened before its handlers are attached. The action events route incoming
        /// trigger data to this component.
        /// </summary>
        private void OnEnable()
        {
			m_phidgetsRFIDManager.open();
            m_phidgetsRFIDManager.Attach += OnReaderAttached;
            m_phidgetsRFIDManager.Detach += OnReaderDetached;
            m_phidgetsRFIDManager.Error += OnReaderError;

            m_action.OnTagChanged += OnTagChanged;
            m_action.OnKeyInput += OnKeyInput;
            m_action.OnObjectChanged += OnObjectChanged;
        }

        private void OnDisable()
        {
            m_phidgetsRFIDManager.Attach -= OnReaderAttached;
            m_phidgetsRFIDManager.Detach -= OnReaderDetached;
            m_phidgetsRFIDManager.Error -= OnReaderError;

            // Each reader's Close does nothing if that reader was never initialized.
            foreach (DeviceDefinition device in m_devices)
            {
                device.m_RFIDDevice.Close();
            }
            m_phidgetsRFIDManager.close();

            m_action.OnTagChanged -= OnTagChanged;
            m_action.OnKeyInput -= OnKeyInput;
            m_action.OnObjectChanged -= OnObjectChanged;
        }

        private void Update()
        {
            if (m_initializationSucceeded)
            {
                ++m_frameCnt;
                // Counting restarts at 0 on every switch, so m_frameCnt never exceeds
                // m_switchRFIDAfterFrameNumber. If no reader reports an active antenna, nothing
                // changes.
                if (m_frameCnt % m_switchRFIDAfterFrameNumber == 0)
                {
                    m_frameCnt = 0;
                    // Assumes only one reader is active; the loop stops once it has been switched.
                    for (int i = 0; i < m_devices.Length; ++i)
                    {
                        if (m_devices[i].m_RFIDDevice.IsActive)
                        {
                            // The last reader hands over to the first. With 3 readers, an active
                            // index 2 deactivates 2 and activates 0.
                            if (i < m_devices.Length - 1)
                            {
                                m_devices[i].m_RFIDDevice.Deactivate();
                                m_devices[i + 1].m_RFIDDevice.Activate();
                            }
                            else
                            {
                                m_devices[i].m_RFIDDevice.Deactivate();
                                m_devices[0].m_RFIDDevice.Activate();
                            }
                            break;
                        }
                    }
                }
            }
            else if (!m_triedToInitialize)
            {
                Initialize();
            }
        }

        /// <summary>
        /// With too few devices listed, it returns without setting m_triedToInitialize, so the next
        /// Update tries again. On a PhidgetException the loop stops and success stays false.
        /// Because the tried flag is already set, no retry happens until a reader detaches.
        /// </summary>
        private void Initialize()
        {
            if (!m_triedToInitialize)
            {
                if (m_phidgetsRFIDManager.Devices.Count >= m_devices.Length)
                {
                    m_triedToInitialize = true;
                    m_initializationSucceeded = true;

                    for (int i = 0; i < m_devices.Length; ++i)
                    {
                        try
                        {
                            // A reader opened by an earlier initialization is closed first.
                            m_devices[i].m_RFIDDevice.Close();
                            m_devices[i].m_RFIDDevice.Initialize(m_devices[i].m_serialNumber, m_devices[i].m_deviceId);
                            // Each reader's Initialize turns its antenna on. Turning off all but
                            // index 0 leaves the single active reader that Update's rotation
                            // expects.
                            if (i > 0)
                            {
                                m_devices[i].m_RFIDDevice.Deactivate();
                            }
                        }
                        catch (PhidgetException ex)
                        {
                            UnityEngine.Debug.LogWarningFormat("Could not connect Phidgets device #{0}: {1}", m_devices[i].m_serialNumber, ex.Description);
                            m_initializationSucceeded = false;
                            break;
                        }
                    }
                }
            }
        }

        private void OnReaderAttached(object sender, AttachEventArgs e)
        {
            string s = string.Format("Device {0}; Serial No {1}; Version {2}", e.Device.Name, e.Device.SerialNumber, e.Device.Version);
            Debug.Log("RFID Device Attached: " + s);
        }

        private void OnReaderDetached(object sender, DetachEventArgs e)
        {
            string s = string.Format("Device {0}; Serial No {1}; Version {2}", e.Device.Name, e.Device.SerialNumber, e.Device.Version);
            Debug.LogError("RFID Device Detached: " + s);
            // Stops the switching and lets Update call Initialize again once enough readers are
            // present.
            m_initializationSucceeded = false;
            m_triedToInitialize = false;
        }

        private void OnReaderError(object sender, ErrorEventArgs e)
        {
            string s = string.Format("Error {0} : {1}", e.Code, e.Description);
            Debug.LogError("RFID Device Error: " + s);
        }

        /// <summary>
        /// Closes the readers and the manager on quit, as OnDisable does.
        /// </summary>
        void OnApplicationQuit()
        {
			foreach (DeviceDefinition device in m_devices)
			{
				device.m_RFIDDevice.Close();
			}
			m_phidgetsRFIDManager.close();
        }

        /// <summary>
        /// Applies a device's tag report. No-tag values, or reports when sharing is allowed, are
        /// applied at once. Otherwise it looks for another device holding the same tag, and if none
        /// exists the tag is applied. On a clash, a device that cannot be wrong takes the tag from
        /// one that can. If neither can be wrong, an error is logged and nothing changes. A report
        /// from a device that can be wrong is dropped.
        /// </summary>
        private void OnTagChanged(string _tag, int _deviceId)
        {
            foreach (DeviceDefinition device in m_devices)
            {
                if (device.m_deviceId == _deviceId)
                {
                    if (!m_noTagIds.Contains(_tag) && !m_sameTagAllowedOnMultipleDevices)
                    {
                        bool bIsItemMultiplied = false;
                        DeviceDefinition foundDevice = null;
                        foreach (DeviceDefinition d in m_devices)
                        {
                            if (d.m_currentTag == _tag && d.m_deviceId != _deviceId)
                            {
                                foundDevice = d;
                                bIsItemMultiplied = true;
                                break;
                            }
                        }

                        if (bIsItemMultiplied)
                        {
                            if (!device.m_canBeWrong)
                            {
                                if (foundDevice.m_canBeWrong)
                                {
                                    // Example: device 1 holds X and can be wrong, and device 2
                                    // reports X and cannot. Device 2 is set to X and device 1
                                    // falls back to its previous tag.
                                    SetNewTagForDevice(device, _tag);
                                    // This call moves the tag just taken away into
                                    // foundDevice.m_previousTag.
                                    SetNewTagForDevice(foundDevice, foundDevice.m_previousTag);
                                }
                                else
                                {
                                    Debug.LogError(string.Format("Two devices {0} and {1} have the same tag {2} and cannot be wrong!", device.m_deviceId, foundDevice.m_deviceId, _tag));
                                }
                            }
                        }
                        else
                        {
                            SetNewTagForDevice(device, _tag);
                        }
                    }
                    else
                    {
                        SetNewTagForDevice(device, _tag);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Every tag change passes through here. The old tag is shifted to m_previousTag, the
        /// change is emitted with the device id, and the shift-X state is recomputed against the
        /// new tags.
        /// </summary>
        private void SetNewTagForDevice(DeviceDefinition _device, string _newTag)
        {
            _device.m_previousTag = _device.m_currentTag;
            _device.m_currentTag = _newTag;
            if (!string.IsNullOrEmpty(_newTag) && !m_noTagIds.Contains(_newTag))
            {
                _device.m_lastNotEmptyTag = _newTag;
            }

            m_internalTrigger.TriggerRFIDTagChanged(_newTag, _device.m_deviceId);
            VerifyIfShiftXAllowed();
        }

        /// <summary>
        /// Shift X is allowed when exactly one device holds a real tag. Tags "000000", "A" and ""
        /// count 1, so it is allowed; two real tags or none disallow it. It fires on every call,
        /// even if the value is unchanged.
        /// </summary>
        private void VerifyIfShiftXAllowed()
        {
            int tagsCnt = 0;
            foreach (DeviceDefinition d in m_devices)
            {
                if (!m_noTagIds.Contains(d.m_currentTag) && !string.IsNullOrEmpty(d.m_currentTag))
                {
                    tagsCnt++;
                }
            }
            if (tagsCnt == 1)
            {
                m_internalTrigger.AllowShiftX(true);
            }
            else
            {
                m_internalTrigger.AllowShiftX(false);
            }
        }

        /// <summary>
        /// Subtracting 48 turns a digit character into its number, so '2' becomes slot 2. It
        /// returns false when a slot is already chosen, so the caller treats the key as the tag
        /// choice.
        /// </summary>
        private bool SelectSlot(int _key)
        {
            if (m_currentSlot == -1)
            {
                m_currentSlot = _key - 48;
                UnityEngine.Debug.LogFormat("Selected slot #{0}", m_currentSlot);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles a two-digit sequence; non-digit keys are ignored. The slot resets after the
        /// second digit even if the lookup fails. So '7' then '1' selects slot 7, finds no
        /// dictionary for it, and changes nothing.
        /// </summary>
        private void OnKeyInput(char _key, KeyCode _keyCode)
        {
            if (_key >= '0' && _key <= '9')
            {
                UnityEngine.Debug.LogFormat("keyinput: {0}", _key);
                if (!SelectSlot(_key))
                {
                    Dictionary<char, string> dict;
                    string item;
                    if (m_simTagsDict.TryGetValue(m_currentSlot, out dict))
                    {
                        if (dict.TryGetValue(_key, out item))
                        {
                            UnityEngine.Debug.LogFormat("newtagfordevice: {0} - {1}", m_currentSlot, item);
                            foreach (DeviceDefinition device in m_devices)
                            {
                                // Sets the tag directly and skips the conflict rules in
                                // OnTagChanged.
                                if (device.m_deviceId == m_currentSlot)
                                {
                                    SetNewTagForDevice(device, item);
                                }
                            }
                        }
                    }
                    m_currentSlot = -1;
                }
            }
        }

        /// <summary>
        /// Resends each device's m_lastNotEmptyTag, so listeners tied to the new object get the
        /// last known tags. This also makes that tag current even if the reader now reads nothing.
        /// A device that never held a real tag resends null.
        /// </summary>
        private void OnObjectChanged(string _newObject)
        {
            if (m_resendInformationOnObjectChange && !string.IsNullOrEmpty(_newObject))
            {
                foreach (DeviceDefinition device in m_devices)
                {
                    UnityEngine.Debug.LogFormat("Resending information from reader {0} with tag {1}", device.m_deviceId, device.m_lastNotEmptyTag);
                    SetNewTagForDevice(device, device.m_lastNotEmptyTag);
                }
            }
        }

        #region AActionImplementation

        /// <summary>
        /// Receives incoming trigger data and dispatches it by interface. Data implementing several
        /// of the interfaces raises each matching event, in the order tag, key, object.
        /// </summary>
        private class MultipleRFIDManagerActionImpl : AAction
        {
            public override IEnumerable<Type> SupportedTriggerDataTypes
            {
                get
                {
                    List<Type> supportedTypes = new List<Type>();
                    supportedTypes.Add(typeof(ISingleRFIDTagChangedTriggerData));
                    supportedTypes.Add(typeof(IKeyInputTriggerData));
                    supportedTypes.Add(typeof(IObjectChangedTriggerData));
                    return supportedTypes;
                }
            }

            protected override void OnTriggerFired(ITriggerData _source)
            {
                ISingleRFIDTagChangedTriggerData tagChangedData = _source as ISingleRFIDTagChangedTriggerData;
                if (tagChangedData != null)
                {
                    if (OnTagChanged != null)
                    {
                        OnTagChanged(tagChangedData.Tag, tagChangedData.DeviceId);
                    }
                }
                IKeyInputTriggerData keyInputChangedData = _source as IKeyInputTriggerData;
                if (keyInputChangedData != null)
                {
                    if (OnKeyInput != null)
                    {
                        OnKeyInput(keyInputChangedData.Key, keyInputChangedData.KeyCode);
                    }
                }
                IObjectChangedTriggerData objectChangedData = _source as IObjectChangedTriggerData;
                if (objectChangedData != null)
                {
                    if (OnObjectChanged != null)
                    {
                        OnObjectChanged(objectChangedData.ObjectName);
                    }
                }
            }
            public event TagChangedDelegate OnTagChanged;
            public event KeyInputDelegate OnKeyInput;
            public event ObjectChangedDelegate OnObjectChanged;

        }

        #endregion
        #region ATriggerImplementation

        private class MultipleRFIDManagerTriggerImpl : ATrigger
        {
            public override IEnumerable<Type> EmittedTriggerDataTypes
            {
                get
                {
                    List<Type> emittedTypes = new List<Type>();
                    emittedTypes.Add(typeof(IRFIDTagChangedTriggerData));
                    return emittedTypes;
                }
            }

            public void TriggerRFIDTagChanged(string _tag, int _deviceId)
            {
                FireTrigger(new RFIDTagChangedTriggerData(_tag, _deviceId));
            }

            public void AllowShiftX(bool _allowed)
            {
                FireTrigger(new ShiftXAllowedTriggerData(_allowed));
            }

            /// <summary>
            /// Unlike the per-reader data, it carries a DeviceType marking the source as a Phidgets
            /// RFID reader.
            /// </summary>
            public class RFIDTagChangedTriggerData : ATriggerData, IRFIDTagChangedTriggerData
            {
                public RFIDTagChangedTriggerData(string _tag, int _deviceId)
                {
                    Tag = _tag;
                    DeviceId = _deviceId;
                    DeviceType = EmitterDeviceType.PhidgetRFIDReader;
                }

                public string   Tag { get; private set; }
                public int DeviceId { get; private set; }
                public EmitterDeviceType DeviceType{ get; private set; }
            }

            public class ShiftXAllowedTriggerData : ATriggerData, IShiftXAllowedTriggerData
            {
                public ShiftXAllowedTriggerData(bool _allowed)
                {
                    Allowed = _allowed;
                }

                public bool Allowed { get; private set; }
            }
        }

        #endregion

        /// <summary>
        /// Serializable for the Unity inspector. The JsonIgnore fields are runtime state or the
        /// scene-assigned reader, so the JSON file supplies only the serial number, id and
        /// m_canBeWrong.
        /// </summary>
        [Serializable]
        public class DeviceDefinition
        {
            /// <summary>
            /// Must be assigned, because every lifecycle method here calls into it without a null
            /// check.
            /// </summary>
            [JsonIgnore]
            public MultipleRFIDSingleDeviceTrigger m_RFIDDevice;
            public int m_serialNumber;
            public int m_deviceId;

            [JsonIgnore]
            public string m_currentTag;
            [JsonIgnore]
            public string m_previousTag;
            [JsonIgnore]
            public string m_lastNotEmptyTag;

            /// <summary>
            /// In a clash over one tag, a device with this set loses the tag to one without it.
            /// </summary>
            public bool m_canBeWrong;
        }

        /// <summary>
        /// Signatures of the action's events, which this component subscribes to in OnEnable.
        /// </summary>
        private delegate void TagChangedDelegate(string _tag, int _deviceId);
        private delegate void KeyInputDelegate(char _key, KeyCode _keyCode);
        private delegate void ObjectChangedDelegate(string _newObjectName);
    }
}
