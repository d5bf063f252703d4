/*
 * Fires color change trigger data. SetColor wraps parent name, mesh name and color in a new
 * ColorChangeTriggerData and passes it to FireTrigger; IColorChangeTriggerData is the single
 * advertised emitted type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuareRix.Base.Scripts.Common.Triggers
{
    public class ColorChangeTrigger : ATrigger
    {
        public override IEnumerable<Type> EmittedTriggerDataTypes
        {
            get
            {
                yield return typeof(IColorChangeTriggerData);
            }
        }

        public void SetColor(string _parentName, string _meshName, Color _color)
        {
            FireTrigger(new ColorChangeTriggerData(_parentName, _meshName, _color));
        }
        
        /// <summary>
        /// Values are fixed at construction, since the private setters allow no later change from
        /// outside.
        /// </summary>
        public class ColorChangeTriggerData : ATriggerData, IColorChangeTriggerData
        {
            public string ParentName { get; private set; }
            public string MeshName { get; private set; }
            public Color NewColor { get; private set; }

            public ColorChangeTriggerData(string _parentName, string _meshName, Color _color) : base()
            {
                ParentName = _parentName;
                MeshName = _meshName;
                NewColor = _color;
            }
        }
    }
}
