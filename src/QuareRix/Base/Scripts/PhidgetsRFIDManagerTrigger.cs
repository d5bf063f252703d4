/*
 * Turns RFID tag readings into tag-changed and black-screen triggers. Readings come from a
 * Phidgets reader. If opening the reader fails with code 13, they come instead from --rfid-tag
 * command-line arguments and a TCP socket server. Number keys can also simulate tags taken from
 * the object manager's table. Every source only enqueues a PhidgetEvent under
 * m_phidgetsEventsLock, and Update drains the queue into OnPhidgetsEventOccurred. That method
 * holds back a tag loss for m_tagLostDelay, so a tag that returns in time is never reported, and
 * coroutines later report the loss and optionally black out the client camera.
 */
using Phidgets;
using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts.Common.Action;
using QuareRix.Base.Scripts.Common.Triggers;
using Phidgets.Events;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace QuareRix.Base.Scripts
{
    public class PhidgetsRFIDManagerTrigger : AMonoBehaviourTriggerAction
    {
        /// <summary>
        /// Holds the tag-changed and black-screen triggers that the Trigger property exposes; every
        /// report goes out through GetTrigger on it.
        /// </summary>
        private AggregateTrigger m_internalTrigger;

        /// <summary>
        /// Holds the KeyInputAction whose OnKeyInput event drives the Ctrl+F1 tag overlay.
        /// </summary>
        private AggregateAction m_action;

        /// <summary>
        /// Seconds a lost tag must stay away before the loss is reported; it is also sent, in
        /// milliseconds, with each black-screen trigger.
        /// </summary>
        public float m_tagLostDelay;

        /// <summary>
        /// When false, SetBlackScreen returns at once, so neither the camera swap nor the
        /// black-screen trigger happens.
        /// </summary>
        public bool m_enableBlackScreen;

        /// <summary>
        /// Seconds after a tag loss before the screen goes black; the black-out is stopped if
        /// another event arrives while that loss is still pending.
        /// </summary>
        public float m_blackScreenDelay;

        /// <summary>
        /// A value above zero opens that specific reader and waits up to 1000 ms; otherwise any
        /// reader is opened with a 300 ms wait.
        /// </summary>
        public int m_serialNumber;

        /// <summary>
        /// Stamped on every queued event and passed with every trigger call, so listeners can tell
        /// readers apart.
        /// </summary>
        public int m_deviceId;

        /// <summary>
        /// Ids that stand for no tag; PostTagLostEvent reports the first element as the current tag
        /// after a loss.
        /// </summary>
        private HashSet<string> m_noTagIds;

        private RFID m_phidgetsRFIDReader;

        /// <summary>
        /// Created only when opening the hardware fails with code 13 and stays null otherwise,
        /// which Update and OnDestroy check before using it.
        /// </summary>
        private TCPSocketServer m_socketServer;

        /// <summary>
        /// Port for the fallback socket server; the RFID_SOCKET_PORT environment variable replaces
        /// it when it parses as an integer.
        /// </summary>
        public int m_socketServerPort;

        /// <summary>
        /// Set for the short delayed report of a new tag that follows a flushed loss.
        /// </summary>
        private IEnumerator m_postTagChangedCoroutine;

        /// <summary>
        /// Non-null while a loss is waiting out m_tagLostDelay; OnPhidgetsEventOccurred uses this
        /// to decide whether the next event cancels or flushes the loss.
        /// </summary>
        private IEnumerator m_postTagLostCoroutine;

        /// <summary>
        /// Non-null while the black-out is pending, so it can be stopped when the loss is cancelled
        /// or flushed.
        /// </summary>
        private IEnumerator m_postBlackScreenCoroutine;

        /// <summary>
        /// Tag whose loss is pending; a NewTag for this same tag cancels the loss without any
        /// report.
        /// </summary>
        private string m_tagLost;

        /// <summary>
        /// Tag currently held by the number-key simulation, empty when none; Alpha0 without LeftAlt
        /// reports it as lost.
        /// </summary>
        private string m_keySimCurrentTag;

        /// <summary>
        /// Last tag sent through the tag-changed trigger, shown by the Ctrl+F1 overlay.
        /// </summary>
        private string m_actualTag;

        private const float k_displayDuration = 5f;

        /// <summary>
        /// Shared between the event sources and Update; every access goes through
        /// m_phidgetsEventsLock.
        /// </summary>
        private Queue<PhidgetEvent> m_phidgetsEvents;

        private object m_phidgetsEventsLock;

        private ObjectManagerTriggerAction m_objectManager;

        protected override ATrigger Trigger => m_internalTrigger;

        protected override AAction Action => m_action;

        /// <summary>
        /// The subscriptions here must match the removals in OnDisable, so a disabled component
        /// gets no reader or key callbacks. The first ObjectManagerTriggerAction found, if any,
        /// enables the number-key simulation in Update.
        /// </summary>
        private void OnEnable()
        {
            m_objectManager = Object.FindObjectsOfType<ObjectManagerTriggerAction>().FirstOrDefault();
            m_phidgetsRFIDReader.Error += OnRFIDError;
            m_phidgetsRFIDReader.Tag += OnNewTag;
            m_phidgetsRFIDReader.TagLost += OnTagLost;
            m_action.GetAction<KeyInputAction>().OnKeyInput += OnKeyInput;
        }

        private void OnDisable()
        {
            m_phidgetsRFIDReader.Error -= OnRFIDError;
            m_phidgetsRFIDReader.Tag -= OnNewTag;
            m_phidgetsRFIDReader.TagLost -= OnTagLost;
            m_action.GetAction<KeyInputAction>().OnKeyInput -= OnKeyInput;
        }

        /// <summary>
        /// Ctrl+F1 shows the last reported tag in large red text over the screen for
        /// k_displayDuration seconds, first creating an overlay Canvas if none exists.
        /// </summary>
        private void OnKeyInput(char _key, KeyCode _keyCode)
        {
            // Shows a placeholder while m_actualTag still holds the initial no-tag id set in the
            // constructor.
            string tagText = m_actualTag != "000000" ? m_actualTag : "No Actual Tag";
            if (_keyCode == KeyCode.F1 && Input.GetKey(KeyCode.LeftControl))
            {
                if (!GameObject.Find("Canvas"))
                {
                    new GameObject("Canvas").AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
                }
                // An earlier overlay is removed first, so repeated presses don't stack text
                // objects.
                if (GameObject.Find("DisplayTextTag"))
                {
                    Object.Destroy(GameObject.Find("DisplayTextTag"));
                }
                GameObject displayTextTag = new GameObject("DisplayTextTag")
                {
                    transform = 
                    {
                        parent = GameObject.Find("Canvas").transform
                    }
                };
                Text displayText = displayTextTag.AddComponent<Text>();
                // Sizing the text to the full screen with middle-center alignment puts the tag at
                // the screen centre.
                displayTextTag.GetComponent<RectTransform>().sizeDelta = new Vector2(Screen.width, Screen.height);
                displayText.color = Color.red;
                displayText.alignment = TextAnchor.MiddleCenter;
                displayText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                displayText.fontSize = 80;
                displayText.transform.localPosition = new Vector3(0f, 0f, 0f);
                displayText.text = tagText;
                // Schedules removal after k_displayDuration, 5 seconds.
                Object.Destroy(displayTextTag, k_displayDuration);
            }
        }

        /// <summary>
        /// Opens the hardware reader. If that fails with code 13, the component switches to the
        /// command-line and socket fallback. Any other code is only logged, leaving the number keys
        /// as the only tag source.
        /// </summary>
        private void Start()
        {
            try
            {
                if (m_serialNumber > 0)
                {
                    m_phidgetsRFIDReader.open(m_serialNumber);
                    m_phidgetsRFIDReader.waitForAttachment(1000);
                }
                else
                {
                    m_phidgetsRFIDReader.open();
                    m_phidgetsRFIDReader.waitForAttachment(300);
                }
                // Switches the reader's antenna on.
                m_phidgetsRFIDReader.Antenna = true;
            }
            catch (PhidgetException ex)
            {
                if (ex.Code == 13)
                {
                    string[] commandLineArgs = System.Environment.GetCommandLineArgs();
                    for (var i = 0; i < commandLineArgs.Length; ++i)
                    {
                        var arg = commandLineArgs[i];

                        // Each --rfid-tag followed by a value queues one NewTag, keeping its case;
                        // for example, --rfid-tag A1 queues A1, which the first Update reports. A
                        // trailing --rfid-tag with no value is ignored.
                        if (arg == "--rfid-tag" && i + 1 < commandLineArgs.Length)
                        {
                            var tag = commandLineArgs[i + 1];
                            lock (m_phidgetsEventsLock)
                            {
                                m_phidgetsEvents.Enqueue(new PhidgetEvent(PhidgetEvent.EventType.NewTag, tag, m_deviceId));
                            }
                        }
                    }

                    int socketPort;
                    string socketPortEnv = System.Environment.GetEnvironmentVariable("RFID_SOCKET_PORT");

                    // If the variable is missing or not an integer, TryParse fails and the
                    // serialized port (23451 by default) stays.
                    if (int.TryParse(socketPortEnv, out socketPort))
                    {
                        m_socketServerPort = socketPort;
                    }

                    Debug.LogFormat("No RFID phidget hardware found, setup the socket server on port {0}", m_socketServerPort);
                    m_socketServer = new TCPSocketServer(m_socketServerPort);
                    m_socketServer.OnDataAvailable += OnSocketServerDataAvailable;
                    m_socketServer.Start();
                }
                else
                {
                    Debug.LogErrorFormat("Could not open the RFID reader: {0}", ex.Description);
                }
            }
        }

        /// <summary>
        /// Parses a socket message of the form protocol:event:tag and queues it the way the
        /// hardware handlers do. Messages with fewer than three parts, or with an event other than
        /// NewTag or TagLost, are dropped.
        /// </summary>
        private void OnSocketServerDataAvailable(MemoryStream _memoryStream)
        {
            using (StreamReader streamReader = new StreamReader(_memoryStream))
            {
                string message = streamReader.ReadToEnd();
                Debug.LogFormat("Read value from memory stream: {0}", message);
                // Splitting into at most three parts keeps any colons inside the tag:
                // 'X:NewTag:a:b' gives the tag 'a:b'.
                string[] parts = message.Split(new[] { ':' }, 3);
                if (parts.Length == 3)
                {
                    string protocol = parts[0];
                    string eventName = parts[1];
                    string tag = parts[2];
                    switch (eventName)
                    {
                        case "NewTag":
                            lock (m_phidgetsEventsLock)
                            {
                                // Only tags labelled with the PHIDGETS protocol name keep their
                                // case; any other protocol is upper-cased, so 'X:NewTag:ab12'
                                // queues AB12, matching OnNewTag.
                                if (protocol == "RFID.RFIDTagProtocol.PHIDGETS")
                                {
                                    m_phidgetsEvents.Enqueue(new PhidgetEvent(PhidgetEvent.EventType.NewTag, tag, m_deviceId));
                                }
                                else
                                {
                                    m_phidgetsEvents.Enqueue(new PhidgetEvent(PhidgetEvent.EventType.NewTag, tag.ToUpper(), m_deviceId));
                                }
                            }
                            break;
                        case "TagLost":
                            lock (m_phidgetsEventsLock)
                            {
                                if (protocol == "RFID.RFIDTagProtocol.PHIDGETS")
                                {
                                    m_phidgetsEvents.Enqueue(new PhidgetEvent(PhidgetEvent.EventType.TagLost, tag, m_deviceId));
                                }
                                else
                                {
                                    m_phidgetsEvents.Enqueue(new PhidgetEvent(PhidgetEvent.EventType.TagLost, tag.ToUpper(), m_deviceId));
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Reader errors are queued too; OnPhidgetsEventOccurred has no case for them, but one
        /// still flushes a pending loss.
        /// </summary>
        private void OnRFIDError(object sender, Phidgets.Events.ErrorEventArgs e)
        {
            lock (m_phidgetsEventsLock)
            {
                m_phidgetsEvents.Enqueue(new PhidgetEvent(PhidgetEvent.EventType.Error, e.Description, m_deviceId));
            }
        }

        /// <summary>
        /// Queues the tag instead of acting on it, so trigger work stays in Update; tags of
        /// protocols other than PHIDGETS are upper-cased.
        /// </summary>
        private void OnNewTag(object sender, TagEventArgs e)
        {
            lock (m_phidgetsEventsLock)
            {
                if (e.protocol == RFID.RFIDTagProtocol.PHIDGETS)
                {
                    m_phidgetsEvents.Enqueue(new PhidgetEvent(PhidgetEvent.EventType.NewTag, e.Tag, m_deviceId));
                }
                else
                {
                    m_phidgetsEvents.Enqueue(new PhidgetEvent(PhidgetEvent.EventType.NewTag, e.Tag.ToUpper(), m_deviceId));
                }
            }
        }

        /// <summary>
        /// Uses the same case rule as OnNewTag, so the m_tagLost comparison in
        /// OnPhidgetsEventOccurred sees matching strings for a tag that is lost and found again.
        /// </summary>
        private void OnTagLost(object sender, TagEventArgs e)
        {
            lock (m_phidgetsEventsLock)
            {
                if (e.protocol == RFID.RFIDTagProtocol.PHIDGETS)
                {
                    m_phidgetsEvents.Enqueue(new PhidgetEvent(PhidgetEvent.EventType.TagLost, e.Tag, m_deviceId));
                }
                else
                {
                    m_phidgetsEvents.Enqueue(new PhidgetEvent(PhidgetEvent.EventType.TagLost, e.Tag.ToUpper(), m_deviceId));
                }
            }
        }

        /// <summary>
        /// Handles queued events in arrival order, then pumps the socket server, then checks the
        /// number keys.
        /// </summary>
        private void Update()
        {
            // The lock stays held while events are handled, so any source enqueueing under it
            // waits until the queue is empty.
            lock (m_phidgetsEventsLock)
            {
                while (m_phidgetsEvents.Count > 0)
                {
                    OnPhidgetsEventOccurred(m_phidgetsEvents.Dequeue());
                }
            }
            if (m_socketServer != null)
            {
                m_socketServer.Update();
            }
            if (m_objectManager)
            {
                // Only the first pressed digit key in a frame is handled, because both paths below
                // break out of the loop.
                for (KeyCode keyCode = KeyCode.Alpha0; keyCode <= KeyCode.Alpha9; keyCode++)
                {
                    if (Input.GetKeyDown(keyCode))
                    {
                        PhidgetEvent.EventType newState = PhidgetEvent.EventType.Error;
                        string simulatedTag = string.Empty;
                        // Alpha0 without LeftAlt simulates removing the current simulated tag;
                        // with nothing held, the tag is empty and nothing is queued.
                        if (keyCode == KeyCode.Alpha0 && !Input.GetKey(KeyCode.LeftAlt))
                        {
                            simulatedTag = m_keySimCurrentTag;
                            m_keySimCurrentTag = string.Empty;
                            newState = PhidgetEvent.EventType.TagLost;
                        }
                        else
                        {
                            // Maps digits to table rows: Alpha1 gives 0 and Alpha9 gives 8. With
                            // LeftAlt, Alpha1 gives 10 and Alpha0 gives -1 + 10 = 9. Rows past the
                            // end of the table leave the tag empty.
                            int entryIndex = keyCode - KeyCode.Alpha1;
                            if (Input.GetKey(KeyCode.LeftAlt))
                            {
                                entryIndex += 10;
                            }
                            if (entryIndex < m_objectManager.m_objectByTag.Length)
                            {
                                simulatedTag = m_objectManager.m_objectByTag[entryIndex].m_tag;
                                // Keeps only the part before the first '§', so 'A1§B2' simulates
                                // A1.
                                if (simulatedTag.IndexOf('§') >= 0)
                                {
                                    simulatedTag = simulatedTag.Substring(0, simulatedTag.IndexOf('§'));
                                }
                                // Holding W appends _W01 to the simulated tag, so A1 becomes
                                // A1_W01.
                                if (Input.GetKey(KeyCode.W))
                                {
                                    simulatedTag += "_W01";
                                    Debug.Log(simulatedTag);
                                }
                                if (!string.IsNullOrEmpty(m_keySimCurrentTag))
                                {
                                    // The previous simulated tag is lost first, so the new tag is
                                    // seen as a change.
                                    lock (m_phidgetsEventsLock)
                                    {
                                        m_phidgetsEvents.Enqueue(new PhidgetEvent(PhidgetEvent.EventType.TagLost, m_keySimCurrentTag, m_deviceId));
                                    }
                                }
                                m_keySimCurrentTag = simulatedTag;
                                newState = PhidgetEvent.EventType.NewTag;
                            }
                        }
                        // An empty tag means there was no matching row or nothing to remove, so no
                        // event is queued.
                        if (string.IsNullOrEmpty(simulatedTag))
                        {
                            break;
                        }
                        lock (m_phidgetsEventsLock)
                        {
                            // This is queued after this frame's drain, so it is handled next
                            // frame, behind any TagLost queued above.
                            m_phidgetsEvents.Enqueue(new PhidgetEvent(newState, simulatedTag, m_deviceId));
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Closes the reader and stops the socket server; setting them to null lets the null checks
        /// here and in Update skip them afterwards.
        /// </summary>
        private void OnDestroy()
        {
            if (m_phidgetsRFIDReader != null)
            {
                m_phidgetsRFIDReader.close();
                m_phidgetsRFIDReader = null;
            }
            if (m_socketServer != null)
            {
                m_socketServer.Stop();
                m_socketServer = null;
            }
        }

        /// <summary>
        /// Reports a new tag after _delay. It is used when a pending loss was just flushed, so the
        /// new tag arrives at least 0.01 s after the no-tag report.
        /// </summary>
        private IEnumerator PostTagChangedEvent(float _delay, string _tag, int _deviceId)
        {
            yield return new WaitForSeconds(_delay);
            SetBlackScreen(false);
            m_internalTrigger.GetTrigger<RFIDTagChangedTrigger>().TriggerRFIDTagChanged(_tag, _deviceId);
            m_actualTag = _tag;
        }

        /// <summary>
        /// Reports the first no-tag id once the loss delay has passed, then clears the pending-loss
        /// state. OnPhidgetsEventOccurred also runs it to the end synchronously; there the yielded
        /// WaitForSeconds is discarded and the report happens at once.
        /// </summary>
        private IEnumerator PostTagLostEvent(float _delay, int _deviceId)
        {
            yield return new WaitForSeconds(_delay);
            SetBlackScreen(false);
            string[] noTagIds = m_noTagIds.ToArray();
            try
            {
                m_internalTrigger.GetTrigger<RFIDTagChangedTrigger>().TriggerRFIDTagChanged(noTagIds[0], _deviceId);
                m_actualTag = noTagIds[0];
            }
            catch (System.Exception)
            {
            }
            // Clearing these lets the next event take the path with no pending loss.
            m_postTagLostCoroutine = null;
            m_tagLost = string.Empty;
        }

        /// <summary>
        /// Blacks out the screen after _delay, unless OnPhidgetsEventOccurred stops it first.
        /// </summary>
        private IEnumerator PostBlackScreenEvent(float _delay)
        {
            yield return new WaitForSeconds(_delay);
            SetBlackScreen(true);
            m_postBlackScreenCoroutine = null;
        }

        /// <summary>
        /// Applies one event to the loss-debounce state. Trace with m_tagLostDelay 0.5: TagLost A
        /// starts the timers. NewTag A within 0.5 s stops them and clears the screen with no
        /// report. NewTag B within 0.5 s sends the no-tag report now and B 0.01 s later. With
        /// nothing for 0.5 s, the coroutine sends the no-tag report.
        /// </summary>
        private void OnPhidgetsEventOccurred(PhidgetEvent _phidgetsEvent)
        {
            bool lostReportSent = false;
            // A pending loss is settled before the new event is applied: any event stops both
            // timers, and only the return of the same tag skips the report.
            if (m_postTagLostCoroutine != null)
            {
                StopCoroutine(m_postTagLostCoroutine);
                m_postTagLostCoroutine = null;
                if (m_postBlackScreenCoroutine != null)
                {
                    StopCoroutine(m_postBlackScreenCoroutine);
                    m_postBlackScreenCoroutine = null;
                }
                if (_phidgetsEvent.m_event == PhidgetEvent.EventType.NewTag && m_tagLost == _phidgetsEvent.m_tag)
                {
                    SetBlackScreen(false);
                    m_tagLost = string.Empty;
                    return;
                }
                // Runs the whole coroutine here, so the lost report is sent before this event.
                for (var lLost = PostTagLostEvent(0f, _phidgetsEvent.m_deviceId); lLost.MoveNext();) { }
                lostReportSent = true;
            }
            switch (_phidgetsEvent.m_event)
            {
                case PhidgetEvent.EventType.TagLost:
                    // A second TagLost while one is pending has already flushed the first above,
                    // so only the latest loss is tracked.
                    m_tagLost = _phidgetsEvent.m_tag;
                    if (m_enableBlackScreen)
                    {
                        m_postBlackScreenCoroutine = PostBlackScreenEvent(m_blackScreenDelay);
                        StartCoroutine(m_postBlackScreenCoroutine);
                    }
                    m_postTagLostCoroutine = PostTagLostEvent(m_tagLostDelay, _phidgetsEvent.m_deviceId);
                    StartCoroutine(m_postTagLostCoroutine);
                    break;
                case PhidgetEvent.EventType.NewTag:
                    // After a flushed loss, the new tag goes through a short coroutine; otherwise
                    // it is reported within this call.
                    if (lostReportSent)
                    {
                        m_postTagChangedCoroutine = PostTagChangedEvent(0.01f, _phidgetsEvent.m_tag, _phidgetsEvent.m_deviceId);
                        StartCoroutine(m_postTagChangedCoroutine);
                        lostReportSent = false;
                    }
                    else
                    {
                        SetBlackScreen(false);
                        m_internalTrigger.GetTrigger<RFIDTagChangedTrigger>().TriggerRFIDTagChanged(_phidgetsEvent.m_tag, _phidgetsEvent.m_deviceId);
                        m_actualTag = _phidgetsEvent.m_tag;
                    }
                    break;
            }
        }

        /// <summary>
        /// Swaps the client's camera for a black one. Passing true disables the first
        /// QuareRixClient's child camera and, if none exists yet, adds a camera on this GameObject
        /// that clears to black. Passing false re-enables the client camera and destroys that black
        /// camera. The trigger fires whenever m_enableBlackScreen is set, even if no client or
        /// camera is found.
        /// </summary>
        private void SetBlackScreen(bool _setEnabled)
        {
            if (!m_enableBlackScreen)
            {
                return;
            }
            QuareRixClient quareRixClient = Object.FindObjectsOfType<QuareRixClient>().FirstOrDefault();
            if (quareRixClient)
            {
                Camera clientCamera = quareRixClient.gameObject.GetComponentInChildren<Camera>();
                if (clientCamera)
                {
                    clientCamera.enabled = !_setEnabled;
                    Camera blackCamera = GetComponentInChildren<Camera>();
                    if (!_setEnabled)
                    {
                        if (blackCamera)
                        {
                            Object.Destroy(blackCamera);
                        }
                    }
                    else if (!blackCamera)
                    {
                        blackCamera = gameObject.AddComponent<Camera>();
                        blackCamera.clearFlags = CameraClearFlags.SolidColor;
                        blackCamera.backgroundColor = Color.black;
                        // A culling mask of 0 renders no layers, so only the solid black clear
                        // shows.
                        blackCamera.cullingMask = 0;
                        blackCamera.enabled = true;
                    }
                }
            }
            // Sends the loss delay in milliseconds; for example, 0.5 s becomes 500.
            m_internalTrigger.GetTrigger<RFIDBlackScreenTrigger>().TriggerBlackScreenStatusChanged(_setEnabled, (int)(m_tagLostDelay * 1000f));
        }

        /// <summary>
        /// Sets defaults; Unity's serialized values replace the public ones after construction. The
        /// reader is created here but opened only in Start, and its handlers are attached in
        /// OnEnable.
        /// </summary>
        public PhidgetsRFIDManagerTrigger()
    	{
    		m_internalTrigger = new AggregateTrigger(new RFIDTagChangedTrigger(), new RFIDBlackScreenTrigger());
    		m_action = new AggregateAction(new KeyInputAction());
    		m_tagLostDelay = 0.5f;
    		m_noTagIds = new HashSet<string>
    		{
    		"000000"
    		};
    		m_phidgetsRFIDReader=new RFID();
    		m_socketServerPort = 23451;
    		m_keySimCurrentTag= string.Empty;
    		m_actualTag = "000000";
    		m_phidgetsEvents = new Queue<PhidgetEvent>();
    		m_phidgetsEventsLock= new object();
    	}
        /// <summary>
        /// One queued reading: its kind, the tag or error text, the source device and the creation
        /// time.
        /// </summary>
        private class  PhidgetEvent
        {
            public enum EventType
            {
                Error,NewTag,TagLost
            }

            public EventType m_event;
            public string m_tag;

            public int m_deviceId;

            /// <summary>
            /// Local time at which the event was created.
            /// </summary>
            public System.DateTime m_date;

            public PhidgetEvent(EventType _event, string _tag, int _deviceId)
            {
                m_event = _event;
                m_tag = _tag;
                m_deviceId = _deviceId;
                m_date = System.DateTime.Now;
            }
        }
    }
}
