/*
 * Reveals a new mesh through a video-driven alpha mask. A VideoPlayer on the old mesh's parent
 * plays a named clip found in MaterialDefinitions, and each decoded frame goes to the new mesh's
 * material as its mask texture. A transition that finds no player adds one and owns it: it sets
 * the clip and playback speed, calls Play, and destroys the player in Cleanup. Other transitions
 * reuse that player and only listen to its frames. Step fades only the old mesh, since the video
 * drives the crossfade itself.
 */
using QuareRix.Base.Scripts.Common;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Video;

namespace QuareRix.Base.Scripts.Transitions
{
    public class AlphaVideoTransition : ATransition
    {
        string m_videoClipName = string.Empty;
        /// <summary>
        /// Stays -1 unless transition-duration is given; zero or less leaves playback at normal
        /// speed.
        /// </summary>
        float m_transitionDuration = -1;

        // Internal
        private MaterialDefinitions.TransitionVideoClip.TransitionMode m_videoClipTransitionMode = MaterialDefinitions.TransitionVideoClip.TransitionMode.BlackToWhite;
        private VideoPlayer m_videoPlayer;
        /// <summary>
        /// True only when this transition added the VideoPlayer, which makes it the one that
        /// configures and destroys it.
        /// </summary>
        private bool m_isVideoPlayerMaster;

        /// <summary>
        /// Looks up the player lazily on OldMesh's parent, so OldMesh must be set by Initialize
        /// first.
        /// </summary>
        private VideoPlayer VideoPlayer
        {
            get
            {
                if (m_videoPlayer == null)
                {
                    m_videoPlayer = this.OldMesh.transform.parent.gameObject.GetComponent<VideoPlayer>();

                    if (m_videoPlayer == null)
                    {
                        m_videoPlayer = this.OldMesh.transform.parent.gameObject.AddComponent<VideoPlayer>();
                        m_isVideoPlayerMaster = true;
                    }
                }

                return m_videoPlayer;
            }
        }

        /// <summary>
        /// Searches MaterialDefinitions on the old mesh and its ancestors for the clip name; the
        /// first hit also sets the invert mode, and null comes back when none has it.
        /// </summary>
        private MaterialDefinitions.TransitionVideoClip GetVideoClip()
        {
            MaterialDefinitions.TransitionVideoClip videoClip = null;

            MaterialDefinitions[] lMaterialDefs = this.OldMesh.GetComponentsInParent<MaterialDefinitions>();
            foreach(MaterialDefinitions iMaterialDef in lMaterialDefs)
            {
                if (iMaterialDef.m_videoClipByName.TryGetValue(this.m_videoClipName, out videoClip))
                {
                    this.m_videoClipTransitionMode = videoClip.m_transitionMode;
                    break;
                }
            }

            return videoClip;
        }

        public AlphaVideoTransition(URLQueryData _parameters) : base(_parameters)
        {
            if (_parameters != null)
            {
                if (_parameters.TryGetParameterValue("transition-alphavideo-videoclip-name", out string stringParameter)) {
                    this.m_videoClipName = stringParameter.ToLowerInvariant();
                }

                if (_parameters.TryGetParameterValue("transition-duration", out float floatParameter))
                {
                    this.m_transitionDuration = floatParameter;
                }
            }
        }

        public override void Initialize(MeshRenderer _oldMesh, MeshRenderer _newMesh)
        {
            base.Initialize(_oldMesh, _newMesh);

            VideoPlayer lVideoPlayer = this.VideoPlayer;
            MaterialDefinitions.TransitionVideoClip lAlphaVideoClip = this.GetVideoClip();

            if (this.m_isVideoPlayerMaster && lAlphaVideoClip != null)
            {
                float lVideoPlaybackSpeed = 1;
                if (this.m_transitionDuration > 0)
                {
                    // Speed fits the clip to the requested duration; e.g. a 4-second clip with
                    // transition-duration 2 plays at speed 2.
                    lVideoPlaybackSpeed = (float)(lAlphaVideoClip.m_videoClip.length / this.m_transitionDuration);
                }

                lVideoPlayer.source = VideoSource.VideoClip;
                lVideoPlayer.clip = lAlphaVideoClip.m_videoClip;
                lVideoPlayer.renderMode = VideoRenderMode.RenderTexture;
                lVideoPlayer.playbackSpeed = lVideoPlaybackSpeed;
                lVideoPlayer.Play();
            }

            // The new mesh stays hidden until the first video frame arrives and sets its alpha to
            // 1.
            this.NewMesh.sharedMaterial.SetFloat("_AlphaValue", 0);


            // Unity raises frameReady only while sendFrameReadyEvents is on; transitions that do
            // not own the player subscribe to it as well.
            lVideoPlayer.sendFrameReadyEvents = true;
            // Every transition subscribes, and unsubscribes in Cleanup.
            lVideoPlayer.frameReady += this.OnVideoPlayerFrameReady;
        }

        /// <summary>
        /// For each decoded frame, passes the current video texture as the mask and the clip's
        /// mode, cast to int, as the invert flag.
        /// </summary>
        void OnVideoPlayerFrameReady(VideoPlayer _source, long _frameIdx)
        {
            if (this.NewMesh != null)
            {
                this.NewMesh.sharedMaterial.SetTexture("_Alpha_texture_shader_morph", _source.texture);
                this.NewMesh.sharedMaterial.SetInt("_Shader_morph_video_invert", (int)this.m_videoClipTransitionMode);
                this.NewMesh.sharedMaterial.SetFloat("_AlphaValue", 1);
            }
        }

        /// <summary>
        /// There is no Transition case: video frames drive the new mesh during the crossfade, so
        /// only Show and Hide fade the old mesh.
        /// </summary>
        public override void Step(MaterialLerp.LerpMode _mode, float _lerp)
        {
            switch (_mode)
            {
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

        public override void Cleanup()
        {
            if (this.m_videoPlayer != null)
            {
                this.m_videoPlayer.frameReady -= this.OnVideoPlayerFrameReady;
            }

            // Only the owner destroys the player; a borrowed player stays for the transition that
            // added it.
            if (this.m_videoPlayer != null && this.m_isVideoPlayerMaster)
            {
                Object.Destroy(this.m_videoPlayer);
                this.m_videoPlayer = null;
            }

            // Clears the mask and restores the default mode and full opacity, so the shared
            // material looks normal after the transition.
            if (this.NewMesh != null)
            {
                this.NewMesh.sharedMaterial.SetFloat("_AlphaValue", 1f);
                this.NewMesh.sharedMaterial.SetTexture("_Alpha_texture_shader_morph", null);
                this.NewMesh.sharedMaterial.SetInt("_Shader_morph_video_invert", (int)MaterialDefinitions.TransitionVideoClip.TransitionMode.BlackToWhite);
            }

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
