/*
 * Bundles several actions behind one action. Each is stored under its runtime type, and
 * SupportedTriggerDataTypes chains every inner action's list in dictionary order. OnTriggerFired
 * hands the same trigger data to each inner action's FireTrigger, leaving any filtering by data
 * type to each inner action.
 */
using System;
using System.Collections.Generic;

namespace QuareRix.Base.Scripts.Common.Action
{
    /// <summary>
    /// Aggregates several AActions into one
    /// </summary>
    public class AggregateAction : AAction
    {
        private Dictionary<Type, AAction> m_internalActionsByType =
            new Dictionary<Type, AAction>();

        public AggregateAction(params AAction[] _actions)
        {
            foreach (var _action in _actions)
            {
                // Dictionary.Add throws ArgumentException on a repeated runtime type, so two
                // actions of the same class cannot be combined.
                m_internalActionsByType.Add(_action.GetType(), _action);
            }
        }

        public override IEnumerable<Type> SupportedTriggerDataTypes
        {
            get
            {
                foreach (var _action in m_internalActionsByType.Values)
                {
                    foreach (var _dataType in _action.SupportedTriggerDataTypes)
                    {
                        yield return _dataType;
                    }
                }
            }
        }

        protected override void OnTriggerFired(ITriggerData _triggerData)
        {
            foreach (var _action in m_internalActionsByType.Values)
            {
                _action.FireTrigger(_triggerData);
            }
        }

        public T GetAction<T>() where T: AAction
        {
            AAction _result;
            // Matches typeof(T) exactly, so asking for a base type finds nothing and returns null.
            if (m_internalActionsByType.TryGetValue(typeof(T), out _result))
            {
                return _result as T;
            }

            return null;
        }
    }
}
