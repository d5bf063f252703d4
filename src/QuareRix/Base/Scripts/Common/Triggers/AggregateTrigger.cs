using System;
using System.Collections.Generic;

namespace QuareRix.Base.Scripts.Common.Triggers
{
    /// <summary>
    /// Aggregates several ATriggers into one
    /// 
    /// Current concern: Not very compatible with StateActions, which needs to get the object type of _source;
    ///                  When it gets ATriggerData, the type is always ATriggerData
    /// </summary>
    public class AggregateTrigger : ATrigger
    {
        private Dictionary<Type, ITrigger> m_internalTriggersByType =
            new Dictionary<Type, ITrigger>();

        public AggregateTrigger(params ITrigger[] _triggers)
        {
            foreach (var _trigger in _triggers)
            {
                // The internal triggers are keyed by their concrete type, so passing two triggers
                // of the same type throws ArgumentException.
                m_internalTriggersByType.Add(_trigger.GetType(), _trigger);
                _trigger.OnTriggerFired += OnSubTriggerFired;
            }
        }

        public override IEnumerable<Type> EmittedTriggerDataTypes
        {
            get
            {
                foreach (var _trigger in m_internalTriggersByType.Values)
                {
                    foreach (var _dataType in _trigger.EmittedTriggerDataTypes)
                    {
                        yield return _dataType;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a Trigger of type T casted to local type T, or null if it does not
        /// exist in this aggregate
        /// </summary>
        public T GetTrigger<T>() where T : ATrigger
        {
            ITrigger _result;
            if (m_internalTriggersByType.TryGetValue(typeof(T), out _result))
            {
                return _result as T;
            }

            return null;
        }

        /// <summary>
        /// Data that does not derive from ATriggerData is dropped silently rather than forwarded.
        /// </summary>
        private void OnSubTriggerFired(ITriggerData _data)
        {
            if (_data is ATriggerData _triggerData)
            {
                FireTrigger(_triggerData);
            }
        }
    }
}
