/*
 * Turns RFID tag change trigger data into the OnTagChanged event with tag, device ID and device
 * type, accepting only IRFIDTagChangedTriggerData.
 */
using System;
using System.Collections.Generic;

namespace QuareRix.Base.Scripts.Common.Action
{
    public class RFIDTagChangedAction : AAction
    {
        public delegate void TagChangedDelegate(string _tag, int _deviceId, EmitterDeviceType _deviceType);
        public event TagChangedDelegate OnTagChanged;

        public RFIDTagChangedAction() : base()
        {
        }

        public override IEnumerable<Type> SupportedTriggerDataTypes
        {
            get 
            {
                var _result = new List<Type>();
                _result.Add(typeof(IRFIDTagChangedTriggerData));
                return _result;
            }
        }

        protected override void OnTriggerFired(ITriggerData _source)
        {
            if (_source is IRFIDTagChangedTriggerData _tagChangedData)
            {
                // Data from RFIDTagChangedTrigger's shorter overloads arrives here with DeviceId 0
                // and DeviceType Unknown, so handlers cannot tell those apart from explicitly
                // passed values.
                OnTagChanged?.Invoke(_tagChangedData.Tag, _tagChangedData.DeviceId, _tagChangedData.DeviceType);
            }
        }
    }
}
