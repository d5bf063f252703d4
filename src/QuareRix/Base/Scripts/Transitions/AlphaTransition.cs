/*
 * Fades meshes through the _AlphaValue float of their shared materials. Transition fades the new
 * mesh in, and optionally the old mesh out, while Show and Hide fade the old mesh in or out.
 */
using QuareRix.Base.Scripts.Common;
using UnityEngine;

namespace QuareRix.Base.Scripts.Transitions
{
    public class AlphaTransition : ATransition
    {
        public bool m_fadeOutOld = false;
	
	
        public AlphaTransition(URLQueryData _parameters) : base(_parameters)
        {
            // Any nonzero integer turns on fading out the old mesh.
            if (_parameters != null && _parameters.TryGetParameterValue("transition-alpha-fadeout-old", out int intParameter)) {
                this.m_fadeOutOld = intParameter != 0;
            }
        }

        public override void Step(MaterialLerp.LerpMode _mode, float _lerp)
        {
            switch (_mode)
            {
                case MaterialLerp.LerpMode.Transition:
                {
                    this.NewMesh.sharedMaterial.SetFloat("_AlphaValue", _lerp);
                    if (this.m_fadeOutOld)
                    {
                        this.OldMesh.sharedMaterial.SetFloat("_AlphaValue", 1f - _lerp);
                    }
                    break;
                }

                case MaterialLerp.LerpMode.Show:
                {
                    this.OldMesh.sharedMaterial.SetFloat("_AlphaValue", _lerp);
                    break;
                }

                case MaterialLerp.LerpMode.Hide:
                {
                    this.OldMesh.sharedMaterial.SetFloat("_AlphaValue", 1f - _lerp);
                    break;
                }
            }
        }

        /// <summary>
        /// Restores full opacity on both materials; because sharedMaterial is the material asset
        /// itself, every renderer using it is affected.
        /// </summary>
        public override void Cleanup()
        {
            if (this.OldMesh != null)
            {
                this.OldMesh.sharedMaterial.SetFloat("_AlphaValue", 1f);
            }

            if (this.NewMesh != null)
            {
                this.NewMesh.sharedMaterial.SetFloat("_AlphaValue", 1f);
            }
        }
    }
}
