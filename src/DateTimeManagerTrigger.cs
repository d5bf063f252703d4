/*
 * Fires an IDateTimeChangedTriggerData whenever the computed current time drifts more than
 * m_updateIntervalSeconds from the last fired time. Each Update picks that time by the TimeControl
 * mode: the clock plus an hour and minute shift, a fast 24-hour demo, a fixed 10:10, or a parsed
 * manual date. The h, H, m and M keys change the shift and save it to timeshift.json, which Start
 * reads back. Setting CurrentTimeControl flags mode entry and resets m_lastDate so the next Update
 * can fire.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts.Common.Action;
using UnityEngine;

public class DateTimeManagerTrigger : AMonoBehaviourTriggerAction
{
    public TimeControl m_currentTimeControl;

    /// <summary>
    /// x holds hours and y minutes; Update truncates both to int before adding them.
    /// </summary>
    public Vector2 m_timeShift;
    /// <summary>
    /// A relative path, so it resolves against the process working directory.
    /// </summary>
    private const string k_timeshiftFilename = "timeshift.json";

    public string m_manualDate;

    private DateTimeManagerTriggerImpl m_internalTrigger = new DateTimeManagerTriggerImpl();
    /// <summary>
    /// The KeyInputAction inside supplies the OnKeyInput event that OnEnable and OnDisable
    /// subscribe to and unsubscribe from.
    /// </summary>
    private AggregateAction m_internalAction = new AggregateAction(new AAction[] { new KeyInputAction() });

    protected override ATrigger Trigger { get { return m_internalTrigger; } }
    protected override AAction Action { get { return m_internalAction; } }

    public TimeControl CurrentTimeControl
    {
        get { return m_currentTimeControl; }
        set
        {
            if (m_currentTimeControl != value) {
                m_previousTimeControl = m_currentTimeControl;
                m_currentTimeControl = value;
                m_enterCurrentTimeControlMode = true;
                // MinValue makes the gap check in Update exceed the interval, so modes that keep
                // m_lastDate fire on the next frame.
                m_lastDate = DateTime.MinValue;
            }
        }
    }

    #region Trigger implementation
    private class DateTimeManagerTriggerImpl : ATrigger
    {
        #region implemented abstract members of ATrigger
        public override IEnumerable<Type> EmittedTriggerDataTypes
        {
            get { return new List<Type>() { typeof(IDateTimeChangedTriggerData) }; }
        }
        #endregion

        public void ChangeDateTime(DateTime _newDateTime)
        {
        	FireTrigger(new DateTimeChangedTriggerData(_newDateTime));
        }

        public class DateTimeChangedTriggerData : ATriggerData, IDateTimeChangedTriggerData
        {
            public DateTimeChangedTriggerData(DateTime _newDateTime)
            {
                Now = _newDateTime;
            }

        	public DateTime Now { get; private set; }
        }
    }
    #endregion

    public double m_updateIntervalSeconds = 1.0;

    private void Start()
    {
        if (File.Exists(k_timeshiftFilename)) {
            m_timeShift = JsonUtility.FromJson<Vector2>(File.ReadAllText(k_timeshiftFilename));
        }
    }

    #region MonoBehaviour messages

    private void OnEnable()
    {
        m_internalAction.GetAction<KeyInputAction>().OnKeyInput += OnKeyInput;
    }

    private void OnDisable()
    {
        m_internalAction.GetAction<KeyInputAction>().OnKeyInput -= OnKeyInput;
    }

    private void OnKeyInput(char _key, KeyCode _keyCode)
    {
        bool changed = false;

        switch (_key) {
            case 'h':
                m_timeShift.x--;
                changed = true;
                break;

            case 'H':
                m_timeShift.x++;
                changed = true;
                break;

            case 'm':
                m_timeShift.y--;
                changed = true;
                break;

            case 'M':
                m_timeShift.y++;
                changed = true;
                break;
        }

        if (changed) {
            File.WriteAllText(k_timeshiftFilename, JsonUtility.ToJson(m_timeShift));
        }
    }

    private void Update()
    {
        DateTime now = DateTime.Now;

        switch (m_currentTimeControl) {
            case TimeControl.RealClock:
                // With a nonzero shift, m_lastDate is pushed back by interval plus one second, so
                // the gap check fires every frame; with an interval of 1.0 the gap is 2 s.
                if (m_timeShift.sqrMagnitude > 0f) {
                    now = DateTime.Now.AddHours((int)m_timeShift.x).AddMinutes((int)m_timeShift.y);
                    m_lastDate = now.AddSeconds(-m_updateIntervalSeconds - 1.0);
                }
                break;

            case TimeControl.Demo24h:
                if (m_enterCurrentTimeControlMode) {
                    Debug.Log("Demo24h");
                    m_lastDate = now;
                    now = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0, 0);
                } else {
                    // Demo time only moves forward from the last fired date, by 199 × interval per
                    // frame, so with an interval of 1.0 each frame jumps 199 s.
                    now = m_lastDate.AddSeconds(m_updateIntervalSeconds * 199.0);
                }

                // Once demo time is more than 24 h ahead of the clock, the current and previous
                // modes swap and time snaps back to the clock.
                if (now - DateTime.Now > TimeSpan.FromHours(24)) {
                    Debug.Log("RealClock");
                    TimeControl tmp = m_currentTimeControl;
                    m_currentTimeControl = m_previousTimeControl;
                    m_previousTimeControl = tmp;
                    m_lastDate = now = DateTime.Now;
                }
                break;

            case TimeControl.Demo10h10:
                // Seconds and milliseconds still run, so the gap check fires again when seconds
                // wrap from 59 to 0.
                now = new DateTime(now.Year, now.Month, now.Day, 10, 10, now.Second, now.Millisecond);
                break;

            case TimeControl.Manual:
                // If parsing fails, TryParse leaves now at DateTime.MinValue, and that value is
                // fired.
                DateTime.TryParse(m_manualDate, out now);
                break;

            default:
                break;
        }

        // Cleared after a single frame, so Demo24h starts at midnight only on its first frame in
        // the mode.
        m_enterCurrentTimeControlMode = false;

        // The gap is checked in both directions, so going back in time also fires.
        if (now - m_lastDate > TimeSpan.FromSeconds(m_updateIntervalSeconds)
            || m_lastDate - now > TimeSpan.FromSeconds(m_updateIntervalSeconds)) {
            m_internalTrigger.ChangeDateTime(now);
            m_lastDate = now;
        }
    }

    #endregion

    private TimeControl m_previousTimeControl;
    private DateTime m_lastDate = DateTime.Now;
    private bool m_enterCurrentTimeControlMode = true;

    public enum TimeControl
    {
        RealClock,
        Demo24h,
        Demo10h10,
        Manual
    }
}
