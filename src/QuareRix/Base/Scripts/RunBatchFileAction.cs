/*
 * Launches a configured batch file when a matching RFID tag arrives or a matching key is typed.
 * One aggregate action holds both sub-actions. Handlers are attached on enable and detached on
 * disable, so a disabled component ignores events. Both handlers do nothing when the file name is
 * null or empty.
 */
using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts.Common.Action;
using System.Diagnostics;
using UnityEngine;

namespace QuareRix.Base.Scripts
{
    public class RunBatchFileAction : AMonoBehaviourAction
    {
        public string m_objectTag;
        public char m_key;
        public string m_batchFileName;

        AggregateAction m_action = new AggregateAction(new RFIDTagChangedAction(), new KeyInputAction());
        protected override AAction Action
        {
            get
            {
                return m_action;
            }
        }

        void OnEnable()
        {
            m_action.GetAction<RFIDTagChangedAction>().OnTagChanged += OnTagChanged;
            m_action.GetAction<KeyInputAction>().OnKeyInput += OnKeyInput;
        }

        void OnDisable()
        {
            m_action.GetAction<RFIDTagChangedAction>().OnTagChanged -= OnTagChanged;
            m_action.GetAction<KeyInputAction>().OnKeyInput -= OnKeyInput;
        }

        void OnTagChanged(string _tag, int _deviceId, EmitterDeviceType _emitterType)
        {
            if(_tag == m_objectTag && !string.IsNullOrEmpty(m_batchFileName))
            {
                // Start can return null when no new process is started, hence the null check;
                // disposing releases only the handle and does not end or wait for the process.
                Process.Start(m_batchFileName)?.Dispose();
            }
        }

        void OnKeyInput(char _key, KeyCode _keyCode)
        {
            if(_key == m_key && !string.IsNullOrEmpty(m_batchFileName))
            {
                Process.Start(m_batchFileName)?.Dispose();
            }
        }
    }
}
