/*
 * Picks capture settings for the webcam shown by the PlayWebCamLiveVideo components from an XML
 * file of entries keyed by device name. AAwake loads the file and keeps the "Default Device" entry
 * as fallback. It takes the first webcam's entry as current and pushes it to every live video
 * component. Ctrl+C, delivered through NextCameraActionImpl, moves to the next webcam and pushes
 * its settings. Update reloads the file whenever its write time changes and re-pushes the current
 * device's entry.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Concurrent;
using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts.Common.Action;
using UnityEngine;

public class WebCamSettingsManagerAction : AMonoBehaviourAction
{
    delegate void KeyInputDelegate(char _key, KeyCode _keyCode);

    private NextCameraActionImpl m_action = new NextCameraActionImpl();   
    protected override AAction Action { get { return m_action; } }

    public PlayWebCamLiveVideo[] m_liveVideoTextures;

    /// <summary>
    /// Maps a root WebCaptureDevicesSettings element holding an AllDevices list of WebCaptureDevice
    /// elements whose children are named after the fields below.
    /// </summary>
    [System.Serializable]
    [XmlRoot("WebCaptureDevicesSettings")]
    public class XmlAllDevicesSettings
    {
        [XmlArray("AllDevices")]
        [XmlArrayItem("WebCaptureDevice")]
        public List<WebCaptureDeviceSettings> Settings;
    }

    [System.Serializable]
    public class WebCaptureDeviceSettings
    {
        public string DeviceName;
        public int RequestedCaptureWidth;
        public int RequestedCaptureHeight;
        public int RequestedFPS;

        public int OffsetLeft;
        public int OffsetRight;
        public int OffsetTop;
        public int OffsetBottom;

        public bool HorizontalFlip;
    }

    XmlAllDevicesSettings m_allDevicesSettings = new XmlAllDevicesSettings();
    /// <summary>
    /// A relative path, so it resolves against the process working directory.
    /// </summary>
    string m_webCaptureSettingsFileName = "WebCaptureSettings.xml";
    public WebCaptureDeviceSettings m_currentDeviceSettings;
    /// <summary>
    /// Public, so an inspector value stays in use unless the file has a "Default Device" entry.
    /// </summary>
    public WebCaptureDeviceSettings m_defaultDeviceSettings;
    /// <summary>
    /// Keeps the DateTime default when the file is absent at start, so a file created later differs
    /// from it and is loaded by Update.
    /// </summary>
    DateTime m_settingsFileLastWriteTimeStored;

    protected override void AAwake()
    {
        foreach (var device in WebCamTexture.devices)
        {
            Debug.Log(device.name);
        }

        if (File.Exists(m_webCaptureSettingsFileName))
        {
            XmlSerializer lSerializer = new XmlSerializer(typeof(XmlAllDevicesSettings));
            using (var lReader = new StreamReader(m_webCaptureSettingsFileName, System.Text.Encoding.UTF8))
            {
                object obj = lSerializer.Deserialize(lReader);
                m_allDevicesSettings = obj as XmlAllDevicesSettings;
            }
            m_settingsFileLastWriteTimeStored = File.GetLastWriteTime(m_webCaptureSettingsFileName);
        }

        if (m_allDevicesSettings != null && m_allDevicesSettings.Settings != null)
        {
            foreach (var lSettings in m_allDevicesSettings.Settings)
            {
                // No break, so with several "Default Device" entries the last one wins.
                if (lSettings.DeviceName == "Default Device")
                {
                    m_defaultDeviceSettings = lSettings;
                }
            }
        }

        m_currentDeviceSettings = m_defaultDeviceSettings;

        if (WebCamTexture.devices.Length > 0 && m_allDevicesSettings != null && m_allDevicesSettings.Settings != null)
        {
            foreach (var lSettings in m_allDevicesSettings.Settings)
            {
                // Only the first listed webcam is matched; without an entry for it the default
                // settings stay current.
                if (lSettings.DeviceName == WebCamTexture.devices[0].name)
                {
                    m_currentDeviceSettings = lSettings;
                    break;
                }
            }
        }

        foreach (var lLiveVideoTexture in m_liveVideoTextures)
        {
            lLiveVideoTexture.UpdateCurrentDeviceSettings(m_currentDeviceSettings);
        }
    }

    WebCamTexture CreateWebCamTexture(WebCaptureDeviceSettings _deviceSettings)
    {
        WebCamTexture lWebCamTex = new WebCamTexture();

        // "Default Device" uses the constructor without a device name, leaving the choice of
        // camera to Unity; any other name opens that device with the requested size and frame
        // rate.
        if (_deviceSettings.DeviceName == "Default Device")
        {
            lWebCamTex = new WebCamTexture(_deviceSettings.RequestedCaptureWidth, _deviceSettings.RequestedCaptureHeight, _deviceSettings.RequestedFPS);
        }
        else
        {
            lWebCamTex = new WebCamTexture(_deviceSettings.DeviceName, _deviceSettings.RequestedCaptureWidth, _deviceSettings.RequestedCaptureHeight, _deviceSettings.RequestedFPS);
        }

        if (lWebCamTex == null)
        {
            if (_deviceSettings.DeviceName == "Default Device")
            {
                lWebCamTex = new WebCamTexture(_deviceSettings.RequestedCaptureWidth, _deviceSettings.RequestedCaptureHeight);
            }
            else
            {
                lWebCamTex = new WebCamTexture(_deviceSettings.DeviceName, _deviceSettings.RequestedCaptureWidth, _deviceSettings.RequestedCaptureHeight);
            }
        }
        return lWebCamTex;
    }

    void OnEnable()
    {
        m_action.OnKeyInput += OnKeyInput;
    }

    void OnDisable()
    {
        m_action.OnKeyInput -= OnKeyInput;
    }

    void OnKeyInput(char _key, KeyCode _keyCode)
    {
        if (_key == 'c')
        {
            // The Ctrl state is read from the keyboard directly, because the trigger passes only
            // the character and key code.
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                WebCamDevice[] lDevices = WebCamTexture.devices;
                if (lDevices.Length > 0)
                {
                    int lDeviceIndex = 0;
                    // With three devices and the current one at index 2 the next is (2+1) % 3 = 0.
                    // If no device has the current name, e.g. current is "Default Device", the
                    // index stays 0.
                    for (int i = 0; i < lDevices.Length; i++)
                    {
                        if (lDevices[i].name == m_currentDeviceSettings.DeviceName)
                        {
                            lDeviceIndex = (i + 1) % lDevices.Length;
                        }
                    }

                    // A device with no entry gets the default settings, named "Default Device", so
                    // the next Ctrl+C returns to device 0 instead of advancing.
                    m_currentDeviceSettings = m_defaultDeviceSettings;
                    if (m_allDevicesSettings != null && m_allDevicesSettings.Settings != null)
                    {
                        foreach (var lSettings in m_allDevicesSettings.Settings)
                        {
                            if (lSettings.DeviceName == lDevices[lDeviceIndex].name)
                            {
                                m_currentDeviceSettings = lSettings;
                                break;
                            }
                        }
                    }

                    // update texture here
                    foreach (var lLiveVideoTexture in m_liveVideoTextures)
                    {
                        lLiveVideoTexture.UpdateCurrentDeviceSettings(m_currentDeviceSettings);
                    }
                }
            }
        }
    }

    private void Update()
    {
        // Polled every frame; only a changed write time causes a reload.
        if (File.Exists(m_webCaptureSettingsFileName))
        {
            DateTime lWriteTime = File.GetLastWriteTime(m_webCaptureSettingsFileName);
            if (lWriteTime != m_settingsFileLastWriteTimeStored)
            {
                XmlSerializer lSerializer = new XmlSerializer(typeof(XmlAllDevicesSettings));
                using (var lReader = new StreamReader(m_webCaptureSettingsFileName, System.Text.Encoding.UTF8))
                {
                    object obj = lSerializer.Deserialize(lReader);
                    m_allDevicesSettings = obj as XmlAllDevicesSettings;
                }
                m_settingsFileLastWriteTimeStored = lWriteTime;
                // Takes the reloaded entry with the current device's name, or keeps the previous
                // object if that name is gone; m_defaultDeviceSettings is not refreshed here.
                m_currentDeviceSettings = m_allDevicesSettings?.Settings?.FirstOrDefault(s => s.DeviceName == m_currentDeviceSettings.DeviceName) ?? m_currentDeviceSettings;

                foreach (var lLiveVideoTexture in m_liveVideoTextures)
                {
                    lLiveVideoTexture.UpdateCurrentDeviceSettings(m_currentDeviceSettings);
                }
            }
        }
    }

    private class NextCameraActionImpl : AAction
    {
        public override IEnumerable<System.Type> SupportedTriggerDataTypes
        {
            get
            {
                List<Type> lSupportedTriggerDataTypes = new List<Type>();
                lSupportedTriggerDataTypes.Add(typeof(IKeyInputTriggerData));
                return lSupportedTriggerDataTypes;
            }
        }

        public event KeyInputDelegate OnKeyInput;

        /// <summary>
        /// processes of handling incomming request from trigger (INDEPENDENTLY ON OnKeyDown/OnKeyUp/OnCharInput)
        /// </summary>
        protected override void OnTriggerFired(ITriggerData _source)
        {
            // Every key input is forwarded; the handler keeps only 'c'.
            IKeyInputTriggerData lTriggerData = _source as IKeyInputTriggerData;
            if (lTriggerData != null)
            {
                if (OnKeyInput != null)
                    OnKeyInput(lTriggerData.Key, lTriggerData.KeyCode);
            }
        }
    }
}
