/*
 * Plays every VideoPlayer under this object and applies the entries of m_videoFrameStates in order
 * as the frame counter reaches them. Applying a state can pause all players, play an Animator
 * state or start a millisecond countdown, and switch which of m_objects is active. Playback
 * resumes when an animation-end trigger reaches the nested action or when the countdown expires,
 * and then the state index advances. The first player drives this: its frame selects states, and
 * its loop point clears the per-state flags and restores the first object. When m_synchronize is
 * set, the loop point also blocks until a second process reaches its own loop point, using named
 * wait handles.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;
using QuareRix.Base.Scripts.Common;
using System;
using System.Xml.Serialization;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Xml;

[XmlRoot(ElementName = "videoplayershadermorph")]
[XmlType("videoplayershadermorph")]
[Serializable]
public class VideoPlayerShaderMorphHandler : AMonoBehaviourAction
{
	private VideoPlayer[]							m_videoPlayers;
	private VideoPlayer								m_masterVideoPlayer;
	/// <summary>
	/// While this component is enabled, the action's OnAnimationEnd event is wired to this class's
	/// OnAnimationEnd.
	/// </summary>
	private AnimationEndActionImpl					m_action									= new AnimationEndActionImpl();
    /// <summary>
    /// Named handles are shared across processes, and being static, across all instances in this
    /// one. AutoReset means each Set releases only one wait. Named handles exist on Windows only,
    /// so they are opened on first use, when the handshake runs.
    /// </summary>
    private static EventWaitHandle                  m_slaveWaitHandleOpened;
    private static EventWaitHandle                  m_masterWaitHandleOpened;
    /// <summary>
    /// The named constructor opens the system event if it already exists and creates it otherwise,
    /// so both processes share one handle.
    /// </summary>
    private static EventWaitHandle                  m_slaveWaitHandle                           => m_slaveWaitHandleOpened ??= new EventWaitHandle(false, EventResetMode.AutoReset, "QuareRix.Ixrovel_Football.Slave");
    private static EventWaitHandle                  m_masterWaitHandle                          => m_masterWaitHandleOpened ??= new EventWaitHandle(false, EventResetMode.AutoReset, "QuareRix.Ixrovel_Football.Master");

    [XmlArray("states")]
    public VideoFrameStateInfo[] 					m_videoFrameStates;

    public GameObject[]								m_objects;

	public bool										m_isMaster									= true;
	[Header("Master / slave")]
	public bool										m_synchronize								= false;

	[Header("Debug values")]
	public uint										m_currentObjectId							= 0;
	public uint										m_currentStateId							= 0;
	/// <summary>
	/// Mirrors the master frame each Update for inspection only; nothing reads it back.
	/// </summary>
	public long										m_currentFrame								= 0;
	/// <summary>
	/// Set when the state index wraps to 0 after the last state resumes. While it is set, Update
	/// neither applies states nor checks the countdown, until OnLoopPointReached clears it.
	/// </summary>
	public bool										m_noMorePausesUntilLoopRestarted			= false;

	/// <summary>
	/// Runs only during a countdown started by ApplyPauseState. While stopped it reads 0 ms, so a
	/// non-negative duration cannot end a state.
	/// </summary>
	private Stopwatch								m_resumeVideoStopwatch;

	private VideoFrameStateInfo						CurrentState
	{
		// Requires at least one state; the modulo in OnAnimationEnd keeps the index below the
		// array length.
		get { return m_videoFrameStates[m_currentStateId]; }
	}

	private GameObject								CurrentObject
	{
		get
		{
			if (m_objects.Length > 0 && m_currentObjectId < m_objects.Length)
				return m_objects[m_currentObjectId];
			else
				return null;
		}
	}
	private GameObject								PreviousObject
	{
		get
		{
			uint id;
			// At index 0 this wraps to the last element. With an empty array the cast makes id
			// uint.MaxValue, so the bound check below returns null.
			if (m_currentObjectId == 0)
				id = (uint)(m_objects.Length - 1);
			else
				id = m_currentObjectId - 1;

			if (m_objects.Length > 0 && id < m_objects.Length)
				return m_objects[id];
			else
				return null;
		}
	}

	protected override AAction Action
	{
		get { return m_action; }
	}

	protected delegate void AnimationEndDelegate();

	[Serializable]
	[XmlType("videoframestateinfo")]
	public class VideoFrameStateInfo
	{
		[XmlAttribute("framenumber")]
		public long			m_frameNumber;

		[XmlElement("animatorgameobject")]
		public string		m_animatorGameObjectName
		{
			get
			{
				// Serializes the reference as the path Helpers builds for it.
				return Helpers.GetGameObjectFullPath(m_animatorGameObject);
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					m_animatorGameObject = null;
				}
				else
				{
					// If full path
					if (value.FirstOrDefault() == '/')
					{
						m_animatorGameObject = Helpers.GetGameObjectFromFullPath(value);
					}
					// If simple name w/ potential parent
					else
					{
						var lPath = value.Split('/');
						// A name with more than two segments and no leading '/' leaves the
						// reference unchanged. For "Stand/Ball" the search looks for an object
						// named Ball whose parent is named Stand; FindObjectsOfTypeAll also
						// returns inactive objects.
						if (lPath.Length <= 2)
						{
							m_animatorGameObject = Resources.FindObjectsOfTypeAll(typeof(GameObject)).FirstOrDefault((o) =>
							{
								// Takes the first object whose name, and direct parent's name if
								// given, match, so duplicates resolve to whichever is found first.
								return o is GameObject lGameObject && o.name == lPath[lPath.Length - 1] && (lPath.Length == 1 || ((lGameObject.transform != null) && (lGameObject.transform.parent != null) && (lGameObject.transform.parent.name == lPath[lPath.Length - 2])));
							}) as GameObject;
						}
					}
				}
			}
		}
		[XmlIgnore]
		public GameObject	m_animatorGameObject;
		[XmlAttribute("animationname")]
		public string		m_animationName;
		[XmlAttribute("pause")]
		public bool			m_pause;
		/// <summary>
		/// Countdown length in milliseconds; it only counts when the state plays no animation.
		/// </summary>
		[XmlAttribute("duration")]
		public long			m_duration;
		[XmlAttribute("changeobject")]
		public bool			m_changeObject;

		/// <summary>
		/// Keeps a state from being applied again on later frames past its frame number;
		/// OnLoopPointReached clears it for all states.
		/// </summary>
		[XmlIgnore]
		public bool			m_isAlreadyApplied;
	}

	// ----------------------------------------
	// Action implementations
	protected class AnimationEndActionImpl: AAction
	{
		public event AnimationEndDelegate OnAnimationEnd;

		public override IEnumerable<System.Type> SupportedTriggerDataTypes
		{
			get
			{
				var supportedTypes = new List<System.Type>();
				supportedTypes.Add(typeof(IAnimationEndTriggerData));
				return supportedTypes;
			}
		}

		/// <summary>
		/// Raises OnAnimationEnd only for animation-end data; other data, or an event with no
		/// subscribers, does nothing.
		/// </summary>
		protected override void OnTriggerFired(ITriggerData _source)
		{
			if (_source is IAnimationEndTriggerData)
			{
				if (OnAnimationEnd != null)
				{
					OnAnimationEnd();
				}
			}
		}
	}
	
	// ----------------------------------------
	// Utility class for serialization deserialization
	[Serializable]
	[XmlRoot(ElementName = "videoplayershadermorph")]
	[XmlType("videoplayershadermorph")]
	public class XmlSerializableVideoPlayerShaderMorph
	{
		[XmlArray("states")]
		public VideoFrameStateInfo[]		m_states;

		[XmlIgnore]
		public VideoFrameStateInfo[]		States
		{
			get
			{
				// Returns a new array that holds the same element references, or null when no
				// states were deserialized.
				VideoFrameStateInfo[] states = null;
				if (m_states != null)
				{
					states = new VideoFrameStateInfo[m_states.Length];
					for (int i = 0; i < m_states.Length; ++i)
					{
						states[i] = m_states[i];
					}
				}

				return states;
			}
			set
			{
				var lStates = new List<VideoFrameStateInfo>();
				foreach (var state in value)
				{
					lStates.Add(state);
				}

				m_states = lStates.ToArray();
			}
		}
	}
	
	protected override void AAwake()
	{
		m_videoPlayers = gameObject.GetComponentsInChildren<VideoPlayer>();
		m_resumeVideoStopwatch = new Stopwatch();

		// Runs before playback starts, so only the first of m_objects is visible from the
		// beginning.
		ResetObjects();

		foreach (var player in m_videoPlayers)
		{
			player.Play();
            UnityEngine.Debug.Log(player.frameCount);
		}
		// The first player found becomes the master: its frame drives the states and its loop
		// point resets them.
		if (m_videoPlayers != null && m_videoPlayers.Length > 0)
			m_masterVideoPlayer = m_videoPlayers[0];
	}

	void OnEnable()
	{
		m_action.OnAnimationEnd += OnAnimationEnd;
		// Requires AAwake to have set m_masterVideoPlayer; only the master's loop point is
		// observed.
		m_masterVideoPlayer.loopPointReached += OnLoopPointReached;
	}

	void OnDisable()
	{
		m_action.OnAnimationEnd -= OnAnimationEnd;
		m_masterVideoPlayer.loopPointReached -= OnLoopPointReached;
	}

	// Update is called once per frame
	void Update ()
	{
		m_currentFrame = m_masterVideoPlayer.frame;

		if (!m_noMorePausesUntilLoopRestarted)
		{
			// Using >= catches a frame skipped between Updates: a state at frame 120 applies when
			// Update first sees frame 123.
			if (m_masterVideoPlayer.frame >= CurrentState.m_frameNumber && !CurrentState.m_isAlreadyApplied)
			{
				UnityEngine.Debug.Log("Applying pause state");
				ApplyPauseState();
			}
			// The comparison is strict, so a 3000 ms duration resumes on the first Update after
			// more than 3000 ms. Reset stops the stopwatch, so this fires once per countdown.
			if (m_resumeVideoStopwatch.ElapsedMilliseconds > CurrentState.m_duration)
			{
				UnityEngine.Debug.Log("Time elapsed: " + m_resumeVideoStopwatch.ElapsedMilliseconds);
				m_resumeVideoStopwatch.Reset();
				OnAnimationEnd();
			}
		}
	}

	public void ApplyPauseState()
	{
		UnityEngine.Debug.Log("Frame #" + m_masterVideoPlayer.frame + ". Pause # " + m_currentStateId + ". Pausing video...");

		// When m_pause is false the video keeps running, but the state still needs its animation
		// or countdown to end before the index advances.
		if (CurrentState.m_pause)
		{
			foreach (var player in m_videoPlayers)
			{
				player.Pause();
				UnityEngine.Debug.LogFormat("Video {0} on {1} is now paused", player.clip.name, player.targetMaterialRenderer.name);
			}
		}
		
		// Get animator
		Animator lAnimator = null;
		if (CurrentState.m_animatorGameObject != null)
		{
			lAnimator = CurrentState.m_animatorGameObject.GetComponent<Animator>();
		}
		if (lAnimator != null && !string.IsNullOrEmpty(CurrentState.m_animationName))
		{
			UnityEngine.Debug.Log("Playing animation : " + CurrentState.m_animationName);
			// Layer -1 and time 0 restart the named state from its beginning; resuming then waits
			// for an animation-end trigger, not the countdown.
			lAnimator.Play(CurrentState.m_animationName, -1, 0f);
		}
		else
		{
			UnityEngine.Debug.Log("Starting countdown...");
			m_resumeVideoStopwatch.Reset();
			m_resumeVideoStopwatch.Start();
		}
		
		if (CurrentState.m_changeObject)
		{
			// The index advances cyclically. With 3 objects, index 2 becomes 0, and PreviousObject
			// then wraps to index 2, the object switched off.
			m_currentObjectId = (m_currentObjectId + 1) % (uint)m_objects.Length;
			if (PreviousObject != null)
				PreviousObject.SetActive(false);
			if (CurrentObject != null)
				CurrentObject.SetActive(true);
		}

		CurrentState.m_isAlreadyApplied = true;

		UnityEngine.Debug.Log("State # " + m_currentStateId + " applied");
	}
	
	public void OnAnimationEnd()
	{
		UnityEngine.Debug.Log("Resuming video...");

		if (m_videoPlayers != null)
		{
			foreach (var player in m_videoPlayers)
			{
				// Only stopped or paused players are restarted, so players that are still running
				// are left untouched.
				if (!player.isPlaying)
				{
					player.Play();
					UnityEngine.Debug.LogFormat("Video {0} on {1} is now resumed", player.clip.name, player.targetMaterialRenderer.name);
				}
			}
		}
		
		// The index wraps after the last state: with 4 states, index 3 becomes 0, which then
		// blocks further states until the loop point.
		m_currentStateId = (m_currentStateId + 1) % (uint)m_videoFrameStates.Length;
		UnityEngine.Debug.Log("Next pause Id: " + m_currentStateId);

		if (m_currentStateId == 0)
		{
			m_noMorePausesUntilLoopRestarted = true;
			UnityEngine.Debug.Log("No more pauses until loop restarted");
		}
	}

	public void OnLoopPointReached(VideoPlayer _source)
	{
		UnityEngine.Debug.Log("Loop point reached");

		// m_currentStateId is not reset here, so the next pass continues from whatever state the
		// index holds.
		m_noMorePausesUntilLoopRestarted = false;

		// Reset flags for all states
		foreach(var state in m_videoFrameStates)
		{
			state.m_isAlreadyApplied = false;
		}

		ResetObjects();

		if (m_synchronize)
		{
			foreach (var player in m_videoPlayers)
			{
				player.Pause();
			}

            // In the handshake, the master sets the slave handle and waits on the master handle,
            // while the slave waits on the slave handle and then sets the master handle. AutoReset
            // keeps a Set pending until one wait consumes it, so either side may arrive first.
            // Both waits block the calling thread with no timeout.
            if (m_isMaster)
            {
                UnityEngine.Debug.LogFormat("Master is waiting");
                WaitHandle.SignalAndWait(m_slaveWaitHandle, m_masterWaitHandle);
				OnOtherPartReachedLoopPoint();
            }
            else
            {
			    UnityEngine.Debug.LogFormat("Slave is waiting");
                m_slaveWaitHandle.WaitOne();
                m_masterWaitHandle.Set();
				OnOtherPartReachedLoopPoint();
            }
        }
	}

	public void OnOtherPartReachedLoopPoint()
    {
        UnityEngine.Debug.Log("Thread unblocked");
        foreach (var player in m_videoPlayers)
        {
            player.Play();
        }
    }

	public void ResetObjects()
	{
		m_currentObjectId = 0;

		// Null entries are skipped; with an empty array CurrentObject is null, so nothing is
		// activated.
		foreach(var go in m_objects)
		{
			if (go != null)
				go.SetActive(false);
		}
		if (CurrentObject != null)
			CurrentObject.SetActive(true);
	}
}
