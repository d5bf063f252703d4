/*
 * Fires RFID black screen status data holding an enabled flag and a delay in milliseconds, with
 * IRFIDBlackScreenTriggerData as its only emitted type.
 */
using System;
using System.Collections.Generic;

namespace QuareRix.Base.Scripts.Common.Triggers
{
    public class RFIDBlackScreenTrigger : ATrigger
    {
        public override IEnumerable<Type> EmittedTriggerDataTypes
        {
            get
            {
                // Unlike the yield-based triggers, this builds a fresh one-item list on every
                // read.
                var _result = new List<Type>();
                _result.Add(typeof(IRFIDBlackScreenTriggerData));
                return _result;
            }
        }

        public void TriggerBlackScreenStatusChanged(bool _isEnabled, int _delayMilliseconds)
        {
            FireTrigger(new RFIDBlackScreenTriggerData(_isEnabled, _delayMilliseconds));
        }
        
        public class RFIDBlackScreenTriggerData : ATriggerData, IRFIDBlackScreenTriggerData
        {
            public bool IsEnabled { get; private set; }
            public int DelayMilliseconds { get; private set; }

            public RFIDBlackScreenTriggerData(bool _isEnabled, int _delayMilliseconds) : base()
            {
                IsEnabled = _isEnabled;
                // The delay is stored as given; zero or negative values are not rejected here.
                DelayMilliseconds = _delayMilliseconds;
            }
        }
    }
}
