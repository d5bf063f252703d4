using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using UnityEngine.Video;
using UnityEngine.Networking;

public class DemoVideoLoader : MonoBehaviour
{
	public Material	m_videoMaterial;

	private IEnumerator LoadImage(string _file)
	{
		// Only the extension picks the path: jpg loads a texture, mp4 a looping video, and
		// anything else does nothing.
		if (_file.ToLower().EndsWith("jpg"))
		{
			using (WWW www = new WWW("file://" + _file))
			{
				Debug.LogFormat("Loading: {0}", _file);
				yield return www;
				Debug.LogFormat("Loaded: {0}", _file);
				m_videoMaterial.mainTexture = www.textureNonReadable;
			}
		}
		else if (_file.ToLower().EndsWith("mp4"))
		{
			var lVideoPlayer = gameObject.GetComponent<VideoPlayer>();
			if (lVideoPlayer == null)
			{
				lVideoPlayer = gameObject.AddComponent<VideoPlayer>();
			}

			var lAudioSource = gameObject.GetComponent<AudioSource>();
			if (lAudioSource == null)
			{
				lAudioSource = gameObject.AddComponent<AudioSource>();
			}

			lVideoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
			// A URL's tracks are only counted once it is prepared, so the controlled tracks are routed.
			for (ushort i = 0; i < lVideoPlayer.controlledAudioTrackCount; ++i)
			{
				lVideoPlayer.EnableAudioTrack(i, true);
				lVideoPlayer.SetTargetAudioSource(i, lAudioSource);
			}

			lVideoPlayer.source = VideoSource.Url;
			lVideoPlayer.renderMode = VideoRenderMode.MaterialOverride;
			// The texture is reassigned on every ready frame because it may not exist yet when
			// Play returns; frameReady fires only while sendFrameReadyEvents is true.
			lVideoPlayer.frameReady += OnVideoPlayerFrameReady;
			lVideoPlayer.sendFrameReadyEvents = true;
			lVideoPlayer.url = System.Uri.UnescapeDataString(_file);
			lVideoPlayer.isLooping = true;
			lVideoPlayer.Play();
			m_videoMaterial.mainTexture = lVideoPlayer.texture;
		}
	}

	private void OnVideoPlayerFrameReady(VideoPlayer source, System.Int64 frameIdx)
	{
		m_videoMaterial.mainTexture = source.texture;
	}

	/// <summary>
	/// Removes only the VideoPlayer, at once so that the next load adds a new one; the AudioSource
	/// stays and is reused by the next load.
	/// </summary>
	private void DestroyCurrentPlayer()
	{
		var lVideoPlayer = gameObject.GetComponent<VideoPlayer>();
		if (lVideoPlayer != null)
		{
			if (lVideoPlayer.isPlaying)
			{
				lVideoPlayer.Stop();
			}
			DestroyImmediate(lVideoPlayer);
		}
	}

	// Use this for initialization
	void Start ()
	{

	}

	// Update is called once per frame
	void Update ()
	{
		if (Input.GetKeyDown(KeyCode.V))
		{
			DestroyCurrentPlayer();
			StartCoroutine(LoadImage("../video.mp4"));
		}

		if (Input.GetKeyDown(KeyCode.I))
		{
			DestroyCurrentPlayer();
			StartCoroutine(LoadImage(Path.GetFullPath("image.jpg").Replace('\\', '/')));
		}
	}
}
