using SimpleJSON;
using QuareRix.Base.Scripts.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace QuareRix.Base.Scripts.MetaMotion
{
    public class MetaMotionDiceCraftPadInterface : AMonoBehaviourAction
    {
        protected class IxdevikZumiMetaMotionActionImpl : AAction
        {
            public event DiceUpFaceChangeDelegate OnDiceUpFaceChanged;
            public event KeyInputDelegate OnKeyCodeInput;

            public override IEnumerable<Type> SupportedTriggerDataTypes
            {
                get
                {
                    var lTypes = new List<Type>();
                    lTypes.Add(typeof(IDiceUpFaceChangedTriggerData));
                    lTypes.Add(typeof(IKeyInputTriggerData));
                    return lTypes;
                }
            }

            /// <summary>
            /// One data object implementing both interfaces raises both events; each event is
            /// raised only when something is subscribed.
            /// </summary>
            protected override void OnTriggerFired(ITriggerData _source)
            {
                IDiceUpFaceChangedTriggerData lFaceChangedTriggerData = _source as IDiceUpFaceChangedTriggerData;
                if (lFaceChangedTriggerData != null && OnDiceUpFaceChanged != null)
                {
                    OnDiceUpFaceChanged(lFaceChangedTriggerData.UpFaceName);
                }

                IKeyInputTriggerData lKeyInputTriggerData = _source as IKeyInputTriggerData;
                if (lKeyInputTriggerData != null && OnKeyCodeInput != null)
                {
                    OnKeyCodeInput(lKeyInputTriggerData.Key, lKeyInputTriggerData.KeyCode);
                }
            }
        }

        protected delegate void DiceUpFaceChangeDelegate(string _upFaceName);
        protected delegate void KeyInputDelegate(char _key, KeyCode _keyCode);

        public string m_server = "127.0.0.1";
        public int m_port = 8001;

        private ClientWebSocket m_clientWebSocket;
        /// <summary>
        /// Face name to tag, filled in Start and read by both the face handler and the digit-key
        /// handler.
        /// </summary>
        private Dictionary<string, string> m_faceTagCorrespondences = new Dictionary<string, string>();

        private IxdevikZumiMetaMotionActionImpl m_action = new IxdevikZumiMetaMotionActionImpl();
        protected override AAction Action
        {
            get
            {
                return m_action;
            }
        }

        /// <summary>
        /// Unity does not wait for this async method, so triggers can arrive before the connection
        /// completes; until then the socket is not Open and SendData sends nothing.
        /// </summary>
        private async void Start()
        {
            using (var lReader = new StreamReader("FaceTags.json"))
            {
                // The file must be a JSON array of objects, each with "face" and "tag" fields.
                var lFacesParsed = (JSONArray)JSON.Parse(lReader.ReadToEnd());
                for (int i = 0; i < lFacesParsed.Count; ++i)
                {
                    // A face that appears twice in the file takes its last tag.
                    m_faceTagCorrespondences[lFacesParsed[i]["face"].Value] = lFacesParsed[i]["tag"].Value;
                }
            }

            m_clientWebSocket = new ClientWebSocket();

            string lWebSocketConnectionURL = string.Format("ws://{0}:{1}", m_server, m_port);
            try
            {
                Uri lUri = new Uri(lWebSocketConnectionURL);
                await m_clientWebSocket.ConnectAsync(lUri, CancellationToken.None);
            }
            catch (Exception e)
            {
                Debug.LogFormat("Could not connect to {0}: {1}", lWebSocketConnectionURL, e.Message);
                if (e.InnerException != null)
                {
                    Debug.LogFormat("Inner exception: {0}", e.InnerException.Message);
                }
            }
        }

        private async void OnApplicationQuit()
        {
            if (m_clientWebSocket != null)
            {
                m_clientWebSocket.Abort();
                if (m_clientWebSocket.State == WebSocketState.Open)
                {
                    await m_clientWebSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                }
            }
        }

        private void OnEnable()
        {
            // Events raised while the component is disabled reach no handler.
            m_action.OnDiceUpFaceChanged += OnDiceUpFaceChanged;
            m_action.OnKeyCodeInput += OnKeyCodeInput;
        }

        private void OnDisable()
        {
            m_action.OnDiceUpFaceChanged -= OnDiceUpFaceChanged;
            m_action.OnKeyCodeInput -= OnKeyCodeInput;
        }

        private void OnDiceUpFaceChanged(string _upFaceName)
        {
            Debug.Log("Up face changed: " + _upFaceName);
            // Faces absent from the map log a warning and send nothing.
            if (m_faceTagCorrespondences.ContainsKey(_upFaceName))
            {
                SendData("DiceTag:" + m_faceTagCorrespondences[_upFaceName]);
            }
            else
            {
                Debug.LogWarningFormat("Tag corresponding to {0} not found", _upFaceName);
            }
        }

        private void OnKeyCodeInput(char _key, KeyCode _keyCode)
        {
            // Check interaction input with keyboard.
            var lOnTag = -1;
            // Only a single digit char parses, and digit n selects the nth key in the dictionary's
            // enumeration order: with 6 faces, '2' picks the third key and '7' sends nothing.
            if (int.TryParse(_key.ToString(), out lOnTag)
                && lOnTag >= 0
                && m_faceTagCorrespondences.Count > lOnTag)
            {
                var lFaceName = m_faceTagCorrespondences.Keys.ToArray()[lOnTag];
                var lOnTagMessage = "OnTag:" + m_faceTagCorrespondences[lFaceName];
                SendData(lOnTagMessage);
            }
        }

        /// <summary>
        /// Fire-and-forget; each call sends the string as one complete UTF-8 text message.
        /// </summary>
        private async void SendData(string _data)
        {
            if (m_clientWebSocket.State == WebSocketState.Open)
            {
                var sendBytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(_data));
                await m_clientWebSocket.SendAsync(sendBytes, WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }
    }
}
