/*
 * Emits key input trigger data. Each SetKeyInput call builds a new KeyInputTriggerData holding the
 * character and KeyCode and fires it. KeyInputAction, which accepts IKeyInputTriggerData, turns
 * such data back into its OnKeyInput event.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuareRix.Base.Scripts.Common.Triggers
{
    public class KeyInputTrigger : ATrigger
    {
        public override IEnumerable<Type> EmittedTriggerDataTypes
        {
            get
            {
                yield return typeof(IKeyInputTriggerData);
            }
        }

        public void SetKeyInput(char _key, KeyCode _keyCode)
        {
            FireTrigger(new KeyInputTriggerData(_key, _keyCode));
        }
        
        public class KeyInputTriggerData : ATriggerData, IKeyInputTriggerData
        {
            public char Key { get; private set; }
            public KeyCode KeyCode { get; private set; }

            public KeyInputTriggerData(char _key, KeyCode _keyCode) : base()
            {
                Key = _key;
                KeyCode = _keyCode;
            }
        }
    }
}
