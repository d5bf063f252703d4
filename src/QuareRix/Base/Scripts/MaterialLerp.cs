/*
 * Animates one mesh renderer to a new material, or hides or shows it, over a set duration while
 * keeping its video textures playing. The constructor strips existing video components from the
 * renderer's object and builds players from the supplied descriptions. Initialize sets up a run,
 * cloning the renderer as a bare overlay with the target material for a material change. Step is
 * called repeatedly to feed progress to the ATransition. Terminate settles the end state, moving
 * the new material onto the original, destroying the overlay and starting the videos on the
 * original renderer.
 */
using System.Collections.Generic;
using QuareRix.Base.Scripts.Common;
using UnityEngine;
using UnityEngine.Video;

namespace QuareRix.Base.Scripts
{
    public class MaterialLerp
    {
        public enum LerpMode
        {
            Undefined,
            Transition,
            Hide,
            Show
        }

        /// <summary>
        /// Pairs a player with the texture that Initialize puts into the player's material property
        /// before the video is prepared.
        /// </summary>
        public class VideoPlayerInfo
        {
            public VideoPlayer   VideoPlayer  { get; private set; }
            public Texture2D     InitTexture  { get; private set; }

            public VideoPlayerInfo(VideoPlayer _videoPlayer, Texture2D _initTex)
            {
                VideoPlayer = _videoPlayer;
                InitTexture = _initTex;
            }
        }

        public MeshRenderer MeshRenderer { get; private set; }
        /// <summary>
        /// Overlay clone created by Initialize for a material change; the transition draws it over
        /// MeshRenderer, and Terminate destroys its object.
        /// </summary>
        private MeshRenderer MeshRendererCopy { get; set; }

        private LerpMode Mode { get; set; }
        private float m_duration;

        /// <summary>
        /// Negative means no Step has run yet; the first Step replaces it with the current time, so
        /// the clock starts at the first Step, not at Initialize.
        /// </summary>
        private float m_firstStepTime = -1.0f;

        private ATransition LerpTransition { get; set; }

        private List<VideoPlayerInfo> VideoPlayerInfos { get; set; }

        /// <summary>
        /// True once the time since the first Step reaches the duration; for example, a first Step
        /// at 10 s with a duration of 2 s reads true from 12 s.
        /// </summary>
        public bool Terminated
        {
            get
            {
                return (Time.time - m_firstStepTime) >= m_duration;
            }
        }

        public MaterialLerp(MeshRenderer _meshRenderer, ATransition _lerpTransition, List<VideoTextureInfo> _videoTextureInfos)
        {
            MeshRenderer = _meshRenderer;
            LerpTransition = _lerpTransition;

            {
                // Existing video components on the renderer's object are removed first so only the
                // players built below drive its material. Each is also disabled because Destroy
                // only takes effect later in the frame.
                VideoPlayer[] vids = MeshRenderer.GetComponents<VideoPlayer>();
                if (vids != null)
                {
                    foreach (VideoPlayer vid in vids)
                    {
                        vid.enabled = false;
                        UnityEngine.Object.Destroy(vid);
                    }
                }

                RenderHeads.Media.AVProVideo.MediaPlayer[] mpVids = MeshRenderer.GetComponents<RenderHeads.Media.AVProVideo.MediaPlayer>();
                if (mpVids != null)
                {
                    foreach (RenderHeads.Media.AVProVideo.MediaPlayer vid in mpVids)
                    {
                        vid.enabled = false;
                        UnityEngine.Object.Destroy(vid);
                    }
                }

                RenderHeads.Media.AVProVideo.ApplyToMesh[] mpAppliers = MeshRenderer.GetComponents<RenderHeads.Media.AVProVideo.ApplyToMesh>();
                if (mpAppliers != null)
                {
                    foreach (RenderHeads.Media.AVProVideo.ApplyToMesh applier in mpAppliers)
                    {
                        applier.enabled = false;
                        UnityEngine.Object.Destroy(applier);
                    }
                }
            }

            if (_videoTextureInfos != null)
            {
                VideoPlayerInfos = new List<VideoPlayerInfo>();
                foreach (VideoTextureInfo lVideoTextureInfo in _videoTextureInfos)
                {
                    VideoPlayer lVideoPlayer = null;

                    switch (lVideoTextureInfo.Mode)
                    {
                        case VideoTextureInfo.VideoPlayerMode.eInternal:
                        {
                            // Unity player that writes frames straight into the material property
                            // named by the description, silent and not started on awake;
                            // Initialize and Terminate prepare and play it.
                            lVideoPlayer = MeshRenderer.gameObject.AddComponent<VideoPlayer>();
                            lVideoPlayer.source = VideoSource.VideoClip;
                            lVideoPlayer.playOnAwake = false;
                            lVideoPlayer.waitForFirstFrame = true;
                            lVideoPlayer.renderMode = VideoRenderMode.MaterialOverride;
                            lVideoPlayer.audioOutputMode = VideoAudioOutputMode.None;
                            lVideoPlayer.clip = lVideoTextureInfo.m_videoClip;
                            lVideoPlayer.isLooping = lVideoTextureInfo.m_loop;
                            lVideoPlayer.playbackSpeed = lVideoTextureInfo.m_playbackSpeed;
                            lVideoPlayer.targetMaterialProperty = lVideoTextureInfo.m_targetMaterialProperty;
                        }; break;

                        case VideoTextureInfo.VideoPlayerMode.eInternalAvPro:
                        {
                            // AVPro player plus an ApplyToMesh that feeds its frames to this
                            // renderer, with the description's initial texture as its default; the
                            // file is opened relative to StreamingAssets.
                            RenderHeads.Media.AVProVideo.MediaPlayer lVideoPlayerBase = MeshRenderer.gameObject.AddComponent<RenderHeads.Media.AVProVideo.MediaPlayer>();
                            RenderHeads.Media.AVProVideo.ApplyToMesh lMeshApplier = MeshRenderer.gameObject.AddComponent<RenderHeads.Media.AVProVideo.ApplyToMesh>();
                            lMeshApplier.MeshRenderer = MeshRenderer;
                            lMeshApplier.Player = lVideoPlayerBase;
                            lMeshApplier.DefaultTexture = lVideoTextureInfo.InitTexture;
                            lVideoPlayerBase.m_Loop = lVideoTextureInfo.m_loop;

                            lVideoPlayerBase.OpenVideoFromFile(RenderHeads.Media.AVProVideo.MediaPlayer.FileLocation.RelativeToStreamingAssetsFolder, lVideoTextureInfo.m_videoUrl, true);
                        }; break;

                        case VideoTextureInfo.VideoPlayerMode.eExternal:
                        {
                            // Externally instantiated players will have already initialized themselves.
                            //
                            lVideoPlayer = lVideoTextureInfo.VideoPlayer;
                        }; break;

                        default:
                        {
                            Debug.LogWarningFormat("Unknown VideoPlayerMode: {0}", lVideoTextureInfo.Mode);
                        }; break;
                    }

                    // AVPro entries are kept out of VideoPlayerInfos, so the prepare, retarget and
                    // play steps in Initialize and Terminate never touch them.
                    if (lVideoTextureInfo.Mode != VideoTextureInfo.VideoPlayerMode.eInternalAvPro)
                    {
                        VideoPlayerInfos.Add(new VideoPlayerInfo(lVideoPlayer, lVideoTextureInfo.InitTexture));
                    }
                }
            }
            else
            {
                VideoPlayerInfos = null;
            }
        }

        public void Initialize(Material _targetMaterial, float _duration)
        {
            // Starting a new run while an overlay from an earlier one exists first finishes that
            // run through Terminate.
            if (MeshRendererCopy != null)
            {
                Terminate();
            }

            Mode = LerpMode.Transition;
            m_duration = _duration;
            m_firstStepTime = -1.0f;
            // Instantiating the component clones its whole object under the same parent, so the
            // overlay sits exactly on top of the original.
            MeshRendererCopy = GameObject.Instantiate(MeshRenderer, MeshRenderer.transform.parent);

            // Children are collected into a list and then destroyed, leaving the clone without the
            // original's child objects.
            List<Transform> lTransformList = new List<Transform>();
            foreach (Transform lTransform in MeshRendererCopy.transform)
            {
                lTransformList.Add(lTransform);
            }

            foreach (Transform lTransform in lTransformList)
            {
                GameObject.Destroy(lTransform.gameObject);
            }

            // Destroy every component type that is not a MeshRenderer or MeshFilter on the copy.
            //
            foreach (Component lComponent in MeshRendererCopy.GetComponents<Component>())
            {
                // Transform is kept as well, since every object needs one.
                if (!(lComponent is MeshRenderer ||
                      lComponent is MeshFilter ||
                      lComponent is Transform))
                {
                    GameObject.Destroy(lComponent);
                }
            }

            // One higher sorting order draws the overlay above the original, e.g. 3 becomes 4.
            MeshRendererCopy.sortingOrder = MeshRenderer.sortingOrder + 1;
            MeshRendererCopy.material = _targetMaterial;

            // Each video slot on the overlay's material starts with its initial texture, and the
            // players begin preparing now so they can be ready by the time Terminate plays them.
            if (VideoPlayerInfos != null)
            {
                foreach (VideoPlayerInfo lVideoPlayerInfo in VideoPlayerInfos)
                {
                    MeshRendererCopy.sharedMaterial.SetTexture(lVideoPlayerInfo.VideoPlayer.targetMaterialProperty, lVideoPlayerInfo.InitTexture);
                    lVideoPlayerInfo.VideoPlayer.Prepare();
                }
            }

            LerpTransition.Initialize(MeshRenderer, MeshRendererCopy);
        }

        /// <summary>
        /// Starts a hide or show run on the original renderer without making an overlay; the
        /// transition receives whatever overlay reference is currently held as its new mesh.
        /// </summary>
        public void Initialize(LerpMode _mode, float _duration)
        {
            if (MeshRendererCopy != null)
            {
                Terminate();
            }

            Mode = _mode;
            m_duration = _duration;
            m_firstStepTime = -1.0f;

            LerpTransition.Initialize(MeshRenderer, MeshRendererCopy);
        }

        public void Terminate()
        {
            // The transition is cleaned up first, before its meshes are swapped or destroyed
            // below.
            LerpTransition.Cleanup();

            if (Mode == LerpMode.Transition)
            {
                // For a material change, the original takes the overlay's material and is
                // re-enabled. The material it had before is destroyed when different, so this
                // class owns the replaced material. The overlay's object is then removed.
                Material lPreviousMat = MeshRenderer.sharedMaterial;

                MeshRenderer.enabled = true;
                MeshRenderer.sharedMaterial = MeshRendererCopy.sharedMaterial;

                if (lPreviousMat != MeshRenderer.sharedMaterial)
                {
                    Object.Destroy(lPreviousMat);
                }

                GameObject.Destroy(MeshRendererCopy.gameObject);
            }
            else
            {
                // A hide ends with the original disabled; a show was already enabled by the first
                // Step.
                if (Mode == LerpMode.Hide)
                {
                    MeshRenderer.enabled = false;
                }
            }

            // After a material change or a show, each player is pointed at the original renderer,
            // since any overlay has just been destroyed. It is started now if prepared, or as soon
            // as preparation finishes.
            if (Mode == LerpMode.Transition || Mode == LerpMode.Show)
            {
                if (VideoPlayerInfos != null)
                {
                    foreach (VideoPlayerInfo lVideoPlayerInfo in VideoPlayerInfos)
                    {
                        lVideoPlayerInfo.VideoPlayer.targetMaterialRenderer = MeshRenderer;

                        if (lVideoPlayerInfo.VideoPlayer.isPrepared)
                        {
                            lVideoPlayerInfo.VideoPlayer.Play();
                        }
                        else
                        {
                            // The handler unsubscribes itself after the first completion, so a
                            // later prepare does not call Play twice. A show never prepared them.
                            lVideoPlayerInfo.VideoPlayer.prepareCompleted += OnPrepareCompleted;
                            lVideoPlayerInfo.VideoPlayer.Prepare();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Plays the player that finished preparing; Terminate subscribes this only for players
        /// that were not yet prepared.
        /// </summary>
        public void OnPrepareCompleted(VideoPlayer _source)
        {
            _source.Play();
            _source.prepareCompleted -= OnPrepareCompleted;
        }

        public void Step()
        {
            // The first Step starts the clock and reveals the renderer being animated in: the
            // original for a show, the overlay for a material change. Nothing appears before the
            // animation begins.
            if (m_firstStepTime < 0.0f)
            {
                m_firstStepTime = Time.time;

                if (Mode == LerpMode.Show)
                {
                    MeshRenderer.enabled = true;
                }

                if (Mode == LerpMode.Transition)
                {
                    MeshRendererCopy.enabled = true;
                }
            }

            // Progress is elapsed time over duration, clamped to 0..1; for example, a 2 s duration
            // gives 0.25 after 0.5 s and stays at 1 after 3 s.
            float lLerp = Mathf.Clamp01((Time.time - m_firstStepTime)/m_duration);

            LerpTransition.Step(Mode, lLerp);
        }

        /// <summary>
        /// Builds a mesh-only copy of a renderer under the same parent. With _create, a fresh
        /// object gets copied MeshRenderer and MeshFilter components, the mesh and the local
        /// transform. Otherwise the source is cloned and stripped the same way Initialize strips
        /// its overlay.
        /// </summary>
        private MeshRenderer DuplicateMesh(MeshRenderer _source, bool _create = false)
        {
            MeshRenderer retVal = null;

            if (_create)
            {
                GameObject lNewObject = new GameObject();
                retVal = Helpers.CopyComponent(_source.GetComponent<MeshRenderer>(), lNewObject);
                Helpers.CopyComponent(_source.GetComponent<MeshFilter>(), lNewObject).mesh = _source.GetComponent<MeshFilter>().mesh;

                // Set cloned object parent to the source object's parent
                lNewObject.name = _source.gameObject.name + " (SP Instance)";
                lNewObject.transform.SetParent(_source.transform.parent);

                lNewObject.transform.localPosition      = _source.gameObject.transform.localPosition;
                lNewObject.transform.localRotation      = _source.gameObject.transform.localRotation;
                lNewObject.transform.localScale         = _source.gameObject.transform.localScale;
            }
            else
            {
                retVal = GameObject.Instantiate(_source, _source.transform.parent);

                List<Transform> lTransformList = new List<Transform>();
                foreach (Transform lTransform in retVal.transform)
                {
                    lTransformList.Add(lTransform);
                }

                foreach (Transform lTransform in lTransformList)
                {
                    GameObject.Destroy(lTransform.gameObject);
                }

                // Destroy every component type that is not a MeshRenderer or MeshFilter on the copy.
                //
                foreach (Component lComponent in retVal.GetComponents<Component>())
                {
                    if (!(lComponent is MeshRenderer ||
                          lComponent is MeshFilter ||
                          lComponent is Transform))
                    {
                        GameObject.Destroy(lComponent);
                    }
                }
            }

            return retVal;
        }
    }
}
