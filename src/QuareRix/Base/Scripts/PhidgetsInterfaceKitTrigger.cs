using System.Collections.Generic;
using System.Linq;
using System;

using Phidgets;
using Phidgets.Events;

using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts.Common.Action;

using UnityEngine;

using RFIDTagChangedTrigger = QuareRix.Base.Scripts.Common.Triggers.RFIDTagChangedTrigger;
using AggregateTrigger = QuareRix.Base.Scripts.Common.Triggers.AggregateTrigger;
using AggregateAction = QuareRix.Base.Scripts.Common.Action.AggregateAction;

namespace QuareRix.Base.Scripts
{
    public class PhidgetsInterfaceKitTrigger : AMonoBehaviourTriggerAction
    {

        /// <summary>
        /// Above zero, only the device with this serial number is opened; otherwise any device is
        /// opened.
        /// </summary>
        public int m_serialNumber;
        /// <summary>
        /// Sent as the device id with every fired tag.
        /// </summary>
        public int m_deviceId;
        /// <summary>
        /// Maps an input index and state to the tag to fire; the first matching entry wins.
        /// </summary>
        public TagState[] m_tagStates;

        private AggregateTrigger m_internalTrigger = new AggregateTrigger(
            new RFIDTagChangedTrigger()
        );
        /// <summary>
        /// Receives key input so the keyboard can simulate input changes.
        /// </summary>
        private AggregateAction m_action = new AggregateAction(
            new KeyInputAction()
        );

        protected override ATrigger Trigger => m_internalTrigger;
        protected override AAction Action => m_action;

        private InterfaceKit m_phidgetsIfKit = new Phidgets.InterfaceKit();

        /// <summary>
        /// Filled by the library handlers and drained by Update; every access holds
        /// m_phidgetsInterfaceEventsLock.
        /// </summary>
        private Queue<PhidgetDigiInOutEvent> m_phidgetsInterfaceEvents = new Queue<PhidgetDigiInOutEvent>();
        private System.Object m_phidgetsInterfaceEventsLock = new System.Object();

        /// <summary>
        /// A device chosen by serial gets 1000 ms to attach and any device 300 ms. A failure
        /// surfaces as a PhidgetException that is caught and logged.
        /// </summary>
        void Start()
        {
            try
            {
                if (m_serialNumber > 0)
                {
                    m_phidgetsIfKit.open(m_serialNumber);
                    m_phidgetsIfKit.waitForAttachment(1000);
                }
                else
                {
                    m_phidgetsIfKit.open();
                    m_phidgetsIfKit.waitForAttachment(300);
                }
            }
            catch (PhidgetException ex)
            {
                Debug.LogWarning(ex.Message);

                // Only this code enables the command-line simulation. Each "--magnet-state"
                // followed by a value that parses as bool queues one input 0 event, so
                // "--magnet-state false" queues state false; unparsable values are skipped.
                if (ex.Code == 13)
                {
                    //To support testing this without the real hardware, we can add events manually to the queue with the command line
                    string[] args = System.Environment.GetCommandLineArgs();
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (args[i] == "--magnet-state" && (i + 1) < args.Length && bool.TryParse(args[i + 1], out var lState))
                        {
                            lock (m_phidgetsInterfaceEventsLock)
                            {
                                m_phidgetsInterfaceEvents.Enqueue(new PhidgetDigiInOutEvent(lState, 0, DigitalInOutState.SourceType.DigitalInput));
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Dispatches every queued event in arrival order while holding the lock, so handlers on
        /// other threads wait until the frame's events are processed.
        /// </summary>
        void Update()
        {
            lock (m_phidgetsInterfaceEventsLock)
            {
                while (m_phidgetsInterfaceEvents.Count > 0)
                {
                    OnPhidgetsEventOccurred(m_phidgetsInterfaceEvents.Dequeue());
                }
            }
        }

        void OnEnable()
        {
            m_phidgetsIfKit.Error += new Phidgets.Events.ErrorEventHandler(OnInterfaceKitError);
            m_phidgetsIfKit.InputChange += new Phidgets.Events.InputChangeEventHandler(OnInputStateChange);
            m_phidgetsIfKit.OutputChange += new Phidgets.Events.OutputChangeEventHandler(OnOutputStateChange);
            m_phidgetsIfKit.Attach += new Phidgets.Events.AttachEventHandler(OnInterfaceKitAttached);
            m_phidgetsIfKit.Detach += new Phidgets.Events.DetachEventHandler(OnInterfaceKitDetached);

            m_action.GetAction<KeyInputAction>().OnKeyInput += OnKeyInput;
        }

        void OnDisable()
        {
            // Removing a newly created delegate works because delegates compare equal by target
            // and method.
            m_phidgetsIfKit.Error -= new Phidgets.Events.ErrorEventHandler(OnInterfaceKitError);
            m_phidgetsIfKit.InputChange -= new Phidgets.Events.InputChangeEventHandler(OnInputStateChange);
            m_phidgetsIfKit.OutputChange -= new Phidgets.Events.OutputChangeEventHandler(OnOutputStateChange);
            m_phidgetsIfKit.Attach -= new Phidgets.Events.AttachEventHandler(OnInterfaceKitAttached);
            m_phidgetsIfKit.Detach -= new Phidgets.Events.DetachEventHandler(OnInterfaceKitDetached);

            m_action.GetAction<KeyInputAction>().OnKeyInput -= OnKeyInput;
        }

        void OnKeyInput(char _key, KeyCode _keyCode)
        {
            switch (_key)
            {
                case 'm':
                    if (Input.GetKey(KeyCode.I))
                    {
                        lock (m_phidgetsInterfaceEventsLock)
                        {
                            m_phidgetsInterfaceEvents.Enqueue(new PhidgetDigiInOutEvent(true, 0, DigitalInOutState.SourceType.DigitalInput));
                        }
                    }
                    else if (Input.GetKey(KeyCode.O))
                    {
                        lock (m_phidgetsInterfaceEventsLock)
                        {
                            m_phidgetsInterfaceEvents.Enqueue(new PhidgetDigiInOutEvent(false, 0, DigitalInOutState.SourceType.DigitalInput));
                        }
                    }
                    break;

            }
        }

        void OnInterfaceKitAttached(object sender, AttachEventArgs e)
        {
            Debug.LogFormat("Phidgets Interface Kit Attached: Phidgets Interface {0}; Serial No {1}; Version {2}", e.Device.Name, e.Device.SerialNumber, e.Device.Version);
        }

        void OnInterfaceKitDetached(object sender, DetachEventArgs e)
        {
            Debug.LogFormat("Phidgets Interface Kit Detached: Device {0}; Serial No {1}; Version {2}", e.Device.Name, e.Device.SerialNumber, e.Device.Version);
        }

        void OnInterfaceKitError(object sender, Phidgets.Events.ErrorEventArgs e)
        {
            lock (m_phidgetsInterfaceEventsLock)
            {
                Debug.LogWarningFormat("Error in the Interface Kit {0}", e.Description);
            }

        }

        /// <summary>
        /// Only logs and enqueues under the lock; the change is handled later in Update.
        /// </summary>
        void OnInputStateChange(object sender, Phidgets.Events.InputChangeEventArgs e)
        {
            lock (m_phidgetsInterfaceEventsLock)
            {
                Debug.LogFormat("Input state change #{0} : {1}", e.Index, e.Value);

                m_phidgetsInterfaceEvents.Enqueue(new PhidgetDigiInOutEvent(e.Value, e.Index, DigitalInOutState.SourceType.DigitalInput));
            }

        }

        /// <summary>
        /// Output changes are queued too, but OnPhidgetsEventOccurred only logs them as unknown.
        /// </summary>
        void OnOutputStateChange(object sender, Phidgets.Events.OutputChangeEventArgs e)
        {
            lock (m_phidgetsInterfaceEventsLock)
            {
                Debug.LogFormat("Output state change #{0} : {1}", e.Index, e.Value);

                m_phidgetsInterfaceEvents.Enqueue(new PhidgetDigiInOutEvent(e.Value, e.Index, DigitalInOutState.SourceType.DigitalOutput));
            }

        }

        /// <summary>
        /// The null check keeps a second call from closing the kit again.
        /// </summary>
        void OnDestroy()
        {
            if (m_phidgetsIfKit != null)
            {
                m_phidgetsIfKit.close();
                m_phidgetsIfKit = null;
            }
        }

        /// <summary>
        /// Only input changes fire. Each picks the first TagState with the same index and state
        /// whose source is DigitalInput. Example: with entries (0, true, "on") and (0, false,
        /// "off"), an event for input 0 going false fires "off". No match fires nothing, and any
        /// other event type is only logged as a warning.
        /// </summary>
        void OnPhidgetsEventOccurred(PhidgetDigiInOutEvent _phidgetsDigiInEvent)
        {
            switch (_phidgetsDigiInEvent.m_event)
            {
                case PhidgetDigiInOutEvent.EventType.DigiInStateChange:
                    var lTagToFire = m_tagStates.FirstOrDefault(o =>
                        o.m_digiInOutState.m_index == _phidgetsDigiInEvent.m_digiInOutState.m_index
                        && o.m_digiInOutState.m_state == _phidgetsDigiInEvent.m_digiInOutState.m_state
                        && o.m_digiInOutState.m_sourceType == DigitalInOutState.SourceType.DigitalInput
                    );

                    if (lTagToFire != null)
                    {
                        m_internalTrigger.GetTrigger<RFIDTagChangedTrigger>().TriggerRFIDTagChanged(lTagToFire.m_tag, m_deviceId, EmitterDeviceType.PhidgetInterfaceKit);
                    }

                    break;
                default:
                    Debug.LogWarningFormat("{0}: Unknown Phidgets event: {1}", Time.realtimeSinceStartup, _phidgetsDigiInEvent);
                    break;
            }
        }

        /// <summary>
        /// One queued change; the source type decides the event type, and the creation time is
        /// recorded.
        /// </summary>
        public class PhidgetDigiInOutEvent
        {
            public enum EventType
            {
                DigiInStateChange,
                DigiOutStateChange,
                Unknown
            }

            public EventType m_event;
            public DigitalInOutState m_digiInOutState;
            public System.DateTime m_date;

            public PhidgetDigiInOutEvent(bool _state, int _index, DigitalInOutState.SourceType _sourceType)
            {
                m_digiInOutState = new DigitalInOutState()
                {
                    m_state = _state,
                    m_index = _index,
                    m_sourceType = _sourceType
                };

                switch (_sourceType)
                {
                    case DigitalInOutState.SourceType.DigitalInput:
                        m_event = EventType.DigiInStateChange;
                        break;
                    case DigitalInOutState.SourceType.DigitalOutput:
                        m_event = EventType.DigiOutStateChange;
                        break;
                    default:
                        m_event = EventType.Unknown;
                        break;
                }

                m_date = System.DateTime.Now;

                Debug.LogFormat("New PhidgetDigiInOutEvent: index = {0}, state = {1}", m_digiInOutState.m_index, m_digiInOutState.m_state);
            }
        }

        /// <summary>
        /// Inspector-editable description of one digital line: its direction, index and level.
        /// </summary>
        [Serializable]
        public class DigitalInOutState
        {
            public enum SourceType
            {
                DigitalInput,
                DigitalOutput
            }

            public SourceType m_sourceType;
            public int m_index;
            public bool m_state;
        }

        /// <summary>
        /// Pairs a digital line state with the tag fired when that state is reported.
        /// </summary>
        [Serializable]
        public class TagState
        {
            public DigitalInOutState m_digiInOutState;
            public string m_tag;
        }
    }
}
