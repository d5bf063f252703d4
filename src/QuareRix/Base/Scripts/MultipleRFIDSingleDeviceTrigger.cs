/*
 * Wraps one Phidgets RFID reader and reports its tag arrivals and losses as
 * ISingleRFIDTagChangedTriggerData carrying the reader's id. The Phidgets Tag and TagLost handlers
 * only enqueue "NewTag:<tag>" or "TagLost:<tag>" messages under a lock. Update drains that queue
 * and fires the trigger, so listeners are called from Update. IsActive, Activate and Deactivate
 * use the reader that Initialize creates, and the manager uses them to share antenna time among
 * readers. A loss seen while the antenna is off is held in a flag until Deactivate checks it.
 */
using System.Collections.Generic;
using System.Linq;
using Phidgets.Events;
using QuareRix.Base.Scripts.Common;
using UnityEngine;
using System;

namespace QuareRix.Base.Scripts
{
    public class MultipleRFIDSingleDeviceTrigger : AMonoBehaviourTrigger
    {
        protected override ATrigger Trigger { get { return m_internalTrigger; } }

        private RFIDDeviceTriggerImpl m_internalTrigger = new RFIDDeviceTriggerImpl();
        /// <summary>
        /// Its only entry is the value sent when a tag is lost.
        /// </summary>
        private HashSet<string> m_noTagIds = new HashSet<string> { "000000" };
        
        private int m_deviceId;
        private Phidgets.RFID m_RFID;
        /// <summary>
        /// Tag text as the library reported it, not uppercased; repeat Tag events for it are
        /// dropped. Empty after a loss.
        /// </summary>
        private string m_currentTag = string.Empty;

        /// <summary>
        /// Set when TagLost arrives while the antenna is off, so Deactivate rechecks the tag during
        /// this reader's next active period.
        /// </summary>
        private bool m_iThinkMyTagIsLost;

        /// <summary>
        /// The antenna state is the active flag that the manager's rotation reads and toggles.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return m_RFID.Antenna;
            }
        }

        private Queue<string> m_phidgetsEvents = new Queue<string>();
        private object m_phidgetsEventsLock = new object();

        public void Initialize(int _serialNumber, int _readerId)
        {
            m_RFID = new Phidgets.RFID();
            m_RFID.open(_serialNumber);

            //Wait for attachment, up to a max of 1 second
            m_RFID.waitForAttachment(1000);

            //Turn on the antenna and LED to start reading tags
            m_RFID.Antenna = true;

            //Watch for Tag/TagLost events, which let us know that a new RFID tag is in range, or if a tag has gone out of range
            m_RFID.Tag += OnNewTag;
            // Close detaches both handlers before closing the reader.
            m_RFID.TagLost += OnTagLost;

            m_deviceId = _readerId;
        }

        /// <summary>
        /// Drains under the same lock the handlers use, so no message is added mid-drain. Triggers
        /// fire while the lock is held.
        /// </summary>
        private void Update()
        {
            lock (m_phidgetsEventsLock)
            {
                while(m_phidgetsEvents.Count > 0)
                {
                    OnPhidgetsEventOccurred(m_phidgetsEvents.Dequeue());
                }
            }
        }

        /// <summary>
        /// Drops repeats of the current tag and events with no tag present. For non-PHIDGETS
        /// protocols the message is uppercased but m_currentTag keeps the raw text: "ab12" queues
        /// "NewTag:AB12" and stores "ab12".
        /// </summary>
        private void OnNewTag(object sender, TagEventArgs e)
        {
            if (m_RFID.TagPresent && m_currentTag != e.Tag)
            {
                lock (m_phidgetsEventsLock)
                {
                    if (e.protocol == global::Phidgets.RFID.RFIDTagProtocol.PHIDGETS)
                    {
                        m_phidgetsEvents.Enqueue(string.Format("NewTag:{0}", e.Tag));
                    }
                    else
                    {
                        m_phidgetsEvents.Enqueue(string.Format("NewTag:{0}", e.Tag.ToUpper()));
                    }
                }
                m_currentTag = e.Tag;
            }
        }

        /// <summary>
        /// A loss is trusted only while the antenna is on and the reader shows no tag. Otherwise
        /// the antenna was off for rotation, so the flag is set and Deactivate decides later.
        /// </summary>
        private void OnTagLost(object sender, TagEventArgs e)
        {
            if (((Phidgets.RFID)sender).Antenna)
            {
                if (!m_RFID.TagPresent)
                {
                    UnityEngine.Debug.Log(string.Format("Reader #{0}: No tag", m_deviceId));
                    lock(m_phidgetsEventsLock)
                    {
                        if (e.protocol == global::Phidgets.RFID.RFIDTagProtocol.PHIDGETS)
                        {
                            m_phidgetsEvents.Enqueue(string.Format("TagLost:{0}", e.Tag));
                        }
                        else
                        {
                            m_phidgetsEvents.Enqueue(string.Format("TagLost:{0}", e.Tag.ToUpper()));
                        }
                    }
                    m_currentTag = string.Empty;
                }
            }
            else
            {
                m_iThinkMyTagIsLost = true;
            }
        }


        /// <summary>
        /// Splits at the first colon. "NewTag:AB12" gives type "NewTag" and parameter "AB12".
        /// TagLost ignores its parameter and reports the no-tag value.
        /// </summary>
        private void OnPhidgetsEventOccurred(string _phidgetsEvent)
        {
            int eventTypeEndIndex = _phidgetsEvent.IndexOf(":");
            string eventType = _phidgetsEvent.Substring(0, eventTypeEndIndex);
            string parameter = _phidgetsEvent.Substring(eventTypeEndIndex + 1);
            switch (eventType)
            {
                case "Error":
                    Debug.LogError(parameter);
                    break;
                case "NewTag":
                    m_internalTrigger.TriggerRFIDTagChanged(parameter, m_deviceId);
                    break;
                case "TagLost":
                    var tags = m_noTagIds.ToArray();
                    m_internalTrigger.TriggerRFIDTagChanged(tags[0], m_deviceId);
                    break;
                default:
                    Debug.LogWarning("Unknown Phidgets event: " + _phidgetsEvent);
                    break;
            }
        }

        public void Activate()
        {
            m_RFID.Antenna = true;
        }

        /// <summary>
        /// Runs at the end of this reader's active period, while the antenna is still on. A flagged
        /// loss is cleared if a tag is present again. Otherwise a held tag is reported lost, and
        /// then the antenna goes off.
        /// </summary>
        public void Deactivate()
        {
            if (m_iThinkMyTagIsLost)
            {
                if (m_RFID.TagPresent)
                {
                    m_iThinkMyTagIsLost = false;
                }
                else if (!string.IsNullOrEmpty(m_currentTag))
                {
                    lock(m_phidgetsEventsLock)
                    {
                        m_phidgetsEvents.Enqueue(string.Format("TagLost:{0}", m_currentTag));
                    }
                    m_currentTag = string.Empty;
                    UnityEngine.Debug.Log(string.Format("Reader #{0}: No tag", m_deviceId));
                }
            }
            m_RFID.Antenna = false;
        }

        /// <summary>
        /// Does nothing if Initialize never ran.
        /// </summary>
        public void Close()
        {
            if (m_RFID != null)
            {
                m_RFID.Tag -= OnNewTag;
                m_RFID.TagLost -= OnTagLost;

                m_RFID.close();
            }
        }

        #region ATriggerImplementation

        private class RFIDDeviceTriggerImpl : ATrigger
        {
            public override IEnumerable<Type> EmittedTriggerDataTypes
            {
                get
                {
                    List<Type> emittedTypes = new List<Type>();
                    emittedTypes.Add(typeof(ISingleRFIDTagChangedTriggerData));
                    return emittedTypes;
                }
            }

            public void TriggerRFIDTagChanged(string _tag, int _deviceId)
            {
                FireTrigger(new RFIDTagChangedTriggerData(_tag, _deviceId));
            }

            /// <summary>
            /// Carries only the tag and reader id. The manager compares the id with m_deviceId.
            /// </summary>
            public class RFIDTagChangedTriggerData : ATriggerData, ISingleRFIDTagChangedTriggerData
            {
                public RFIDTagChangedTriggerData(string _tag, int _deviceId)
                {
                    Tag = _tag;
                    DeviceId = _deviceId;
                }

                public string Tag{ get; private set; }
                public int DeviceId { get; private set; }
            }
        }

        #endregion
    }
}
