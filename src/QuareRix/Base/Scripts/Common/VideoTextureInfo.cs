using System;
using UnityEngine;
using UnityEngine.Video;

namespace QuareRix.Base.Scripts.Common
{
    /// <summary>
    /// One video to play into a material property when a material change applies.
    /// </summary>
    [Serializable]
    public class VideoTextureInfo
    {
        public enum VideoPlayerMode
        {
            eInternal,
            eInternalAvPro,
            eExternal
        }

        public VideoPlayerMode Mode;
        public string m_targetMaterialProperty;
        public VideoClip m_videoClip;
        public string m_videoUrl;
        public bool m_loop;
        public float m_playbackSpeed = 1f;
        public VideoPlayer VideoPlayer;
        public Texture2D InitTexture;
    }
}
