/*
 * Raises OnMaterialChanged when OnTriggerFired receives data implementing
 * IMaterialChangeTriggerData, which is its single advertised type; other data is ignored.
 */
using System;
using System.Collections.Generic;

namespace QuareRix.Base.Scripts.Common.Action
{
    public class MaterialChangeAction : AAction
    {
        public delegate void MaterialChangedDelegate(IMaterialChangeTriggerData _data);
        public event MaterialChangedDelegate OnMaterialChanged;

        public override IEnumerable<Type> SupportedTriggerDataTypes
        {
            get
            {
                var _result = new List<Type>();
                _result.Add(typeof(IMaterialChangeTriggerData));
                return _result;
            }
        }

        protected override void OnTriggerFired(ITriggerData _triggerData)
        {
            if (_triggerData is IMaterialChangeTriggerData _materialChangeTriggerData)
            {
                // The data object is passed on whole rather than unpacked into fields, and with no
                // subscribers the call is skipped.
                OnMaterialChanged?.Invoke(_materialChangeTriggerData);
            }
        }
    }
}
