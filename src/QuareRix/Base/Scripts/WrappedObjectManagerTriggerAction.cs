/*
 * Extends tag-based object management with wrap variants: a tag may carry a suffix of _W and two
 * digits, which is stripped and remembered before the base logic handles the plain tag. When the
 * base is about to activate a virtual object, the remembered suffix selects a descriptor in the
 * Wraps folder whose obj geometry updates the object's child meshes by group. The suffix is also
 * appended to the shift tag of any SubmeshPositionManagerAction on the object. The suffix stays in
 * a field until the next tag change replaces or clears it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

namespace QuareRix.Base.Scripts
{
    public class WrappedObjectManagerTriggerAction : PlayerPrefsObjectManagerTriggerAction
    {
        /// <summary>
        /// Suffix of the most recent tag, such as "_W03"; empty when that tag had no suffix or more
        /// than one.
        /// </summary>
        private string m_latestTagWrap = string.Empty;

        protected override void OnTagChanged(string _tag, int _deviceId, Common.EmitterDeviceType _deviceType)
        {
            string lTagWithoutWrap = _tag;
            // Check if the tag has wrap information.
            var lWrapMatches = new Regex(@"(?<word>_W\d{2})", RegexOptions.IgnoreCase).Matches(_tag);
            // A tag with two or more suffixes is passed on unchanged and clears the wrap.
            if (lWrapMatches.Count == 1)
            {
                // Remove the wrap information from the tag.
                m_latestTagWrap = lWrapMatches[0].Value;
                // Replace removes every occurrence of the suffix, not only the last.
                lTagWithoutWrap = _tag.Replace(m_latestTagWrap, string.Empty);
            }
            else
            {
                // Invalidate the latest applied wrap.
                m_latestTagWrap = string.Empty;
            }

            // Apply base logic.
            base.OnTagChanged(lTagWithoutWrap, _deviceId, _deviceType);
        }

        protected override void VirtualObjectBeforeActivated(TagObject _object)
        {
            // Apply wrap surface, if any.
            if (_object != null && _object.m_object != null && !string.IsNullOrEmpty(m_latestTagWrap))
            {
                ApplyWrap(_object);
            }

            base.VirtualObjectBeforeActivated(_object);

            var lSubmeshPositionAction = _object.m_object.gameObject.GetComponent<SubmeshPositionManagerAction>();
            if (lSubmeshPositionAction != null)
            {
                // With no wrap the appended string is empty, so the shift tag only changes when a
                // suffix is present.
                lSubmeshPositionAction.m_shiftXTag += string.Format("{0}", m_latestTagWrap);
            }
        }

        private void ApplyWrap(TagObject _object)
        {
            // The base tag is the object tag up to '§' plus the suffix, so "Chair§1" with "_W03"
            // becomes "Chair_W03"; m_tag must contain '§' or Substring gets -1 and throws.
            string lBaseTagToUse = _object.m_tag.Substring(0, _object.m_tag.IndexOf('§')) + m_latestTagWrap;
            if (GetWrapObjFile(lBaseTagToUse, out string lWrapFilePath, out Dictionary<string, string> lGroupMap))
            {
                if (File.Exists(lWrapFilePath))
                {
                    Debug.LogFormat("'Wrap Obj File: {0}", lWrapFilePath);
                    var lWrapReader = new Common.ObjFileGeometryReader(lWrapFilePath, 0.01f);
                    // Each child mesh is matched to an obj group by its GameObject name, or by the
                    // group that the descriptor's group map names for it.
                    foreach (var mesh in _object.m_object.GetComponentsInChildren<MeshFilter>(true))
                    {
                        string lMeshGroupName;
                        if (!lGroupMap.TryGetValue(mesh.name, out lMeshGroupName))
                        {
                            lMeshGroupName = mesh.name;
                        }
                        lWrapReader.UpdateMeshWithGroup(mesh.mesh, lMeshGroupName);
                    }
                }
            }
        }

        private bool GetWrapObjFile(string _tag, out string _wrapFilePath, out Dictionary<string, string> _groupMap)
        {
            var lIsFilled = false;
            _wrapFilePath = string.Empty;
            _groupMap = new Dictionary<string, string>();
            // Check if there is a wrap file that corresponds with this tag.
            string lWrapDescriptorPath = Path.Combine("Wraps", _tag + ".wrap");
            if (File.Exists(lWrapDescriptorPath))
            {
                // Valid tag, set the wrap.
                var lWrapDescriptorObject = SimpleJSON.JSON.Parse(File.ReadAllText(lWrapDescriptorPath)).AsObject;
                if (lWrapDescriptorObject != null)
                {
                    // The geometry path is resolved against the descriptor's folder and made
                    // absolute, so "chair.obj" becomes the full path of Wraps/chair.obj.
                    _wrapFilePath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(lWrapDescriptorPath), (string)lWrapDescriptorObject["geometry"]));
                    lIsFilled = true;

                    // Get group map.
                    var lGroupMap = lWrapDescriptorObject["groupmap"].AsObject;
                    // The group map is optional; without it every mesh matches the group named
                    // like its GameObject.
                    if (lGroupMap != null)
                    {
                        foreach (var lKeyPair in lGroupMap)
                        {
                            _groupMap.Add(lKeyPair.Key, lKeyPair.Value.Value);
                        }
                    }
                }
            }

            // True once the descriptor parses as an object, even if the geometry file is missing,
            // which is why ApplyWrap checks the file again.
            return lIsFilled;
        }
    }
}
