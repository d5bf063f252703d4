using System;
using UnityEngine;

namespace QuareRix.PVS
{
    /// <summary>
    /// Marks the configurable product of a snapshot scene.
    /// </summary>
    public class PDMProduct : MonoBehaviour
    {
    }

    /// <summary>
    /// A named part of the product whose renderers take material states from their
    /// MaterialDefinitions.
    /// </summary>
    public class PDMPart : MonoBehaviour
    {
        public string m_name;

        /// <summary>
        /// Each renderer of the part takes the material named _state in the MaterialDefinitions
        /// on its own object; renderers without that state keep theirs.
        /// </summary>
        public void ApplyState(string _state)
        {
            foreach (MeshRenderer lRenderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                MaterialDefinitions lDefinitions = lRenderer.GetComponent<MaterialDefinitions>();
                MaterialDefinitions.NamedMaterial lNamedMaterial;
                if (lDefinitions != null && lDefinitions.m_materialByName.TryGetValue(_state, out lNamedMaterial) && lNamedMaterial != null)
                {
                    lRenderer.sharedMaterial = lNamedMaterial.m_material;
                }
            }
        }
    }

    /// <summary>
    /// Keeps the render camera aimed at the product; snapshots switch it off.
    /// </summary>
    public class CameraTargetAim : MonoBehaviour
    {
    }

    public class PDMCamera : MonoBehaviour
    {
        /// <summary>
        /// A stored view of the product camera.
        /// </summary>
        [Serializable]
        public class PDMCameraView
        {
            public int m_viewId;
            public float m_tx;
            public float m_ty;
            public float m_tz;
            public float m_rx;
            public float m_ry;
            public float m_rz;
            public float m_fieldOfView;
            public float m_defaultAspectRatio;
        }
    }
}
