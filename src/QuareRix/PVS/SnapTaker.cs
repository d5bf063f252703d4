/*
 * Renders a configurable product to an encoded image and keeps the bytes under a caller id until
 * GetScreenshotData fetches them. GetSnapshotCoroutine spreads the work over several end-of-frame
 * waits. It applies part materials and camera parameters, leaves only the render and final cameras
 * active, and waits for Update to count buffered frames before the final camera renders into a
 * render texture. With solid background parameters, two more renders without post-processing
 * (shadows alone, then the object alone) are composited with the first by a blit shader. Materials
 * and textures whose names end with the generated suffix are destroyed when freed.
 */
using Newtonsoft.Json.Linq;
using QuareRix.Base.Scripts.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace QuareRix.PVS
{
    public class SnapTaker : MonoBehaviour
    {
        [SerializeField]
        [Range(1,10)]
        private int m_framesToBufferFor = 1;
        public Camera m_renderCamera = null;
        public Camera m_finalCamera = null;     
        /// <summary>
        /// Counts Update calls since the coroutine reset it to zero, stopping at
        /// m_framesToBufferFor.
        /// </summary>
        private int m_frameBufferCount;
        public GameObject m_configurableObject;
        public GameObject m_shadowObject;
        public bool m_writeDebugLogs = false;
        [Tooltip("Check to save debug snapshots for transparentBackground compositing.")]
        public bool m_storeDbgAlphaSnapshots = false;

        /// <summary>
        /// Name suffix that marks runtime-created materials and textures. Only objects whose names
        /// end with it are destroyed by the freeing methods.
        /// </summary>
        private const string k_generatedAssetsExt = ".SnapTakerCreated";

        /// <summary>
        /// JPG quality used when the requested quality lies outside 0..100.
        /// </summary>
        private const int c_defaultQuality = 80;
        /// <summary>
        /// Any value above 100 makes GetData and SaveAsFile encode PNG instead of JPG, so 1000
        /// selects PNG.
        /// </summary>
        private const int c_defaultPngQuality = 1000;

        public bool m_useUnlitMaterialForTransparentBackgroundRendering = false;
        public Material m_unlitMaterial = null;

        /// <summary>
        /// Texture property names checked by FreeTexturesMemory. A texture on any other property is
        /// not destroyed.
        /// </summary>
        public List<string> m_textureProperties = new List<string>();

        /// <summary>
        /// These textures are kept between snapshots by SetupRenderTexture and recreated only when
        /// the requested size changes.
        /// </summary>
        private RenderTexture m_snapshotRenderTexture = null;
        private RenderTexture m_alphaShadowsSnapshotRenderTexture = null;
        private RenderTexture m_alphaSnapshotRenderTexture = null;
        private RenderTexture m_tmpSnapshotRenderTexture = null;

        /// <summary>
        /// Encoded images keyed by caller id. A second snapshot with the same id overwrites the
        /// first until GetScreenshotData removes it.
        /// </summary>
        private Dictionary<int, byte[]> m_snapshotDataById = new Dictionary<int, byte[]>();

        private MaterialDefinitions m_materialDefinitions;

        /// <summary>
        /// Filled in Start with each renderer's initial shared material, keyed by renderer name,
        /// and used to undo the unlit-material swap.
        /// </summary>
        public Dictionary<string, Material> m_initialMeshMaterialConfig = new Dictionary<string, Material>();

        /// <summary>
        /// Captured in Start and written back to the render camera at the end of every snapshot.
        /// </summary>
        private Color m_initialRenderCameraBackgroundColor = Color.white;

        public virtual IEnumerator GetSnapshotCoroutine(int _id, SnapshotParameters _snapshotParameters)
        {
            // Set only when renderers were switched to the unlit material, which triggers the
            // restore at the end.
            bool lResetAfter = false;

            ApplyMaterialsFromPartsConfig(_snapshotParameters);
            yield return new WaitForEndOfFrame();
            // Every active Animator in the scene is disabled and stays disabled after the
            // coroutine ends.
            foreach (Animator lAnimator in FindObjectsOfType<Animator>())
            {
                lAnimator.enabled = false;
            }


            _snapshotParameters.SetPostProcessingEnabled(true);
            ApplyCameraParameters(_snapshotParameters);

            if (m_shadowObject != null)
            {
                m_shadowObject.SetActive(true);
            }

            //resize the render target
            if (m_renderCamera != null && m_renderCamera.targetTexture != null && ( m_renderCamera.targetTexture.width!=2* _snapshotParameters.m_width || m_renderCamera.targetTexture.height != 2*_snapshotParameters.m_height))
            {
                    // The render camera target is kept at twice the snapshot size, e.g. 800x600
                    // requested gives 1600x1200, while the snapshot textures stay 800x600. It is
                    // released before its size changes and then recreated with Create.
                    RenderTexture lRT = m_renderCamera.targetTexture;
                    lRT.Release();
                    lRT.width = 2 * _snapshotParameters.m_width;
                    lRT.height = 2 * _snapshotParameters.m_height;
                    lRT.Create();
                    m_renderCamera.targetTexture = lRT;
             }
            

            // All enabled cameras are deactivated, so only the final and render cameras, switched
            // back on below, are active during capture.
            foreach (Camera lCurCam in Camera.allCameras)
            {
                lCurCam.gameObject.SetActive(false);
            }

            if (m_finalCamera != null)
            {
                m_finalCamera.gameObject.SetActive(true);
            }

            if (m_renderCamera != null)
            {
                m_renderCamera.gameObject.SetActive(true);
            }
            

            yield return new WaitForEndOfFrame();
            
            Color lSolidBackgroundColor = Color.black;
            // The color string is parsed by Helpers.HexToColor. Without a color entry, the color
            // passed to the compositing shader stays black.
            if (_snapshotParameters.m_solidBackgroundColorParameters != null && _snapshotParameters.m_solidBackgroundColorParameters["color"] != null)
            {
                lSolidBackgroundColor = Helpers.HexToColor( (string)_snapshotParameters.m_solidBackgroundColorParameters["color"] );
                Color lCamBackgroundColor = new Color(lSolidBackgroundColor.r, lSolidBackgroundColor.g, lSolidBackgroundColor.b, 0f); // alpha zero to backround
                if (m_renderCamera != null)
                {
                    // The render camera clears to the background hue with zero alpha, and another
                    // end-of-frame wait follows the change.
                    m_renderCamera.backgroundColor = lCamBackgroundColor;
                    yield return new WaitForEndOfFrame();
                }
            }


            SetupRenderTexture(ref m_snapshotRenderTexture, _snapshotParameters.m_width, _snapshotParameters.m_height);
            // Resetting to zero makes Update count again. With m_framesToBufferFor = 3, the wait
            // below ends after three Update calls.
            m_frameBufferCount = 0;
            yield return new WaitUntil(() => m_frameBufferCount >= m_framesToBufferFor);


            // The camera renders manually into the snapshot texture, and its target is detached
            // again right after.
            m_finalCamera.targetTexture = m_snapshotRenderTexture;
            m_finalCamera.Render();
            m_finalCamera.targetTexture = null;

       

            // The transparent-background path is chosen by the mere presence of these parameters.
            // The blit below also needs shadowDensity and lerpAlphaPower entries.
            if (_snapshotParameters.m_solidBackgroundColorParameters != null)
            {

                byte[] lData = null;

                // Debug PNGs go to the working directory under fixed names, overwriting earlier
                // ones.
                if (m_storeDbgAlphaSnapshots)
                {
                    lData = GetData(m_snapshotRenderTexture);
                    File.WriteAllBytes("render_pp.png", lData);
                }

                // Second pass: post-processing is off and the configurable object is hidden, so
                // this render holds the shadows without the object.
                _snapshotParameters.SetPostProcessingEnabled(false);
                ApplyCameraParameters(_snapshotParameters);
                m_configurableObject.SetActive(false);

                yield return new WaitForEndOfFrame();

                SetupRenderTexture(ref m_alphaShadowsSnapshotRenderTexture, _snapshotParameters.m_width, _snapshotParameters.m_height);
                m_finalCamera.targetTexture = m_alphaShadowsSnapshotRenderTexture;
                m_finalCamera.Render();
                m_finalCamera.targetTexture = null;
                if (m_storeDbgAlphaSnapshots)
                {
                    lData = GetData(m_alphaShadowsSnapshotRenderTexture);
                    File.WriteAllBytes("render-shadows_nopp.png", lData);
                }




                // Third pass: the object is shown again with shadows turned off below, optionally
                // drawn with the unlit material.
                m_configurableObject.SetActive(true);

                if (m_useUnlitMaterialForTransparentBackgroundRendering)
                {
                    if (m_unlitMaterial != null)
                    {
                        MeshRenderer[] lMeshRenderers = m_configurableObject.GetComponentsInChildren<MeshRenderer>();
                        foreach (MeshRenderer lMeshRenderer in lMeshRenderers)
                        {
                            // Runtime-created materials are destroyed before the swap. The restore
                            // at the end reassigns the materials recorded in Start.
                            Material lMatToDestroy = lMeshRenderer.sharedMaterial;
                            if (lMatToDestroy != null && lMatToDestroy.name.EndsWith(k_generatedAssetsExt))
                            {
                                Destroy(lMatToDestroy);
                                lMatToDestroy = null;
                            }
                            lMeshRenderer.sharedMaterial = m_unlitMaterial;
                        }

                        lResetAfter = true;
                    }
                    else
                    {
                        Debug.LogWarningFormat("Unlit material is null, rendering with transparent background will be done using current appearance");
                    }
                }

                // turn off shadows
                if (m_shadowObject != null)
                {
                    m_shadowObject.SetActive(false);
                }

                yield return new WaitForEndOfFrame();

                SetupRenderTexture(ref m_alphaSnapshotRenderTexture, _snapshotParameters.m_width, _snapshotParameters.m_height);
                m_finalCamera.targetTexture = m_alphaSnapshotRenderTexture;
                m_finalCamera.Render();
                m_finalCamera.targetTexture = null;

                if (m_storeDbgAlphaSnapshots)
                {
                    lData = GetData(m_alphaSnapshotRenderTexture);
                    File.WriteAllBytes("render_no-pp.png", lData);
                }

               

                Shader lAlphaBlitShader = Shader.Find("Hidden/SnapTaker/AlphaBlit");
                if (lAlphaBlitShader == null)
                {
                    // Abort blitting if for some reason the shader isn't available
                    Destroy(m_snapshotRenderTexture);
                    // With the texture null, GetData returns null, so null is stored for this id.
                    m_snapshotRenderTexture = null;
                }
                else
                {
                    SetupRenderTexture(ref m_tmpSnapshotRenderTexture, _snapshotParameters.m_width, _snapshotParameters.m_height);

                    // Composite the images together
                    Material blitMaterial = new Material(lAlphaBlitShader);
                    blitMaterial.SetTexture("_MainTex", m_snapshotRenderTexture);
                    blitMaterial.SetTexture("_AlphaShadowTex", m_alphaShadowsSnapshotRenderTexture);
                    blitMaterial.SetTexture("_AlphaShoeTex", m_alphaSnapshotRenderTexture);
                    blitMaterial.SetColor("_BackgroundColor", lSolidBackgroundColor);
                    // The casts need numeric shadowDensity and lerpAlphaPower entries in the
                    // background parameters.
                    blitMaterial.SetFloat("_ShadowDensity", (float)_snapshotParameters.m_solidBackgroundColorParameters["shadowDensity"]);

                    blitMaterial.SetFloat("_LerpAlphaPower", (float)_snapshotParameters.m_solidBackgroundColorParameters["lerpAlphaPower"]);

                    // A null source leaves _MainTex as set above, so the shader reads all three
                    // passes from its properties.
                    Graphics.Blit(null, m_tmpSnapshotRenderTexture, blitMaterial);

                    if (m_storeDbgAlphaSnapshots)
                    {
                        lData = GetData(m_tmpSnapshotRenderTexture);
                        File.WriteAllBytes("render_final.png", lData);
                    }

                    Destroy(blitMaterial);

                    // The swap moves the composite into m_snapshotRenderTexture for encoding
                    // below. The old full render becomes the temporary texture, reused next time
                    // if the size matches.
                    RenderTexture lTmp = m_tmpSnapshotRenderTexture;
                    m_tmpSnapshotRenderTexture = m_snapshotRenderTexture;
                    m_snapshotRenderTexture = lTmp;
                }


            }

            // The requested quality is used only within 0..100. For example, 120 or -1 falls back
            // to 80.
            int lQuality = c_defaultQuality;
            if (_snapshotParameters.m_quality >= 0 && _snapshotParameters.m_quality <= 100)
            {
                lQuality = _snapshotParameters.m_quality;
            }

            switch (_snapshotParameters.m_format)
            {
                // PNG passes 1000, which GetData treats as outside the JPG range and encodes as
                // PNG.
                case "png":
                    byte[] lData = GetData(m_snapshotRenderTexture, c_defaultPngQuality);
                    m_snapshotDataById[_id] = lData;
                    break;
                // Any other format, including null, is encoded as JPG.
                case "jpg":
                default:
                    byte[] lJpgData = GetData(m_snapshotRenderTexture, lQuality);
                    m_snapshotDataById[_id] = lJpgData;
                    break;
            }

            // Both capture cameras are deactivated. The cameras switched off at the start are not
            // reactivated here.
            if (m_renderCamera != null)
            {
                m_renderCamera.gameObject.SetActive(false);
            }

            if (m_finalCamera != null)
            {
                m_finalCamera.gameObject.SetActive(false);
            }

            if (m_renderCamera != null)
            {
                m_renderCamera.backgroundColor = m_initialRenderCameraBackgroundColor;
            }
            // Materials are restored only after the unlit swap. Other runs keep the part materials
            // applied at the start.
            if (lResetAfter)
            {
                ResetConfigurableObjectToInitialState();
            }
        }

        /// <summary>
        /// Returns the bytes once and removes them. An unknown or already fetched id gives null.
        /// </summary>
        public byte[] GetScreenshotData(int _id)
        {
            byte[] screenshotData = null;
            if (m_snapshotDataById.TryGetValue(_id, out screenshotData))
            {
                 m_snapshotDataById.Remove(_id);
            }

            return screenshotData;
        }

        // -----------------------------------------------------------------------------------
        // Memory freeing
        public void FreeMemory()
        {
            // Textures on generated materials are freed before the materials themselves.
            FreeMaterialsMemory(m_configurableObject);
        }

        private void ResetConfigurableObjectToInitialState()
        {
            // Generated materials are destroyed first. Then each renderer whose name was recorded
            // in Start gets its initial material back, and renderers not recorded keep their
            // current one.
            FreeMaterialsMemory(m_configurableObject);

            foreach (MeshRenderer lMeshRenderer in m_configurableObject.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (m_initialMeshMaterialConfig.ContainsKey(lMeshRenderer.name))
                {
                    lMeshRenderer.material = m_initialMeshMaterialConfig[lMeshRenderer.name];
                }
            }
        }

        /// <summary>
        /// Reads the texture back through RenderTexture.active and ReadPixels. Quality 0..100 gives
        /// JPG at that quality, any other value gives PNG, and a null texture gives null.
        /// </summary>
        private byte[] GetData(RenderTexture _texture,  int _quality = c_defaultPngQuality)
        {
            byte[] lBytes = null;
            if (_texture != null)
            {
                Texture2D lTex = new Texture2D(_texture.width, _texture.height);

                RenderTexture.active = _texture;
                lTex.ReadPixels(new Rect(0, 0, _texture.width, _texture.height), 0, 0);
                // Clearing the active render texture afterwards keeps it from staying bound.
                RenderTexture.active = null;

                if (0 <= _quality && _quality <= 100)
                {
                    lBytes = lTex.EncodeToJPG(_quality);
                }
                else
                {
                    lBytes = lTex.EncodeToPNG();
                }

                // The temporary Texture2D is destroyed so calls don't accumulate textures.
                Destroy(lTex);
            }

            return lBytes;
        }

        private void FreeTexturesMemory(GameObject _gameObject)
        {
            // A texture is destroyed only when it sits on a generated material, under a listed
            // property, and carries the suffix itself. Inactive children are included.
            if (_gameObject != null)
            {
                // Free textures memory
                MeshRenderer[] lMeshRenderers = _gameObject.GetComponentsInChildren<MeshRenderer>(true);
                foreach (MeshRenderer lMeshRenderer in lMeshRenderers)
                {
                    Material lMaterial = lMeshRenderer.sharedMaterial;
                    if (lMaterial != null)
                    {
                        if (lMaterial.name.EndsWith(k_generatedAssetsExt))
                        {
                            foreach (string lTextureProperty in m_textureProperties)
                            {
                                if (lMaterial.HasProperty(lTextureProperty))
                                {
                                    Texture2D lTextureToDestroy = lMaterial.GetTexture(lTextureProperty) as Texture2D;
                                    if (lTextureToDestroy != null && lTextureToDestroy.name.EndsWith(k_generatedAssetsExt))
                                    {
                                        if (m_writeDebugLogs)
                                        {
                                            Debug.LogFormat("Destroying texture {0}", lTextureToDestroy.name);
                                        }
                                        Destroy(lTextureToDestroy);
                                        lTextureToDestroy = null;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Debug.LogWarningFormat("Material of the mesh {0} is missing. Either this is an error in the scene, or there is a possible Memory Leak. Please be careful", lMeshRenderer.name);
                    }
                }
            }
        }

        private void FreeMaterialsMemory(GameObject _gameObject)
        {
            if (_gameObject != null)
            {
                // Textures are freed first because they are found through the materials, which are
                // destroyed next.
                FreeTexturesMemory(_gameObject);

                // Free materials memory
                MeshRenderer[] lMeshRenderers = _gameObject.GetComponentsInChildren<MeshRenderer>(true);
                foreach (MeshRenderer lMeshRenderer in lMeshRenderers)
                {
                    Material lMaterial = lMeshRenderer.sharedMaterial;
                    if (lMaterial != null)
                    {
                        if (lMaterial.name.EndsWith(k_generatedAssetsExt))
                        {
                            if (m_writeDebugLogs)
                            {
                                Debug.LogFormat("Destroying material {0}", lMaterial.name);
                            }
                            Destroy(lMaterial);
                            lMaterial = null;
                        }
                    }
                    else
                    {
                        Debug.LogWarningFormat("Material of the mesh {0} is missing. Either this is an error in the scene, or there is a possible Memory Leak. Please be careful", lMeshRenderer.name);
                    }
                }
            }
        }
        // -----------------------------------------------------------------------------------
        // Private stuff
        private void ApplyMaterialsFromPartsConfig(SnapshotParameters _snapshotParameters)
        {
            if (m_writeDebugLogs)
            {
                Debug.LogFormat("Parts config parameters: {0}", _snapshotParameters.m_partsConfig.ToString());
            }

            

            // Without a PDMProduct on the configurable object, no materials are applied.
            PDMProduct lProduct = m_configurableObject.GetComponent<PDMProduct>();

            if (lProduct != null)
            {
                string defaultMatState = "default";
                // A config of exactly one part with material PartIcon_Black switches every
                // renderer's base state to PartIcon_Grey. Otherwise the base state is default.
                if (_snapshotParameters.m_partsConfig.Count == 1 && _snapshotParameters.m_partsConfig[0]["material"].ToObject<string>() == "PartIcon_Black")
                {
                    defaultMatState = "PartIcon_Grey";
                }
                // Only active renderers are reset to the base state here, while the part lookup
                // below includes inactive ones.
                MeshRenderer[] lMeshRenderers = lProduct.gameObject.GetComponentsInChildren<MeshRenderer>();

                foreach (var item in lMeshRenderers)
                {
                    MaterialDefinitions lMaterialDefinitions = item.gameObject.GetComponent<MaterialDefinitions>();
                    MaterialDefinitions.NamedMaterial lNamedMaterial;
                    if (lMaterialDefinitions != null && lMaterialDefinitions.m_materialByName.TryGetValue(defaultMatState, out lNamedMaterial) && lNamedMaterial != null)
                    {
                        item.sharedMaterial = lNamedMaterial.m_material;
                    }
                }

                PDMPart[] lProductParts = lProduct.gameObject.GetComponentsInChildren<PDMPart>(true);

                foreach (JToken lPart in _snapshotParameters.m_partsConfig)
                {
                    string lPartName = lPart["part"].ToObject<string>();
                    string lMaterialState = lPart["material"].ToObject<string>();

                    // Every part whose m_name matches gets the state, so duplicate names are all
                    // updated and an unmatched name is skipped.
                    PDMPart[] lParts = lProductParts.Where(p => p.m_name == lPartName).ToArray();
                    foreach (PDMPart lCurPart in lParts)
                    {
                        lCurPart.ApplyState(lMaterialState);
                    }
                }
            }
        }

        private void ApplyCameraParameters(SnapshotParameters _snapshotParameters)
        {
            // Apply snapshot camera parameters
            if (m_writeDebugLogs)
            {
                Debug.LogFormat("Camera parameters: {0}", _snapshotParameters.m_cameraParameters);
            }

            if (m_renderCamera != null)
            {
                _snapshotParameters.ApplyParameters(m_renderCamera);

                // CameraTargetAim is disabled on the render camera and is not re-enabled in this
                // class.
                CameraTargetAim lCameraTargetAim = m_renderCamera.gameObject.GetComponent<CameraTargetAim>();
                if (lCameraTargetAim != null)
                {
                    lCameraTargetAim.enabled = false;
                }
            }

            if (m_finalCamera != null)
            {
                _snapshotParameters.ApplyParameters(m_finalCamera);
            }
        }

        private void SetupRenderTexture(ref RenderTexture _rt, int _width, int _height)
        {
            // An existing texture of the right size is kept. Otherwise it is destroyed and
            // recreated as ARGB32 with a 24-bit depth buffer, e.g. asking for 640x480 after
            // 800x600 recreates it.
            if (_rt != null)
            {
                if (_rt.width != _width || _rt.height != _height)
                {
                    Destroy(_rt);
                    _rt = null;
                }
            }

            if (_rt == null)
            {
                _rt = new RenderTexture(_width, _height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            }
        }

        private void SaveAsFile(RenderTexture _texture, string _filename, int _quality = c_defaultPngQuality)
        {
            byte[] lData = GetData(_texture, _quality);
            string lExtension = string.Empty;
            // The extension follows GetData's rule: quality 90 writes _filename.jpg, and the
            // default 1000 writes _filename.png.
            if (0 <= _quality && _quality <= 100)
            {
                lExtension = ".jpg";
            }
            else
            {
                lExtension = ".png";
            }
            File.WriteAllBytes(_filename + lExtension, lData);
        }

        // -----------------------------------------------------------------------------------
        // MonoBehaviour messages
        private void Update()
        {
            // The counter stops at m_framesToBufferFor, which the coroutine's WaitUntil checks.
            if (m_frameBufferCount < m_framesToBufferFor)
            {
                m_frameBufferCount++;
            }
        }

        void Start()
        {
            if (m_renderCamera != null)
            {
                m_initialRenderCameraBackgroundColor = m_renderCamera.backgroundColor;
            }
            m_materialDefinitions = FindObjectOfType<MaterialDefinitions>();
            // Renderer names become keys, so two renderers with the same name make Add throw.
            // Inactive children are included.
            foreach (MeshRenderer lMeshRenderer in m_configurableObject.GetComponentsInChildren<MeshRenderer>(true))
            {
                m_initialMeshMaterialConfig.Add(lMeshRenderer.name, lMeshRenderer.sharedMaterial);
            }
        }
    }
}
