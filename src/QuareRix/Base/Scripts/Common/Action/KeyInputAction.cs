/*
 * Turns key input trigger data into the OnKeyInput event, passing the character and the Unity
 * KeyCode. Only IKeyInputTriggerData is advertised, and data of any other type reaching
 * OnTriggerFired is ignored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuareRix.Base.Scripts.Common.Action
{
    public class KeyInputAction : AAction
    {
        public delegate void KeyInputDelegate(char _key, KeyCode _keyCode);
        public event KeyInputDelegate OnKeyInput;

        public override IEnumerable<Type> SupportedTriggerDataTypes
        {
            get
            {
                var _result = new List<Type>();
                _result.Add(typeof(IKeyInputTriggerData));
                return _result;
            }
        }

        protected override void OnTriggerFired(ITriggerData _source)
        {
            if (_source is IKeyInputTriggerData _keyInputTriggerData)
            {
                // With no subscribers the null-conditional call does nothing.
                OnKeyInput?.Invoke(_keyInputTriggerData.Key, _keyInputTriggerData.KeyCode);
            }
        }
    }
}
