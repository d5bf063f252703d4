/*
 * Shows a live webcam feed in a texture property of this object's material and crops it by
 * per-device offsets. Awake records the material's initial tiling and offset, OnEnable creates a
 * WebCamTexture from m_currentDeviceSettings and assigns it, and Update starts playback once
 * m_delayBeforePlayback seconds have passed since enabling. UpdateCurrentDeviceSettings swaps in a
 * new texture at runtime, and OnDisable stops and destroys the current one.
 */
using UnityEngine;

public class PlayWebCamLiveVideo : MonoBehaviour
{
    public string m_textureName;
    public WebCamSettingsManagerAction.WebCaptureDeviceSettings m_currentDeviceSettings;
    public float m_delayBeforePlayback = 0.0f;

	/// <summary>
	/// Texture offset and tiling read from the material in Awake, so that the crop is combined with
	/// them rather than replacing them.
	/// </summary>
	public float m_initialOffsetX;
    public float m_initialOffsetY;
    public float m_initialTileX = 1.0f;
    public float m_initialTileY = 1.0f;
	private float m_startTime;
    

    private void Awake()
    {
        try
        {
            var material = GetComponent<MeshRenderer>().material;

            if (material.HasProperty(m_textureName))
            {
                m_initialOffsetX = material.GetTextureOffset(m_textureName).x;
                m_initialOffsetY = material.GetTextureOffset(m_textureName).y;
                m_initialTileX = material.GetTextureScale(m_textureName).x;
                m_initialTileY = material.GetTextureScale(m_textureName).y;
            }

        }
        catch (System.Exception e)
        {
            Debug.LogError("Exception in PlayWebCamLiveVideo.Awake: " + e.Message);
        }
    }

    private void SetCropOffsets(WebCamSettingsManagerAction.WebCaptureDeviceSettings _deviceSettings)
    {
        var material = GetComponent<MeshRenderer>().material;
        
        // Rounds the larger requested dimension up to a power of two; for 1920x1080, log2(1920) is
        // about 10.9, its ceiling is 11, and textureSize is 2048.
        float textureSize = Mathf.Pow(2, Mathf.Ceil(Mathf.Log(Mathf.Max(_deviceSettings.RequestedCaptureHeight, _deviceSettings.RequestedCaptureWidth), 2)));
        
        // Crop offsets are scaled from capture pixels to textureSize units; with width 1920 and
        // OffsetLeft 10, offsetLPX = 2048 / 1920 * 10, about 10.67.
        float offsetLPX = (textureSize / _deviceSettings.RequestedCaptureWidth) * _deviceSettings.OffsetLeft;     //perhaps we lower textureSize if not having a square input.
        float offsetRPX = (textureSize / _deviceSettings.RequestedCaptureWidth) * _deviceSettings.OffsetRight;
        float offsetTPX = (textureSize / _deviceSettings.RequestedCaptureHeight) * _deviceSettings.OffsetTop;
        float offsetBPX = (textureSize / _deviceSettings.RequestedCaptureHeight) * _deviceSettings.OffsetBottom;

        // The remaining fraction becomes the tiling; with left and right both 10.67, tileX = (2048
        // - 21.33) / 2048, about 0.99, and offsetX below is about 0.0052.
        float tileX = (textureSize - offsetLPX - offsetRPX) / textureSize;  
        float tileY = (textureSize - offsetBPX - offsetTPX) / textureSize;  
        
        float offsetX = offsetLPX / textureSize;
        float offsetY = offsetBPX / textureSize;

        if (material.HasProperty(m_textureName))
        {
            // The initial offset is scaled by the crop tiling before the crop offset is added, and
            // the initial tiling is multiplied by it.
            material.SetTextureOffset(m_textureName, new Vector2((tileX*m_initialOffsetX + offsetX), (tileY*m_initialOffsetY + offsetY)));
            material.SetTextureScale(m_textureName, new Vector2((tileX*m_initialTileX), (tileY*m_initialTileY)));

            // Mirrors horizontally by negating the x scale and shifting the offset by the old
            // scale, so the same range is sampled backwards: scale 0.9 with offset 0.05 becomes
            // -0.9 with offset 0.95.
            if (_deviceSettings.HorizontalFlip)
            {
                float sX = material.GetTextureScale(m_textureName).x;
                float oX = material.GetTextureOffset(m_textureName).x;
                float sY = material.GetTextureScale(m_textureName).y;
                float oY = material.GetTextureOffset(m_textureName).y;

                material.SetTextureScale(m_textureName, new Vector2(sX * -1.0f, sY));
                material.SetTextureOffset(m_textureName, new Vector2(oX + sX, oY));
            }
        }
    }

    private WebCamTexture CreateWebCamTexture(WebCamSettingsManagerAction.WebCaptureDeviceSettings _deviceSettings)
    {
        WebCamTexture wt = null;

        // The name "Default Device" selects the constructor without a device name, which leaves
        // the choice of camera to Unity.
        if (_deviceSettings.DeviceName == "Default Device")
        {
            wt = new WebCamTexture(_deviceSettings.RequestedCaptureWidth, _deviceSettings.RequestedCaptureHeight, _deviceSettings.RequestedFPS);
        }
        else
        {
            wt = new WebCamTexture(_deviceSettings.DeviceName, _deviceSettings.RequestedCaptureWidth, _deviceSettings.RequestedCaptureHeight, _deviceSettings.RequestedFPS);
        }

        if (wt == null)
        {
            if (_deviceSettings.DeviceName == "Default Device")
            {
                wt = new WebCamTexture(_deviceSettings.RequestedCaptureWidth, _deviceSettings.RequestedCaptureHeight);
            }
            else
            {
                wt = new WebCamTexture(_deviceSettings.DeviceName, _deviceSettings.RequestedCaptureWidth, _deviceSettings.RequestedCaptureHeight);
            }
        }

        if (wt == null && _deviceSettings.DeviceName != "Default Device")
        {
            wt = new WebCamTexture(_deviceSettings.DeviceName);
        }

        return wt;
    }

    private void OnEnable()
    {
		m_startTime = Time.time;
        WebCamTexture wt = CreateWebCamTexture(m_currentDeviceSettings);
        
        if (wt != null)
        {
            try
            {
                Material m = GetComponent<MeshRenderer>().material;
                if(m.HasProperty(m_textureName))
                {
                    m.SetTexture(m_textureName, wt);

                    //offsets - if input resolution is not power of 2.
                    SetCropOffsets(m_currentDeviceSettings);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError("Exception in PlayWebCamLiveVideo.Awake: " + e.Message);
            }
        }
    }

    
    private void OnDisable()
    {
        // Stops and destroys the webcam texture so capture ends, and the next OnEnable builds a
        // fresh one.
        if(GetComponent<MeshRenderer>().material.HasProperty(m_textureName))
        { 
            var wt = GetComponent<MeshRenderer>().material.GetTexture(m_textureName) as WebCamTexture;
            if (wt != null)
            {
                wt.Stop();
                Destroy(wt);
            }
        }
    }
    
    public void UpdateCurrentDeviceSettings(WebCamSettingsManagerAction.WebCaptureDeviceSettings _newDeviceSettings)
    {
        m_currentDeviceSettings = _newDeviceSettings;

        // Acts only while the object is active; otherwise the new settings are just stored for the
        // next OnEnable.
        if (gameObject.activeInHierarchy && GetComponent<MeshRenderer>().material.HasProperty(m_textureName))
        {
            var wt = GetComponent<MeshRenderer>().material.GetTexture(m_textureName) as WebCamTexture;
            bool wasPlaying = false;
            if (wt != null)
            {
                wasPlaying = wt.isPlaying;
            }

            WebCamTexture newWT = CreateWebCamTexture(m_currentDeviceSettings);

            Material m = GetComponent<MeshRenderer>().material;
            if (m.HasProperty(m_textureName))
            {
                m.SetTexture(m_textureName, newWT);
                SetCropOffsets(m_currentDeviceSettings);

                // Playback resumes at once only if the old texture was playing; otherwise Update
                // starts it once the delay since OnEnable has passed.
                if (wasPlaying)
                {
                        newWT.Play();
                }
            }

            if (wt != null)
            {
                wt.Stop();
                Destroy(wt);
            }

        }
    }

    private void Update()
	{
		float deltaTime = Time.time - m_startTime;
		if (GetComponent<MeshRenderer>().material.HasProperty(m_textureName))
		{
			var wt = GetComponent<MeshRenderer>().material.GetTexture(m_textureName) as WebCamTexture;
			// Play is issued whenever the texture is not playing after the delay, so a stopped
			// texture is started again on the next frame.
			if (wt != null && deltaTime >= m_delayBeforePlayback && !wt.isPlaying)
			{
				wt.Play();
			}
		}
	}
}
