using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

public class BlendMaskGenerator : MonoBehaviour
{
    public enum Mode
    {
        Compute,
        UseImage
    }

    public Mode m_mode = Mode.Compute;

    public Material m_whiteMaterial; // when we take a screenshot of the scene, the objects are replaced by this material
    public MeshRenderer[] m_blendExcludedMeshes; //these objects do not visually change their material so they stay black in the mask

    public float m_blendMaskSize = 0.2f; // the blackishness of every object other then those that are cut out can be chosen by this
    public float m_blendCutoffValue = 1.0f;
    public float m_blendLightIntensity = 1.0f;
    public float m_blendCamFovToSpotFov = 1.0f;

    public Shader m_blendEffectShader; //this is just a basic blit type of shader, that we attach to the screen cameras to display what we want
    public string m_screenshotName = string.Empty; // the name of the screenshot, usually calibration type

    public bool m_blackDisplay = false;
    public bool m_blendApply = false;
    public Texture2D m_blendMask;
    public Material m_blendEffectMaterial;
    private bool m_computeBlendMask = false;
    private bool m_whiteRendering = false;

    public Texture2D BlendMask
    {
        get
        {
            return m_blendMask;
        }
        private set
        {
            if (m_blendMask != null)
            {
                Destroy(m_blendMask);
            }
            m_blendMask = value;
        }
    }

    private void OnRenderImage(RenderTexture src, RenderTexture dest)
    {
        //we handle 3 cases when rendering the camera.

        /*1. we black the whole dsplay for the screen cameras. Most of them are black regardless of what we do.
         we black them to be the same as the led cameras if they are not masked, so that the matching is closer*/
        if (m_blackDisplay)
        {
            // This takes priority over every other mode, even when a mask exists and m_blendApply
            // is set.
            Graphics.Blit(Texture2D.blackTexture, dest);
            return;
        }

        /*2. the blend mask we computer is generated with a modified camera render. We just render in the standard way.
          We don't want to include it in the final display image*/
        if (m_whiteRendering || this.BlendMask == null || m_blendEffectMaterial == null)
        {
            Graphics.Blit(src, dest);
            return;
        }

        /*3. for the screen cameras we could read the blend mask from a file, but it is important to have it perfectly
         the same as the one on the led cameras we are not going to do it, although it is possible
         during the calibration the images should be saved to we just use the same mask 
         for both screen and led cameras*/
        if (this.BlendMask != null && m_blendApply)
        {
            m_blendEffectMaterial.SetTexture("_AlphaTex", this.BlendMask);
            Graphics.Blit(src, dest, m_blendEffectMaterial);
        }
        else
        {
            Graphics.Blit(src, dest);
        }
    }

    public void ComputeBlendMask()
    {
        m_computeBlendMask = true;
    }

    // the mask is specific to the screen name, usually the calibration type and camera name are sent
    private string GetBlendMaskFilename()
    {
        // The arguments are swapped on purpose so that {1} (the screenshot name) comes before {0}
        // (the camera name) in the file name.
        return string.Format("BlendMask - {1} - {0}.png", GetComponent<Camera>().name, m_screenshotName);
    }

    public void SaveCurrentBlendMask()
    {
        if (this.BlendMask != null)
        {
            var bytes = this.BlendMask.EncodeToPNG();
            File.WriteAllBytes(GetBlendMaskFilename(), bytes);
        }
    }

    public void LoadBlendMask()
    {
        string filename = GetBlendMaskFilename();
        if (File.Exists(filename))
        {
            byte[] bytes = File.ReadAllBytes(filename);
            Texture2D blendMask = new Texture2D(1, 1);
            // LoadImage resizes the 1x1 placeholder to the size of the PNG. If decoding fails, the
            // current mask is kept.
            if (blendMask.LoadImage(bytes))
            {
                this.BlendMask = blendMask;
            }
        }
    }

    // after every camera rendered the mask generator can use it to create a mask, when a new mask was requested
    private void LateUpdate()
    {
        if (m_computeBlendMask)
        {
            // These properties are set only if the white shader declares them, so other shaders
            // can be used without errors.
            if (m_whiteMaterial != null && m_whiteMaterial.HasProperty("_Gain"))
            {
                m_whiteMaterial.SetFloat("_Gain", m_blendCutoffValue);
            }

            if (m_whiteMaterial != null && m_whiteMaterial.HasProperty("_Threshold"))
            {
                m_whiteMaterial.SetFloat("_Threshold", m_blendMaskSize);
            }

            // The scene must be changed before the lights are added. PrepareWhiteScene disables
            // every Light it finds, and the lights created afterwards stay on.
            SceneInfo originalSceneInfo; //for the mask, the objecs are set to default white to blend
            PrepareWhiteScene(out originalSceneInfo);

            List<GameObject> rendererLights = new List<GameObject>(); //all led cameras have a light, we will iterate

            // Only enabled cameras that carry a QuareRixClient get a light, and this generator's
            // own camera is left out. As a result each display only sees the areas lit by the
            // other displays.
            foreach (Camera rendererCam in Camera.allCameras) //we iterate all the cameras that are enabled already, fortunately the led cameras will be already enabled.
            {
                if (rendererCam != GetComponent<Camera>() && rendererCam.GetComponent<QuareRix.Base.Scripts.QuareRixClient>() != null)
                {
                    GameObject lightObj;
                    SetupLight(rendererCam, out lightObj);
                    rendererLights.Add(lightObj);
                }
            }

            // The temporary lights must be destroyed and the scene restored only after this call.
            // Until then the scene is still white and lit only by the spotlights.
            TakeScreenshot(string.Empty);
            Debug.Log(string.Format("Screenshot: {0}", GetComponent<Camera>().name));

            foreach (GameObject rendererLight in rendererLights)
            {
                // Destroy is deferred until the end of the frame. The render has already finished,
                // so the lights have no effect on it.
                DestroyLight(rendererLight);
            }

            RestoreScene(originalSceneInfo);
        }
    }

    private void SetupLight(Camera _camera, out GameObject _createdLight)
    {
        _createdLight = new GameObject("White Light");
        Light lightComponent = _createdLight.AddComponent<Light>();
        lightComponent.color = Color.white;
        lightComponent.bounceIntensity = 0.0f;
        lightComponent.shadowBias = 0.0f;
        lightComponent.shadowNearPlane = 0.1f;
        lightComponent.intensity = m_blendLightIntensity;
        lightComponent.range = 100.0f;
        lightComponent.shadows = LightShadows.Hard;
        lightComponent.type = LightType.Spot;
        _createdLight.transform.position = _camera.gameObject.transform.position;
        _createdLight.transform.rotation = _camera.gameObject.transform.rotation;
        // The spot cone follows the vertical FOV of the other camera. Example: FOV 60 with a ratio
        // of 1.0 gives a spot angle of 60, and a ratio of 1.2 gives 72.
        lightComponent.spotAngle = _camera.fieldOfView * m_blendCamFovToSpotFov;
    }

    private void DestroyLight(GameObject _createdLight)
    {
        Destroy(_createdLight);
    }

    private void TakeScreenshot(string _cameraLightName) //used to see what is the effect of the camera. We render the image with the white material.
    {
        int width = GetComponent<Camera>().pixelWidth;
        int height = GetComponent<Camera>().pixelHeight;

        // The 24-bit depth buffer is needed so that occlusion and the hard spotlight shadows come
        // out right in the white render.
        RenderTexture renderTexture = new RenderTexture(width, height, 24);
        GetComponent<Camera>().targetTexture = renderTexture;
        Texture2D screenShot = new Texture2D(width, height, TextureFormat.RGB24, false);
        // While this flag is set, OnRenderImage passes the frame through unchanged, so an existing
        // mask or the black display never ends up inside the new mask.
        m_whiteRendering = true;
        GetComponent<Camera>().Render();
        m_whiteRendering = false;
        RenderTexture.active = renderTexture;
        // ReadPixels reads from RenderTexture.active, so the texture must be made active before
        // this call, and this must come after Render().
        screenShot.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
        screenShot.Apply();

        GetComponent<Camera>().targetTexture = null;
        RenderTexture.active = null;
        Destroy(renderTexture);

        // The request is cleared only here, so a request that never reaches this point would be
        // handled again on the next LateUpdate.
        m_computeBlendMask = false;
        // The setter destroys the previous mask texture. Anything still holding a reference to the
        // old mask, such as the effect material, loses it.
        this.BlendMask = screenShot;
    }

    // in this function we attach the matrial to the objects
    private void PrepareWhiteScene(out SceneInfo _sceneInfo)
    {
        _sceneInfo = new SceneInfo();

        MeshRenderer[] renderers = UnityEngine.Object.FindObjectsOfType<MeshRenderer>();
        _sceneInfo.m_defaultRendererInfoByMesh = new Dictionary<MeshRenderer, MeshRendererInfo>();
        // Excluded meshes keep their material and are hidden during the render, so the white
        // background shows in their place.
        _sceneInfo.m_disabledMeshes = new HashSet<MeshRenderer>(m_blendExcludedMeshes);
        foreach (MeshRenderer meshRenderer in renderers)
        {
            if (!_sceneInfo.m_disabledMeshes.Contains(meshRenderer))
            {
                MeshRendererInfo meshRendererInfo = new MeshRendererInfo();
                // Reading .material creates a per-renderer material instance. That instance is
                // stored here and put back later, not the shared material.
                meshRendererInfo.Material = meshRenderer.material;
                meshRenderer.material = m_whiteMaterial;
                meshRendererInfo.ReflectionProbeUsage = meshRenderer.reflectionProbeUsage;
                meshRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                _sceneInfo.m_defaultRendererInfoByMesh[meshRenderer] = meshRendererInfo;
            }
        }

        //renderers that were not enabled remain disabled
        List<MeshRenderer> notEnabledExcludedMeshes = new List<MeshRenderer>();
        foreach (MeshRenderer meshRenderer in _sceneInfo.m_disabledMeshes)
        {
            // Renderers that were already disabled are removed from the set, so RestoreScene does
            // not turn them on.
            if (meshRenderer.enabled == false)
            {
                notEnabledExcludedMeshes.Add(meshRenderer);
            }
            else
            {
                meshRenderer.enabled = false;
            }
        }
        foreach (MeshRenderer meshRenderer in notEnabledExcludedMeshes)
        {
            _sceneInfo.m_disabledMeshes.Remove(meshRenderer);
        }

        // we disable of the lights, only the lights for the leds cameras will be enabled
        _sceneInfo.m_disabledLights = new HashSet<Light>(UnityEngine.Object.FindObjectsOfType<Light>());
        List<Light> notEnabledExcludedLights = new List<Light>();
        foreach (Light light in _sceneInfo.m_disabledLights)
        {
            if (light.enabled == false)
            {
                notEnabledExcludedLights.Add(light);
            }
            else
            {
                light.enabled = false;
            }
        }
        foreach (Light light in notEnabledExcludedLights)
        {
            _sceneInfo.m_disabledLights.Remove(light);
        }

        // we make the ambient light black and the background white
        _sceneInfo.m_ambientColor = RenderSettings.ambientLight;
        // With black ambient light, only the spotlights brighten the white surfaces, so unlit
        // areas in the mask come out dark.
        RenderSettings.ambientLight = Color.black;
        _sceneInfo.m_cameraBgColor = this.GetComponent<Camera>().backgroundColor;
        this.GetComponent<Camera>().backgroundColor = Color.white;
    }

    private void RestoreScene(SceneInfo _sceneInfo)
    {
        // we restore the original settings
        foreach (KeyValuePair<MeshRenderer, MeshRendererInfo> keyValue in _sceneInfo.m_defaultRendererInfoByMesh)
        {
            keyValue.Key.material = keyValue.Value.Material;
            keyValue.Key.reflectionProbeUsage = keyValue.Value.ReflectionProbeUsage;
        }

        foreach (MeshRenderer meshRenderer in _sceneInfo.m_disabledMeshes)
        {
            meshRenderer.enabled = true;
        }

        foreach (Light light in _sceneInfo.m_disabledLights)
        {
            light.enabled = true;
        }

        RenderSettings.ambientLight = _sceneInfo.m_ambientColor;
        GetComponent<Camera>().backgroundColor = _sceneInfo.m_cameraBgColor;
    }

    void Start()
    {

        if (m_blendEffectShader != null)
        {
            m_blendEffectMaterial = new Material(m_blendEffectShader);
            // The material is named after the camera so each camera's copy can be told apart.
            // Without a shader, OnRenderImage always passes the image through.
            m_blendEffectMaterial.name = GetComponent<Camera>().name;
        }
        else
        {
            m_blendEffectMaterial = null;
        }
    }

    void Update()
    {
    }

    private struct MeshRendererInfo
    {
        public Material Material { get; set; }
        public ReflectionProbeUsage ReflectionProbeUsage { get; set; }
    };

    private struct SceneInfo
    {
        public Dictionary<MeshRenderer, MeshRendererInfo> m_defaultRendererInfoByMesh;
        public HashSet<MeshRenderer> m_disabledMeshes;
        public HashSet<Light> m_disabledLights;
        public Color m_ambientColor;
        public Color m_cameraBgColor;
    };
}
