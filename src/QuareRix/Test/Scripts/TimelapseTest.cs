/*
 * Runs an automated capture pass, enabled either by the "-test" command-line argument or by
 * m_isEnabled. Start prepares Test/Timelapse and an HTML compare page, disables QuareRixClient on
 * each camera that has one and attaches a CameraSnapshot to it. LateUpdate fires an 'n' key
 * trigger every 120 seconds of scaled game time to advance ObjectManagerTriggerAction. It waits
 * until the switch completes, then creates a numbered folder per object. Each second it captures
 * every collected camera and appends an image pair, capture beside reference, to the page. The app
 * quits when an object repeats or the object limit is reached.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using QuareRix.Base.Scripts;
using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts.Common.Triggers;
using System.Linq;
using System;
using System.IO;

namespace QuareRix.Test.Scripts
{
	public class TimelapseTest : AMonoBehaviourTrigger
	{
		public bool m_isEnabled = false;

		private NextObjectTriggerImpl m_internalTrigger = new NextObjectTriggerImpl();
		protected override ATrigger Trigger { get { return m_internalTrigger; } }

		private List<Camera> m_quareRixCameras = new List<Camera>();

		private ObjectManagerTriggerAction m_objectManager = null;

		private string m_baseFolder = "";
		private string m_currentOutputFolder = "";

		private void OnEnable()
		{
			
		}

		// Use this for initialization
		private void Start()
		{
			// "-test" optionally followed by a time scale; if the next argument does not parse,
			// the time scale stays 2.
			string[] _args = Environment.GetCommandLineArgs();
			if (_args.Contains("-test"))
			{
				// When "-test" appears more than once, the last occurrence sets the time scale.
				for (int i = 0; i < _args.Length; ++i)
				{
					if (_args[i] == "-test")
					{
						float timeScale = 2.0f;
						m_isEnabled = true;
						if (i + 1 < _args.Length)
						{
							float parsedTimeScale;
							if (float.TryParse(_args[i + 1], out parsedTimeScale))
							{
								timeScale = parsedTimeScale;
							}
						}

						// In test mode the count limit is effectively removed, so only revisiting
						// an object ends the run.
						m_maxObjCountEditor = int.MaxValue;
						Time.timeScale = timeScale;
					}
				}
			}

			if (m_isEnabled)
			{
				m_baseFolder = "Test/Timelapse";

				m_currentOutputFolder = m_baseFolder;
				Directory.CreateDirectory(m_baseFolder);
				m_htmlCompareFilename = "Test/Timelapse/Compare.html";
				// CreateText truncates any previous page; the stream is closed at once so
				// AppendText can reopen the file.
				StreamWriter _fs = File.CreateText(m_htmlCompareFilename);
				
				// close the stream
				_fs.Close();
				
				using (StreamWriter _outputFile = File.AppendText(m_htmlCompareFilename))
				{
					_outputFile.WriteLine("<html><body/>");
				}

				m_htmlReferencePath = "../../Reference";

				// Skips the first m_firstObj entries so folder numbering, which adds m_firstObj,
				// matches the object's position.
				m_objectManager = FindObjectOfType<ObjectManagerTriggerAction>();
				if (m_objectManager != null)
				{
					m_objectManager.SkipNextObjects(m_firstObj);
				}

				// Only cameras carrying a QuareRixClient are captured.
				foreach (Camera _camera in Camera.allCameras)
				{
					QuareRixClient _client = _camera.GetComponent<QuareRixClient>();
					if (_client != null)
					{
						_client.enabled = false;

						_camera.gameObject.AddComponent<CameraSnapshot>();

						m_quareRixCameras.Add(_camera);
					}
				}

				// float.MinValue makes the very first LateUpdate treat the interval as elapsed, so
				// the first switch happens immediately.
				m_lastObjectChange = float.MinValue;
			}
		}

		private void LateUpdate()
		{
			if (m_isEnabled)
			{
				float _currentDate = Time.time;
				
				// Game time is scaled by Time.timeScale, so at scale 2 a switch comes every 60
				// real seconds.
				if (m_objectChangePending || _currentDate - m_lastObjectChange > k_objectChangeInterval)
				{
					m_lastObjectChange = _currentDate;

					// Resetting the screenshot time makes the new object's first capture happen in
					// the same frame the switch completes.
					m_lastScreenShotDate = float.MinValue;
					m_currentSnapCount = 0;

					if (m_objectManager != null)
					{
						// While a switch is pending, the trigger is not fired again; each frame
						// only re-checks whether ActiveObject changed.
						if (!m_objectChangePending)
						{
							m_objectChangeFrom = m_objectManager.ActiveObject;
							m_internalTrigger.TriggerNextObject();
						}
						// A switch to an entry with a scene ends frames later, once that scene is
						// loaded; until then the previous object is still the active one. A single
						// entry's switch to itself ends at once.
						m_objectChangePending = m_objectManager.ActiveObject == m_objectChangeFrom
							&& (m_objectChangeFrom == null || m_objectManager.m_objectByTag.Length > 1);
						if (m_objectChangePending)
						{
							return;
						}

						string _objName = string.Empty;
						// Add returns false for an object already seen, meaning the cycle has
						// wrapped. m_objCount increments only when Add succeeds. With the default
						// limit of 5, counts 0 to 4 pass, so five objects are captured before the
						// sixth quits.
						if (m_objects.Add(m_objectManager.ActiveObject) && m_objCount++ < m_maxObjCountEditor)
						{
							_objName = m_objectManager.ActiveObject.m_object.name;
						}
						else
						{
							using (StreamWriter _outputFile = File.AppendText(m_htmlCompareFilename))
							{
								_outputFile.WriteLine("</html>");
							}

							Application.Quit();

							return;
						}

						// With m_firstObj 3 and the first new object named "Car", the folder is
						// Test/Timelapse/03-Car.
						m_currentOutputFolder = $"{m_baseFolder}/{m_firstObj + m_objects.Count-1:00}-{_objName}";
						Directory.CreateDirectory(m_currentOutputFolder);
						Debug.Log($"Created directory {m_currentOutputFolder}");
					}
				}

				// m_lastScreenShotDate starts at float.MaxValue, so nothing is captured until the
				// first object switch resets it.
				if (_currentDate - m_lastScreenShotDate > k_screenshotInterval)
				{
					m_lastScreenShotDate = _currentDate;

					foreach (Camera _quareRixCamera in m_quareRixCameras)
					{
						CameraSnapshot _snapshot = _quareRixCamera.GetComponent<CameraSnapshot>();
						if (_snapshot != null)
						{
							// The counter is shared by all cameras. Two cameras in one interval
							// produce 000 and 001, and it restarts at 000 on each object change.
							string _filename = $"{m_currentOutputFolder}/{_quareRixCamera.name}-{m_currentSnapCount++:000}.png";
							_snapshot.DoCapture(_filename);
							Debug.Log($"Captured {_filename}");

							using (StreamWriter _outputFile = File.AppendText(m_htmlCompareFilename))
							{
								// The reference image uses the same relative file name under
								// m_htmlReferencePath, so a reference run must use the same folder
								// and camera names.
								_outputFile.WriteLine($"<img src=\"../../{_filename}\" width=\"48%\"/>&nbsp;<img src=\"{m_htmlReferencePath}/{_filename}\" width=\"48%\"/><BR>");
							}
						}
					}
				}
			}
		}

		public int m_firstObj = 0;
		public int m_maxObjCountEditor = 5;
		public int m_objCount;
		const float k_objectChangeInterval = 120.0f;
		private float m_lastObjectChange = 0.0f;
		private bool m_objectChangePending = false;
		private ObjectManagerBaseTriggerAction.TagObject m_objectChangeFrom = null;

		const float k_screenshotInterval = 1.0f;
		private float m_lastScreenShotDate = float.MaxValue;
		private int m_currentSnapCount = 0;

		private HashSet<ObjectManagerBaseTriggerAction.TagObject> m_objects = new HashSet<ObjectManagerBaseTriggerAction.TagObject>();

		private string m_htmlCompareFilename = string.Empty;
		private string m_htmlReferencePath = string.Empty;

		private class NextObjectTriggerImpl : ATrigger
		{
			public override IEnumerable<Type> EmittedTriggerDataTypes
			{
				get
				{
					List<Type> _list = new List<Type>();
					_list.Add(typeof(IKeyInputTriggerData));
					return _list;
				}
			}

			public void TriggerNextObject()
			{
				FireTrigger(new KeyInputTriggerData('n'));
			}
			
			public class KeyInputTriggerData : ATriggerData, IKeyInputTriggerData
			{
				public KeyInputTriggerData(char _key)
				{
					Key = _key;
					// KeyCode is set to None so receivers read the character from Key alone.
					KeyCode = KeyCode.None;
				}
				
				public char Key { get; private set; }
				public KeyCode KeyCode { get; private set; }
			}

		}
	}
}
