/*
 * Exposes the same per-state settings as ShaderMorphHandler.StateInfo as inspector fields on a
 * component: the ignore flag, timing, fade textures with their invert flags, and start and end
 * animations.
 */
using UnityEngine;

namespace QuareRix.ShaderMorph.Scripts
{
    public class StateInfoCustomizer : MonoBehaviour
    {
        public bool m_ignore;
        public bool m_deactivatePreviousStateImmediately;
        public bool m_doNotHidePreviousOnTimeOut;
        public float m_displayDuration;

        public Texture m_fadeInTexture;
        public bool m_invertFadeInTexture;
        public Texture m_fadeOutTexture;
        public bool m_invertFadeOutTexture;

        public ShaderMorphHandler.ShaderMorphAnimation m_startAnimation;
        public ShaderMorphHandler.ShaderMorphAnimation m_endAnimation;
    }
}
