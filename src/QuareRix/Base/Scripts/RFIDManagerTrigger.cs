/*
 * Fires RFID tag changes as trigger data through a nested trigger, which the outer component
 * exposes via its Trigger property. Calling TriggerRFIDTagChanged wraps the tag in a data object
 * and hands it to FireTrigger. EmittedTriggerDataTypes lists that data interface as the single
 * emitted type.
 */
using QuareRix.Base.Scripts.Common;
using System;
using System.Collections.Generic;

namespace QuareRix.Base.Scripts
{
    public class RFIDManagerTrigger : AMonoBehaviourTrigger
    {
        class RFIDManagerTriggerImpl : ATrigger
        {
            public class RFIDTagChangedTriggerData : ATriggerData, IRFIDTagChangedTriggerData
            {
                public RFIDTagChangedTriggerData(string _tag)
                {
                    Tag = _tag;
                    // Device id is fixed at 0 and the type at the RFID reader, so every event from
                    // this trigger reports the same source.
                    DeviceId = 0;
                    DeviceType = EmitterDeviceType.QuareRixRFIDReader;
                }

                public string Tag { get; private set; }
                public int DeviceId { get; private set; }
                public EmitterDeviceType DeviceType { get; private set; }
            }

            public override IEnumerable<Type> EmittedTriggerDataTypes
            {
                get
                {
                    List<Type> types = new List<Type>();
                    types.Add(typeof(IRFIDTagChangedTriggerData));
                    return types;
                }
            }

            public void TriggerRFIDTagChanged(string _tag)
            {
                FireTrigger(new RFIDTagChangedTriggerData(_tag));
            }
        }

        /// <summary>
        /// One instance is created per component and returned on each Trigger access.
        /// </summary>
        RFIDManagerTriggerImpl m_internalTrigger = new RFIDManagerTriggerImpl();
        protected override ATrigger Trigger
        {
            get
            {
                return m_internalTrigger;
            }
        }
    }
}
