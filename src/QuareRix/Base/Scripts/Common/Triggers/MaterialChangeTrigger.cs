/*
 * Fires material change trigger data naming a parent, a mesh and a material, optionally with URL
 * query data and a list of video texture infos. SetMaterial packs the arguments into a new
 * MaterialChangeTriggerData, and MaterialChangeAction hands that object on whole to its
 * subscribers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuareRix.Base.Scripts.Common.Triggers
{
    public class MaterialChangeTrigger : ATrigger
    {
        public override IEnumerable<Type> EmittedTriggerDataTypes
        {
            get
            {
                yield return typeof(IMaterialChangeTriggerData);
            }
        }

        /// <summary>
        /// Query and video texture infos default to null and are stored as given, so consumers must
        /// handle both being null.
        /// </summary>
        public void SetMaterial(string _parentName, string _meshName, string _materialName, URLQueryData _query = null, List<VideoTextureInfo> _videoTextureInfos = null)
        {
            FireTrigger(new MaterialChangeTriggerData(_parentName, _meshName, _materialName, _query, _videoTextureInfos));
        }

        public class MaterialChangeTriggerData : ATriggerData, IMaterialChangeTriggerData
        {
            public string ParentName { get; private set; }
            public string MeshName { get; private set; }
            public string NewMaterial { get; private set; }
            public URLQueryData Query { get; private set; }
            public List<VideoTextureInfo> VideoTextureInfos { get; private set; }

            public MaterialChangeTriggerData(string _parentName, string _meshName, string _materialName, URLQueryData _query, List<VideoTextureInfo> _videoTextureInfos) : base()
            {
                ParentName = _parentName;
                MeshName = _meshName;
                NewMaterial = _materialName;
                Query = _query;
                // The caller's list instance itself is kept, so later changes to that list show
                // through this data.
                VideoTextureInfos = _videoTextureInfos;
            }
        }
    }
}
