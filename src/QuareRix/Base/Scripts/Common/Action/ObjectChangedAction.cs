/*
 * Reacts to object change trigger data by raising OnObjectChanged with only the object name.
 * IObjectChangedTriggerData is the single advertised type, and anything else reaching
 * OnTriggerFired is dropped.
 */
using System;
using System.Collections.Generic;

namespace QuareRix.Base.Scripts.Common.Action
{
    public class ObjectChangedAction : AAction
    {
        public ObjectChangedAction() : base()
        {
        }

        public delegate void ObjectChangedDelegate(string _objectName);
        public event ObjectChangedDelegate OnObjectChanged;

        public override IEnumerable<Type> SupportedTriggerDataTypes
        {
            get
            {
                // A fresh one-item list is built on every read of this property.
                var _result = new List<Type>();
                _result.Add(typeof(IObjectChangedTriggerData));
                return _result;
            }
        }

        protected override void OnTriggerFired(ITriggerData _source)
        {
            if (_source is IObjectChangedTriggerData _objectChangedData)
            {
                OnObjectChanged?.Invoke(_objectChangedData.ObjectName);
            }
        }
    }
}
