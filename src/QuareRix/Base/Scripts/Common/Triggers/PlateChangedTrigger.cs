/*
 * Fires plate changed trigger data carrying one integer plate number through TriggerPlateChanged,
 * with IPlateChangedTriggerData as its only emitted type.
 */
using System;
using System.Collections.Generic;

namespace QuareRix.Base.Scripts.Common.Triggers
{
    public class PlateChangedTrigger : ATrigger
    {
        public override IEnumerable<Type> EmittedTriggerDataTypes
        {
            get
            {
                yield return typeof(IPlateChangedTriggerData);
            }
        }

        public void TriggerPlateChanged(int _newPlate)
        {
            FireTrigger(new PlateChangedTriggerData(_newPlate));
        }
        
        public class PlateChangedTriggerData : ATriggerData, IPlateChangedTriggerData
        {
            public int NewPlate { get; private set; }

            public PlateChangedTriggerData(int _newPlate) : base()
            {
                // Any int, zero or negative included, is stored without checking.
                NewPlate = _newPlate;
            }
        }
    }
}
