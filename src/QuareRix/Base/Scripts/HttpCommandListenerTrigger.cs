/*
 * Turns text commands from the inherited HTTP listener into trigger events. A colon-separated
 * command whose second field matches m_baseURL fires key-input or material-change data through
 * HttpCommandListenerTriggerImpl. A "shiftx?..." query fires the ShiftX trigger, which AStart and
 * AUpdate register with every EventManagerObject found, including ones whose EventManager is not
 * ready yet. A request for /config.json blocks its caller until a command containing "config.json"
 * has refreshed the data. post sends form-encoded data to another endpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts.Common.Triggers;
using UnityEngine;

namespace QuareRix.Base.Scripts
{
	public class HttpCommandListenerTrigger : AHttpCommandListenerTrigger
	{
		protected HttpCommandListenerTriggerImpl m_httpCommandListenerTrigger = new HttpCommandListenerTriggerImpl();
		protected override ATrigger Trigger { get { return m_httpCommandListenerTrigger; } }

		private ShiftXEventTrigger m_shiftXTrigger = new ShiftXEventTrigger();
		/// <summary>
		/// Each access builds a new list, but it always holds the same m_shiftXTrigger instance, so
		/// every event manager receives one shared trigger. Subclasses can override this to add
		/// more.
		/// </summary>
		protected virtual List<ITrigger> AdditionalTriggers
		{
			get
			{
				List<ITrigger> _list = new List<ITrigger>();
				_list.Add(m_shiftXTrigger);
				return _list;
			}
		}
		
		protected class HttpCommandListenerTriggerImpl : ATrigger
		{
			public override IEnumerable<Type> EmittedTriggerDataTypes
			{
				get
				{
					List<Type> _list = new List<Type>();
					_list.Add(typeof(IKeyInputTriggerData));
		            _list.Add(typeof(IMaterialChangeTriggerData));
					return _list;
				}
			}

			/// <summary>
			/// Fires one event per character, in order; "abc" produces three events, for 'a', 'b'
			/// and 'c'. An empty string fires nothing.
			/// </summary>
			public void TriggerKeyInput(string _key)
			{
				foreach (char _c in _key)
				{
					FireTrigger(new KeyInputTriggerData(_c));
				}
			}

            public void TriggerMaterialChange(string _meshName, string _newMaterial)
            {
                FireTrigger(new MaterialChangedTriggerData(_meshName, _newMaterial));
            }

            public class KeyInputTriggerData : ATriggerData, IKeyInputTriggerData
			{
				public KeyInputTriggerData(char _key)
				{
					Key = _key;
				}

				public char Key { get; private set; }
				public KeyCode KeyCode { get; private set; }
			}

            public class MaterialChangedTriggerData : ATriggerData, IMaterialChangeTriggerData
            {
                public MaterialChangedTriggerData(string _meshName, string _newMaterial)
                {
                    MeshName = _meshName;
                    NewMaterial = _newMaterial;
                }

                public string ParentName { get; private set; }
                public string MeshName { get; private set; }
                public string NewMaterial { get; private set; }
                public URLQueryData Query { get; private set; }
                public List<VideoTextureInfo> VideoTextureInfos { get; private set; }
            }
		}

		/// <summary>
		/// Supports no trigger data types and ignores anything fired at it, so this component only
		/// emits and never reacts.
		/// </summary>
		protected class EmptyHandlerActionImpl : AAction
		{
			public override IEnumerable<Type> SupportedTriggerDataTypes { get { return new List<Type>(); } }
			protected override void OnTriggerFired(ITriggerData _source) { }
		}

		private EmptyHandlerActionImpl m_action = new EmptyHandlerActionImpl();
		protected override AAction Action { get { return m_action; } }

		private List<EventManagerObject> m_eventManagersToRegister = new List<EventManagerObject>();
	
		/// <summary>
		/// FindObjectsOfTypeAll also returns inactive objects. A manager whose Awake has not run
		/// yet still has a null EventManager; it is queued so AUpdate can retry it.
		/// </summary>
		public override void AStart()
		{
			EventManagerObject[] _eventManagers = Resources.FindObjectsOfTypeAll<EventManagerObject>();

			if (_eventManagers.Length > 0)
			{
				foreach (EventManagerObject _eventManager in _eventManagers)
				{
					if (_eventManager.EventManager != null)
					{
						foreach (ITrigger _trigger in AdditionalTriggers)
						{
							_eventManager.EventManager.RegisterTrigger(_trigger);
						}
					}
					else
					{
						m_eventManagersToRegister.Add(_eventManager);
					}
				}
			}
		}

		public override void AUpdate()
		{
			if (m_eventManagersToRegister.Count > 0)
			{
				// The queue is swapped out before iterating, so managers still not ready can be
				// re-added to a fresh list without changing the list being enumerated. They are
				// retried on each AUpdate until their EventManager is set.
				List<EventManagerObject> _eventManagers = m_eventManagersToRegister;
				m_eventManagersToRegister = new List<EventManagerObject>();
				foreach (EventManagerObject _eventManager in _eventManagers)
				{
					if (_eventManager.EventManager != null)
					{
						foreach (ITrigger _trigger in AdditionalTriggers)
						{
							_eventManager.EventManager.RegisterTrigger(_trigger);
						}
					}
					else
					{
						m_eventManagersToRegister.Add(_eventManager);
					}
				}
			}
		}

		/// <summary>
		/// Example: "x:base:Mat:Cube:Red" with m_baseURL "base" gives a material change for mesh
		/// "Cube" to "Red". "x:base:Key:ab" gives key events 'a' and 'b'. Fewer than four fields,
		/// or an unknown third field, does nothing here. A missing fifth field leaves the material
		/// name empty.
		/// </summary>
		public override void OnCommandReceived(string _command)
		{
			var _params = _command.Split(':');
			if (_params.Length >= 2 && _params[1] == m_baseURL)
			{
				if (_params.Length >= 4)
				{
					string _subCommand = _params[3];
					string _additionalInfo = string.Empty;
					if (_params.Length >= 5)
					{
						_additionalInfo = _params[4];
					}

					switch (_params[2])
					{
					case "Key":
						m_httpCommandListenerTrigger.TriggerKeyInput(_subCommand);
						break;
                    case "Mat":
                        m_httpCommandListenerTrigger.TriggerMaterialChange(_subCommand, _additionalInfo);
                        break;
					}
				}
			}

			// This check runs on every command, whatever happened above. It refreshes the data and
			// then releases one thread blocked in GetResponseString.
			if (_command.Contains("config.json"))
			{
				UpdateConfigJSONData();
				m_configJSONWaitHandle.Set();
			}

			// Only commands with exactly two fields qualify. "x:shiftx?action=..." splits into
			// query "shiftx" and the parameter text after "?". A second "?" gives three parts and
			// is ignored.
			if (_params.Length == 2 && _params[1].Contains("?"))
			{
				var _queryStrings = _params[1].Split(new string[]{"?"}, StringSplitOptions.None);
				if (_queryStrings.Length == 2)
				{
					string _query = _queryStrings[0];
					string _parameters = _queryStrings[1];

					OnQueryCommandReceived(new URLQueryData(_query, _parameters));
				}
			}
		}

		/// <summary>
		/// An AutoResetEvent releases one waiting thread per Set and then resets. Each /config.json
		/// response therefore needs its own matching config.json command.
		/// </summary>
		private System.Threading.EventWaitHandle m_configJSONWaitHandle = new System.Threading.AutoResetEvent(false);

		public override string GetResponseString(string _rawUrl)
		{
			string _result = string.Empty;
			if (_rawUrl == "/config.json")
			{
				m_configJSONWaitHandle.WaitOne();
				_result = GetConfigJSONString();
			}
			return _result;
		}

		public override string GetConfiguration()
		{
			return string.Empty;
		}

		/// <summary>
		/// The ShiftX event fires only when an "action" parameter is present; a missing type, axis,
		/// value or tag does not stop it. A null tag becomes "" before percent-decoding, so "a%20b"
		/// becomes "a b".
		/// </summary>
		public virtual void OnQueryCommandReceived(URLQueryData _query)
		{
			if (_query.Query == "shiftx")
			{
				ShiftXAction _action;
				if (_query.TryGetParameterValue("action", out _action))
				{
					ShiftXType _type;
					_query.TryGetParameterValue("type", out _type);

					ShiftXAxis _axis;
					_query.TryGetParameterValue("axis", out _axis);

					float _value;
					_query.TryGetParameterValue("value", out _value);

					string _tag;
					_query.TryGetParameterValue("tag", out _tag);

					m_shiftXTrigger.TriggerShiftXEvent(_action, _type, _axis, _value, Uri.UnescapeDataString(_tag ?? ""));
				}
			}
		}

		public virtual void UpdateConfigJSONData()
		{
		}

		public virtual string GetConfigJSONString()
		{
			return string.Empty;
		}

		public override void AOnEnable()
		{

		}

		public override void AOnDisable()
		{

		}

		/// <summary>
		/// Sends _queryData as an ASCII body to "{_url}:{_port}/{_query}?" and then opens and
		/// closes the response. Any exception, including connection or HTTP errors raised by
		/// GetResponse, is logged to both the Unity log and the console and is not rethrown.
		/// </summary>
		public void post(string _url, int _port, string _query, string _queryData)
		{
			try
			{
				byte[] _queryBytes = System.Text.Encoding.ASCII.GetBytes(_queryData);
				System.Net.WebRequest _request = System.Net.WebRequest.Create($"{_url}:{_port}/{_query}?");
				_request.Method = "POST";
			
				// this is important - make sure you specify type this way
				_request.ContentType = "application/x-www-form-urlencoded";
				_request.ContentLength = _queryBytes.Length;
				using (System.IO.Stream _requestStream = _request.GetRequestStream())
				{
					_requestStream.Write(_queryBytes, 0, _queryBytes.Length);
				
					using (System.Net.WebResponse _response = _request.GetResponse())
					{
						_response.Close();
					}
				}
			}
			catch (Exception _e)
			{
				string _msg = $"Post request {_url}:{_port}/{_query}? failed.\nError : {_e.Message}";
				Debug.Log(_msg);
				System.Console.WriteLine(_msg);
			}
		}
	}
}
