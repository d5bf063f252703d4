// Plain stand-in of the AVPro Video plug-in (RenderHeads.Media.AVProVideo), a video decoder that is
// not rebuilt: a player remembers what it was asked to open; nothing is decoded.
using UnityEngine;

namespace RenderHeads.Media.AVProVideo
{
    public class MediaPlayer : MonoBehaviour
    {
        public enum FileLocation
        {
            AbsolutePathOrURL,
            RelativeToProjectFolder,
            RelativeToStreamingAssetsFolder,
            RelativeToDataFolder,
            RelativeToPersistentDataFolder
        }

        public bool m_Loop;

        public string m_VideoPath { get; private set; }

        public bool OpenVideoFromFile(FileLocation _location, string _path, bool _autoPlay)
        {
            m_VideoPath = _location == FileLocation.RelativeToStreamingAssetsFolder ? Application.streamingAssetsPath + "/" + _path : _path;
            Debug.LogFormat("[AVPro stand-in] open {0} (autoplay {1}, loop {2})", m_VideoPath, _autoPlay, m_Loop);
            return true;
        }
    }

    /// <summary>
    /// Shows the player's frames on a mesh; with no frame decoded it shows DefaultTexture.
    /// </summary>
    public class ApplyToMesh : MonoBehaviour
    {
        public MeshRenderer MeshRenderer { get; set; }
        public MediaPlayer Player { get; set; }
        public Texture DefaultTexture { get; set; }
    }
}
