/*
 * Fires ShiftX event trigger data combining an action with an optional type, axis, float value and
 * tag. TriggerShiftXEvent wraps them in a new ShiftXEventTriggerData, which ShiftXEventAction
 * unpacks into its five-argument event.
 */
using System;
using System.Collections.Generic;

namespace QuareRix.Base.Scripts.Common.Triggers
{
    public class ShiftXEventTrigger : ATrigger
    {
        public override IEnumerable<Type> EmittedTriggerDataTypes
        {
            get
            {
                yield return typeof(IShiftXEventTriggerData);
            }
        }

        /// <summary>
        /// Only the action is required; for example, TriggerShiftXEvent(a) sends type None, axis
        /// None, value 0 and a null tag.
        /// </summary>
        public void TriggerShiftXEvent(ShiftXAction _action, ShiftXType _type = ShiftXType.None,
            ShiftXAxis _axis = ShiftXAxis.None, float _value = 0.0f, string _tag = null )
        {
            FireTrigger(new ShiftXEventTriggerData(_action, _type, _axis, _value, _tag));
        }

        public class ShiftXEventTriggerData : ATriggerData, IShiftXEventTriggerData
        {
            public ShiftXAction Action { get; private set; }
            public ShiftXType Type { get; private set; }
            public ShiftXAxis Axis { get; private set; }
            public float Value { get; private set; }
            /// <summary>
            /// Tag may be null, since null is its default in TriggerShiftXEvent.
            /// </summary>
            public string Tag { get; private set; }

            public ShiftXEventTriggerData(ShiftXAction _action, ShiftXType _type, ShiftXAxis _axis, float _value,
                string _tag) : base()
            {
                Action = _action;
                Type = _type;
                Axis = _axis;
                Value = _value;
                Tag = _tag;
            }
        }
    }
}
