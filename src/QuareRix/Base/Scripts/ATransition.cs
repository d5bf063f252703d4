/*
 * Base for a visual change between two mesh renderers: Initialize stores the outgoing and incoming
 * renderers for subclasses, Step receives a mode and a 0-to-1 progress, and Cleanup drops both
 * references.
 */
using UnityEngine;

namespace QuareRix.Base.Scripts
{
    public abstract class ATransition
    {
        public ATransition(Scripts.Common.URLQueryData _parameters)
        {
        }

        public virtual void Initialize(MeshRenderer _oldMesh, MeshRenderer _newMesh)
        {
            OldMesh = _oldMesh;
            NewMesh = _newMesh;
        }

        public virtual void Cleanup()
        {
            OldMesh = null;
            NewMesh = null;
        }

        public abstract void Step(MaterialLerp.LerpMode _mode, float _lerp);

        protected MeshRenderer OldMesh { get; private set; }
        protected MeshRenderer NewMesh { get; private set; }
    }
}
