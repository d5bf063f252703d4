/*
 * Merges the tags of several readers into one tag string and re-emits it. OnTagChanged records
 * each reader's tag by device id and restarts a stopwatch. Update emits the current tags joined
 * with '§' once m_additionalDelay passes with no further change, or at once after a no-tag id.
 * Emissions are marked DeviceManager, and OnTagChanged ignores that type, so the component never
 * consumes its own output.
 */
using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts.Common.Action;
using QuareRix.Base.Scripts.Common.Triggers;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace QuareRix.Base.Scripts
{
    public class RFIDDevicesManagerTriggerAction : AMonoBehaviourTriggerAction
    {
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

    		/// <summary>
    		/// Last tag reported by this reader; it is null until the first report, and string.Join
    		/// turns null into an empty segment.
    		/// </summary>
    		public string m_currentTag;
    	}

    	private AggregateTrigger m_internalTrigger;

    	private AggregateAction m_action;

    	/// <summary>
    	/// Not running until the first change; Reset stops it again, so each burst of changes leads
    	/// to one emission.
    	/// </summary>
    	private Stopwatch m_emitTagChangeStopwatch;

    	public float m_additionalDelay;

    	public RFIDDevice[] m_RFIDReaders;

    	private RFIDDeviceState[] m_RFIDStates;

    	private System.Collections.Generic.HashSet<string> m_noTagIds;

    	/// <summary>
    	/// Set when a reader reports a no-tag id, making the next Update emit without waiting.
    	/// </summary>
    	private bool m_forwardTagImmediately;

    	protected override ATrigger Trigger => m_internalTrigger;

    	protected override AAction Action => m_action;

    	/// <summary>
    	/// Builds one state per configured reader in the same order, so index i of both arrays
    	/// refers to the same device.
    	/// </summary>
    	protected override void Awake()
    	{
    		base.Awake();
    		if (m_RFIDReaders != null && m_RFIDReaders.Length != 0)
    		{
    			m_RFIDStates = new RFIDDeviceState[m_RFIDReaders.Length];
    			for (int i = 0; i < m_RFIDReaders.Length; i++)
    			{
    				m_RFIDStates[i] = new RFIDDeviceState();
    				m_RFIDStates[i].m_device = m_RFIDReaders[i];
    			}
    		}
    	}

    	private void Start()
    	{
    	}

    	private void OnEnable()
    	{
    		m_action.GetAction<RFIDTagChangedAction>().OnTagChanged += OnTagChanged;
    	}

    	private void OnDisable()
    	{
    		m_action.GetAction<RFIDTagChangedAction>().OnTagChanged -= OnTagChanged;
    	}

    	private void Update()
    	{
    		// With the 0.5 s default, the emission happens on the first Update more than 500 ms
    		// after the last change.
    		if (m_emitTagChangeStopwatch.ElapsedMilliseconds > m_additionalDelay * 1000f || m_forwardTagImmediately)
    		{
    			string[] tags = m_RFIDStates.Select(x => x.m_currentTag).ToArray();
    			// Readers holding A and B give 'A§B'; if the second reader hasn't reported yet,
    			// the result is 'A§'.
    			string joinedTag = string.Join("§", tags);
    			m_internalTrigger.GetTrigger<RFIDTagChangedTrigger>().TriggerRFIDTagChanged(joinedTag, 0, EmitterDeviceType.DeviceManager);
    			UnityEngine.Debug.LogFormat("Emitted tag: {0}", joinedTag);
    			m_emitTagChangeStopwatch.Reset();
    			m_forwardTagImmediately = false;
    		}
    	}

    	private void OnTagChanged(string _tag, int _deviceId, EmitterDeviceType _deviceType)
    	{
    		if (_deviceType == EmitterDeviceType.DeviceManager)
    		{
    			return;
    		}
    		if (m_RFIDReaders != null && m_RFIDReaders.Length != 0)
    		{
    			bool isKnownDevice = false;
    			// Every reader entry with a matching id is updated, and reports from ids that
    			// aren't configured are ignored entirely.
    			for (int i = 0; i < m_RFIDReaders.Length; i++)
    			{
    				if (m_RFIDReaders[i].m_deviceId == _deviceId)
    				{
    					isKnownDevice = true;
    					if (i < m_RFIDStates.Length)
    					{
    						m_RFIDStates[i].m_currentTag = _tag;
    					}
    				}
    			}
    			if (!isKnownDevice)
    			{
    				return;
    			}
    			// The no-tag id was already stored above, so the immediate emission includes it.
    			if (m_noTagIds.Contains(_tag))
    			{
    				m_forwardTagImmediately = true;
    				return;
    			}
    		}
    		// Restarting on each change means a new change within the delay pushes the emission
    		// back.
    		m_emitTagChangeStopwatch.Reset();
    		m_emitTagChangeStopwatch.Start();
    	}

    	public RFIDDevicesManagerTriggerAction()
    	{
    		m_internalTrigger = new AggregateTrigger(new RFIDTagChangedTrigger());
    		m_action = new AggregateAction(new RFIDTagChangedAction());
    		m_emitTagChangeStopwatch = new Stopwatch();
    		m_additionalDelay = 0.5f;
            m_noTagIds = new System.Collections.Generic.HashSet<string>
            {
            "000000"
            };
        }
    }
}
