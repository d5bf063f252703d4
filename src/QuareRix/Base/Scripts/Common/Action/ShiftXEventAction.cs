/*
 * Unpacks ShiftX event trigger data into the five-argument OnShiftXEvent event. Only
 * IShiftXEventTriggerData is advertised, and other data reaching OnTriggerFired raises nothing.
 */
using System;
using System.Collections.Generic;

namespace QuareRix.Base.Scripts.Common.Action
{
    public class ShiftXEventAction : AAction
    {
        public delegate void ShiftXEventDelegate(ShiftXAction _action, ShiftXType _type, ShiftXAxis _axis, float _value,
            string _tag);

        public event ShiftXEventDelegate OnShiftXEvent;

        public ShiftXEventAction() : base()
        {
        }

        public override IEnumerable<Type> SupportedTriggerDataTypes
        {
            get
            {
                var _result = new List<Type>();
                _result.Add(typeof(IShiftXEventTriggerData));
                return _result;
            }
        }

        protected override void OnTriggerFired(ITriggerData _source)
        {
            if (_source is IShiftXEventTriggerData _shiftXEventTriggerData)
            {
                // Arguments keep the data's order: action, type, axis, value, tag. With
                // ShiftXEventTrigger's defaults, a call giving only the action arrives as None,
                // None, 0 and a null tag, so handlers must allow a null tag.
                OnShiftXEvent?.Invoke(_shiftXEventTriggerData.Action, _shiftXEventTriggerData.Type,
                    _shiftXEventTriggerData.Axis, _shiftXEventTriggerData.Value, _shiftXEventTriggerData.Tag);
            }
        }
    }
}
