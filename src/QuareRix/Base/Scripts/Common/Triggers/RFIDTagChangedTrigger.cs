/*
 * Fires RFID tag change trigger data through three overloads that differ in how much device
 * information they supply. Each builds an RFIDTagChangedTriggerData and fires it, and
 * RFIDTagChangedAction unpacks tag, device ID and device type from it.
 */
using System;
using System.Collections.Generic;

namespace QuareRix.Base.Scripts.Common.Triggers
{
    public class RFIDTagChangedTrigger : ATrigger
    {
        public override IEnumerable<Type> EmittedTriggerDataTypes
        {
            get
            {
                var _result = new List<Type>();
                _result.Add(typeof(IRFIDTagChangedTriggerData));
                return _result;
            }
        }

        /// <summary>
        /// Tag only: the data gets DeviceId 0 and DeviceType Unknown, so to a receiver
        /// TriggerRFIDTagChanged('x') looks the same as TriggerRFIDTagChanged('x', 0,
        /// EmitterDeviceType.Unknown).
        /// </summary>
        public void TriggerRFIDTagChanged(string _tag)
        {
            FireTrigger(new RFIDTagChangedTriggerData(_tag));
        }

        /// <summary>
        /// The device ID is given, but the type is still set to EmitterDeviceType.Unknown.
        /// </summary>
        public void TriggerRFIDTagChanged(string _tag, int _deviceId)
        {
            FireTrigger(new RFIDTagChangedTriggerData(_tag, _deviceId));
        }

        public void TriggerRFIDTagChanged(string _tag, int _deviceId, EmitterDeviceType _deviceType)
        {
            FireTrigger(new RFIDTagChangedTriggerData(_tag, _deviceId, _deviceType));
        }

        public class RFIDTagChangedTriggerData : ATriggerData, IRFIDTagChangedTriggerData
        {
            public string Tag { get; private set; }
            public int DeviceId { get; private set; }
            public EmitterDeviceType DeviceType { get; private set; }

            /// <summary>
            /// Each constructor sets all three properties, filling any left unspecified with the
            /// same 0 and Unknown defaults.
            /// </summary>
            public RFIDTagChangedTriggerData(string _tag) : base()
            {
                Tag = _tag;
                DeviceId = 0;
                DeviceType = EmitterDeviceType.Unknown;
            }

            public RFIDTagChangedTriggerData(string _tag, int _deviceId) : base()
            {
                Tag = _tag;
                DeviceId = _deviceId;
                DeviceType = EmitterDeviceType.Unknown;
            }

            public RFIDTagChangedTriggerData(string _tag, int _deviceId, EmitterDeviceType _deviceType) : base()
            {
                Tag = _tag;
                DeviceId = _deviceId;
                DeviceType = _deviceType;
            }
        }
    }
}
