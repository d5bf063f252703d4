// Stand-in for the Unity engine: UnityEngine.Video. No decoder: a player advances its frame with
// time from its clip's frame count and rate, raises its events, and its frames are blank textures.
using System.IO;
using System.Text;
using UnityEngine.StandIn;

namespace UnityEngine.Video
{
    public enum VideoSource
    {
        VideoClip,
        Url
    }

    public enum VideoRenderMode
    {
        CameraFarPlane,
        CameraNearPlane,
        RenderTexture,
        MaterialOverride,
        APIOnly
    }

    public enum VideoAudioOutputMode
    {
        None,
        AudioSource,
        Direct
    }

    /// <summary>
    /// Made by the host (StandIn.Player.CreateVideoClip): a length in frames at a frame rate.
    /// </summary>
    public sealed class VideoClip : Object
    {
        internal VideoClip()
        {
        }

        public ulong frameCount { get; internal set; }
        public double frameRate { get; internal set; }
        public uint width { get; internal set; } = 64;
        public uint height { get; internal set; } = 64;
        public double length { get { return frameRate > 0 ? frameCount / frameRate : 0; } }
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer _source);
        public delegate void FrameReadyEventHandler(VideoPlayer _source, long _frameIdx);

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event FrameReadyEventHandler frameReady;

        private bool m_preparing;
        private bool m_autoPlayed;
        private double m_time;
        private ulong m_urlFrameCount;
        private RenderTexture m_texture;

        public VideoSource source { get; set; }
        public VideoClip clip { get; set; }
        public string url { get; set; }
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.MaterialOverride;
        public float playbackSpeed { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public bool waitForFirstFrame { get; set; } = true;
        public bool isLooping { get; set; }
        public bool sendFrameReadyEvents { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        /// <summary>
        /// Fixed at 1 and read-only in this stub, unlike Unity, where the number of controlled
        /// audio tracks can be set.
        /// </summary>
        public ushort controlledAudioTrackCount { get; } = 1;
        public string targetMaterialProperty { get; set; } = "_MainTex";
        public Renderer targetMaterialRenderer { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// In this stub, setting frame only stores the number and does not seek: while playing, the
        /// next Advance sets it again from the elapsed time. In Unity, setting frame seeks to that
        /// frame.
        /// </summary>
        public long frame { get; set; } = -1;
        public Texture texture { get { return isPrepared ? m_texture : null; } }

        public ulong frameCount
        {
            get { return source == VideoSource.Url ? m_urlFrameCount : clip == null ? 0 : clip.frameCount; }
        }

        private double frameRate
        {
            get { return source == VideoSource.Url ? 30.0 : clip == null ? 0 : clip.frameRate; }
        }

        /// <summary>
        /// Prepared in the next frame; a URL source must name an existing file, which plays as 300
        /// frames at 30 frames a second.
        /// </summary>
        public void Prepare()
        {
            m_preparing = !isPrepared;
        }

        public void Play()
        {
            Prepare();
            isPlaying = true;
        }

        public void Pause()
        {
            isPlaying = false;
        }

        public void Stop()
        {
            isPlaying = false;
            isPrepared = false;
            m_time = 0;
            frame = -1;
        }

        /// <summary>
        /// Empty in this stub, so no audio track is turned on or off; in Unity, this chooses
        /// whether the track plays.
        /// </summary>
        public void EnableAudioTrack(ushort _trackIndex, bool _enabled)
        {
        }

        /// <summary>
        /// Empty in this stub, so no sound reaches the given source; in Unity, the track's audio is
        /// sent to that AudioSource.
        /// </summary>
        public void SetTargetAudioSource(ushort _trackIndex, AudioSource _source)
        {
        }

        internal void Advance(float _deltaTime)
        {
            if (!isActiveAndEnabled)
            {
                return;
            }
            if (playOnAwake && !m_autoPlayed)
            {
                m_autoPlayed = true;
                Play();
            }
            if (m_preparing)
            {
                m_preparing = false;
                string lPath = url?.Replace("file://", "");
                if (source == VideoSource.Url ? !File.Exists(lPath) : clip == null)
                {
                    Debug.LogError("VideoPlayer cannot play " + (source == VideoSource.Url ? "url " + url : "without a clip"));
                    isPlaying = false;
                    return;
                }
                m_urlFrameCount = 300;
                m_texture = new RenderTexture((int)(clip?.width ?? 64), (int)(clip?.height ?? 64), 0) { name = (clip?.name ?? Path.GetFileName(lPath)) + " frame" };
                isPrepared = true;
                prepareCompleted?.Invoke(this);
                if (!isPlaying)
                {
                    return;
                }
            }
            if (!isPlaying || !isPrepared)
            {
                return;
            }
            m_time += _deltaTime * playbackSpeed;
            long lFrame = (long)(m_time * frameRate);
            if (lFrame >= (long)frameCount)
            {
                loopPointReached?.Invoke(this);
                if (isLooping)
                {
                    m_time = 0;
                    lFrame = 0;
                }
                else
                {
                    isPlaying = false;
                    return;
                }
            }
            if (lFrame != frame)
            {
                frame = lFrame;
                if (renderMode == VideoRenderMode.MaterialOverride)
                {
                    Renderer lRenderer = targetMaterialRenderer != null ? targetMaterialRenderer : GetComponent<Renderer>();
                    lRenderer?.material.SetTexture(targetMaterialProperty, m_texture);
                }
                else if (renderMode == VideoRenderMode.RenderTexture && targetTexture != null)
                {
                    targetTexture.CopyScaled(m_texture);
                }
                if (sendFrameReadyEvents)
                {
                    frameReady?.Invoke(this, frame);
                }
            }
        }

        internal override void Dump(StringBuilder _builder, string _indent)
        {
            _builder.AppendLine(string.Format("{0}{1} frame {2}/{3}{4}", _indent, isPlaying ? "playing" : isPrepared ? "paused" : "not prepared",
                frame, frameCount, source == VideoSource.Url ? " url " + url : clip == null ? "" : " clip " + clip.name));
        }
    }
}

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
    }
}

namespace UnityEngine.StandIn
{
    public static partial class Player
    {
        public static Video.VideoClip CreateVideoClip(string _name, ulong _frameCount, double _frameRate)
        {
            return new Video.VideoClip { name = _name, frameCount = _frameCount, frameRate = _frameRate };
        }

        static partial void UpdateVideos()
        {
            foreach (Video.VideoPlayer lPlayer in AllObjects<Video.VideoPlayer>(false))
            {
                lPlayer.Advance(Time.deltaTime);
            }
        }
    }
}
