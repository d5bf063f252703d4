/*
 * Slides meshes by a local offset. In Transition mode the new mesh moves in from the offset toward
 * the old mesh's start while the old mesh moves out the opposite way; Show and Hide slide only the
 * old mesh in or out. Step records the start positions when called with 0 and puts both meshes
 * back there at 1. Cleanup does the same if positions were recorded.
 */
using QuareRix.Base.Scripts.Common;
using UnityEngine;

namespace QuareRix.Base.Scripts.Transitions
{
    public class MoveTransition : ATransition
    {
        private bool m_initialized = false;
        private Vector3 m_oldMeshInitLocalPos;
        private Vector3 m_newMeshInitLocalPos;
	
        /// <summary>
        /// Offset, in local units, where a mesh starts when sliding in; sliding out moves by the
        /// negated offset.
        /// </summary>
        public float m_initX = -0.1f;
        public float m_initY = 0;
        public float m_initZ = 0;
        /// <summary>
        /// Shapes the curves in Step: the slide-in ends at lerp 1/(1+overlap) and the slide-out
        /// starts at lerp overlap/(1+overlap), so 0 runs both over the whole step and 1 runs them
        /// back to back.
        /// </summary>
        public float m_overlap = 0.5f;
	

        public MoveTransition(URLQueryData _parameters) : base(_parameters)
        {
            if (_parameters != null)
            {
                // A parameter that is not given keeps its default.
                float lValue;
                if (_parameters.TryGetParameterValue("transition-move-init-x", out lValue)) m_initX = lValue;
                if (_parameters.TryGetParameterValue("transition-move-init-y", out lValue)) m_initY = lValue;
                if (_parameters.TryGetParameterValue("transition-move-init-z", out lValue)) m_initZ = lValue;
                if (_parameters.TryGetParameterValue("transition-move-overlap", out lValue)) m_overlap = lValue;
            }
        }

        public override void Cleanup()
        {
            // Restores positions only if a Step with lerp 0 recorded them, and clears the flag so
            // that a second call does nothing.
            if (this.m_initialized)
            {
                this.m_initialized = false;
                if (this.OldMesh != null)
                {
                    this.OldMesh.transform.localPosition = this.m_oldMeshInitLocalPos;
                }

                if (this.NewMesh != null)
                {
                    this.NewMesh.transform.localPosition = this.m_newMeshInitLocalPos;
                }
            }
        }

        public override void Step(MaterialLerp.LerpMode _mode, float _lerp)
        {

            // Positions are recorded only on an exact 0; if no Step receives 0, the stored
            // positions stay at the zero vector.
            if (_lerp == 0.0f)
            {
                m_initialized = true;
                if (this.OldMesh != null)
                {
                    m_oldMeshInitLocalPos = this.OldMesh.transform.localPosition;
                }

                if (this.NewMesh != null)
                {
                    m_newMeshInitLocalPos = this.NewMesh.transform.localPosition;
                }
            }

            // Example with overlap 0.5: at lerp 0.5 the slide-in is at 0.75 and the slide-out at
            // 0.25; the slide-in reaches 1 at lerp of about 0.67, and the slide-out starts after
            // lerp of about 0.33.
            float lTransitionLerp = Mathf.Clamp01(System.Math.Min((1.0f + this.m_overlap) * _lerp, 1.0f));
            float lFadeLerp = Mathf.Clamp01(System.Math.Max((1.0f + this.m_overlap) * _lerp - this.m_overlap, 0.0f));

            switch (_mode)
            {
                case MaterialLerp.LerpMode.Transition:
                {
                    this.NewMesh.sharedMaterial.SetFloat("_AlphaValue", 1f);
                    // The new mesh is placed relative to the old mesh's start position, so it
                    // slides onto the spot the old mesh held.
                    this.NewMesh.transform.localPosition = this.m_oldMeshInitLocalPos + new Vector3(this.m_initX * (1.0f - lTransitionLerp), this.m_initY * (1.0f - lTransitionLerp), this.m_initZ * (1.0f - lTransitionLerp));
                    this.OldMesh.transform.localPosition = this.m_oldMeshInitLocalPos + new Vector3(-this.m_initX * lFadeLerp, -this.m_initY * lFadeLerp, -this.m_initZ * lFadeLerp);
                    break;
                }

                case MaterialLerp.LerpMode.Show:
                {
                    this.OldMesh.sharedMaterial.SetFloat("_AlphaValue", 1f);
                    this.OldMesh.transform.localPosition = this.m_oldMeshInitLocalPos + new Vector3(this.m_initX * (1.0f - lTransitionLerp), this.m_initY * (1.0f - lTransitionLerp), this.m_initZ * (1.0f - lTransitionLerp));
                    break;

                }

                case MaterialLerp.LerpMode.Hide:
                {
                    this.OldMesh.sharedMaterial.SetFloat("_AlphaValue", 1f);
                    this.OldMesh.transform.localPosition = this.m_oldMeshInitLocalPos + new Vector3(-this.m_initX * lFadeLerp, -this.m_initY * lFadeLerp, -this.m_initZ * lFadeLerp);
                    break;
                }
            }
            
            
            // At the end both meshes return to their recorded positions, so no offset remains
            // after the transition.
            if (_lerp >= 1.0f)
            {
                if (this.OldMesh != null)
                {
                    this.OldMesh.transform.localPosition = this.m_oldMeshInitLocalPos;
                }

                if (this.NewMesh != null)
                {
                    this.NewMesh.transform.localPosition = this.m_newMeshInitLocalPos;
                }
            }
        }
    }
}
