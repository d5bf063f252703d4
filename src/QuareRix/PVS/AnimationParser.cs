/*
 * Samples an AnimationClip on a target object one time step per LateUpdate, records the pose of a
 * camera at each step as JSON, and when the clip ends writes the whole array to a file and quits.
 * AnimationParser owns the sampling clock and the growing JArray. CameraInfo turns one camera
 * state into a JObject with position, Euler angles, field of view, an optional default aspect
 * ratio and any enabled depth of field or bloom settings. Start must run before LateUpdate,
 * because the step size and the aspect ratio flag are only set there.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.SceneManagement;

namespace QuareRix.PVS
{
    public class AnimationParser : MonoBehaviour
    {
        /// <summary>
        /// Wraps an array of CameraInfo under a field named "cameras".
        /// </summary>
        public class CameraList
        {
            public CameraInfo[] cameras;
        }

        public string m_cameraName;
        public AnimationClip m_animationClip;
        public GameObject m_target;
        public Transform m_cameraTransform;
        [SerializeField]
        private float m_currentTime;
        [SerializeField]
        private float m_length;
        [SerializeField]
        private float m_step;
        [Header("Debug")]
        public float m_defaultAspectRatio = 1.33f;
        [SerializeField]
        private bool m_aspectRatioIsFourThirds = true;
        [SerializeField]
        private float m_stepCount = 120;
        /// <summary>
        /// Collects one JObject per sampled step and is only written out once the clip end is
        /// passed, so nothing reaches disk if the application stops earlier.
        /// </summary>
        private JArray m_storedCameras = new JArray();

        /// <summary>
        /// Builds the output path as ProjectSettings under the parent of Application.dataPath, with
        /// every character that is invalid in a file name replaced by '_'; for example a camera
        /// name "Cam/1" gives "PDMAnimatedViews_Cam_1.json".
        /// </summary>
        public string JSONFilename
        {
            get
            {
                DirectoryInfo lProjectRoot = Directory.GetParent(Application.dataPath);
                string lPdmOutputFolder = Path.Combine(lProjectRoot.FullName, "ProjectSettings");

                StringBuilder lCleanedCameraName = new StringBuilder(m_cameraName);
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    lCleanedCameraName = lCleanedCameraName.Replace(c, '_');
                }

                string lJSonOutputFilename = string.Format("PDMAnimatedViews_{0}.json", lCleanedCameraName.ToString());
                return Path.Combine(lPdmOutputFolder, lJSonOutputFilename);
            }
        }

        /// <summary>
        /// Must be called with m_target set; it names the output file after the target object.
        /// </summary>
        public void Initialize()
        {
            m_cameraName = m_target.name;
        }

        /// <summary>
        /// FindObjectsOfType returns every active AnimationParser, so this one is disabled as well
        /// as any others.
        /// </summary>
        static void DisableAnimationParsers()
        {
            AnimationParser[] lAnimationParsers = FindObjectsOfType<AnimationParser>();
            foreach (AnimationParser lAnimationParser in lAnimationParsers) lAnimationParser.enabled = false;
        }

        void Start()
        {
            if (m_animationClip != null)
            {
                m_length = m_animationClip.length;
                // The clip is split into m_stepCount equal steps; for example a 4 s clip with 120
                // steps gives a step of about 0.0333 s.
                m_step = m_length / m_stepCount;
                m_aspectRatioIsFourThirds = CameraInfo.AspectRatioIsFourThirdsOrZero(m_defaultAspectRatio);
            }
            else
            {
                Debug.LogError("AnimationParser: animation clip is empty");
            }
            // Runs even when no clip is set; after this call LateUpdate only runs on a parser that
            // is enabled again.
            DisableAnimationParsers();
        }

        private void LateUpdate()
        {
            if (m_animationClip != null)
            {
                // Poses m_target as it is at m_currentTime before the camera is read, so the
                // recorded transform matches that time.
                m_animationClip.SampleAnimation(m_target, m_currentTime);
                // viewId maps time onto 0 to 360 over the clip; for example at 2 s in a 4 s clip
                // it is round(2 * 360 / 4) = 180.
                CameraInfo lCurrentCamera = new CameraInfo
                {
                    m_camera = m_cameraTransform.GetComponent<Camera>(),
                    m_viewId = (int)Mathf.Round((m_currentTime * 360) / m_length),
                };

                // A 4:3 or non-positive default ratio is left out of the JSON; any other ratio is
                // written as defaultAspectRatio.
                if (m_aspectRatioIsFourThirds)
                {
                    m_storedCameras.Add(lCurrentCamera.ToJsonObject());
                }
                else
                {
                    m_storedCameras.Add(lCurrentCamera.ToJsonObject(m_defaultAspectRatio));
                }

                m_currentTime += m_step;
                // The strict comparison lets a sample at exactly m_length through, so about
                // m_stepCount + 1 entries are written, depending on float rounding of the summed
                // steps.
                if (m_currentTime > m_length)
                {
                    // The file is overwritten on each run.
                    File.WriteAllText(JSONFilename, m_storedCameras.ToString(Formatting.Indented));
                    Application.Quit();

                    //Just in case the application isn't closed by Quit
                    m_currentTime = 0;
                    // Clearing the state restarts sampling from the clip start if the application
                    // keeps running.
                    m_storedCameras = new JArray();
                }
            }
        }
    }

    [System.Serializable]
    public class CameraInfo
    {
        public Camera m_camera;
        public int m_viewId;

        /// <summary>
        /// Returns true when the ratio is within 0.01 of 1.33 or at least 1.33 away from it, which
        /// covers ratios of 0 or below and of 2.66 or above; for example 1.33 and 0 give true, 1.78
        /// gives false and 3.0 gives true.
        /// </summary>
        public static bool AspectRatioIsFourThirdsOrZero(float _aspectRatio)
        {
            float lFourThirdsAspectRatio = 1.33f;
            float lDistanceToFourThirds = Mathf.Abs(_aspectRatio - lFourThirdsAspectRatio);
            return lDistanceToFourThirds <= 0.01f || lDistanceToFourThirds >= lFourThirdsAspectRatio;
        }

        /// <summary>
        /// Writes world position and Euler angles in degrees from the camera transform, so m_camera
        /// must be set before any ToJsonObject overload that calls this.
        /// </summary>
        private void DefineCameraBase(JObject _cameraInfoJson)
        {
            _cameraInfoJson["viewId"] = m_viewId;
            _cameraInfoJson["Tx"] = m_camera.transform.position.x;
            _cameraInfoJson["Ty"] = m_camera.transform.position.y;
            _cameraInfoJson["Tz"] = m_camera.transform.position.z;
            _cameraInfoJson["Rx"] = m_camera.transform.eulerAngles.x;
            _cameraInfoJson["Ry"] = m_camera.transform.eulerAngles.y;
            _cameraInfoJson["Rz"] = m_camera.transform.eulerAngles.z;
            _cameraInfoJson["fieldOfView"] = m_camera.fieldOfView;
        }

        /// <summary>
        /// Adds "postprocessingProfile" only when the camera has a PostProcessingBehaviour with a
        /// profile and at least one of depth of field or bloom is enabled; each enabled effect gets
        /// its own sub-object.
        /// </summary>
        private void DefinePostProcessingProfile(JObject _cameraInfoJson)
        {
            PostProcessingBehaviour lCameraPPBehaviour = m_camera.GetComponent<PostProcessingBehaviour>();
            if (lCameraPPBehaviour != null && lCameraPPBehaviour.profile != null)
            {
                if (lCameraPPBehaviour.profile.depthOfField.enabled || lCameraPPBehaviour.profile.bloom.enabled)
                {
                    JObject lPostProcessingProfile = new JObject();
                    if (lCameraPPBehaviour.profile.depthOfField.enabled)
                    {
                        JObject lDepthOfFieldInfo = new JObject();
                        lDepthOfFieldInfo.Add("focusDistance", lCameraPPBehaviour.profile.depthOfField.settings.focusDistance);
                        lDepthOfFieldInfo.Add("aperture", lCameraPPBehaviour.profile.depthOfField.settings.aperture);
                        lDepthOfFieldInfo.Add("useCameraFov", lCameraPPBehaviour.profile.depthOfField.settings.useCameraFov);
                        lDepthOfFieldInfo.Add("focalLength", lCameraPPBehaviour.profile.depthOfField.settings.focalLength);
                        // The kernel size is stored by enum name, not by its number.
                        lDepthOfFieldInfo.Add("kernelSize", System.Enum.GetName(typeof(DepthOfFieldModel.KernelSize), lCameraPPBehaviour.profile.depthOfField.settings.kernelSize));
                        lPostProcessingProfile.Add("dof", lDepthOfFieldInfo);
                    }
                    if (lCameraPPBehaviour.profile.bloom.enabled)
                    {
                        JObject lBloomInfo = new JObject();
                        lBloomInfo.Add("intensity", lCameraPPBehaviour.profile.bloom.settings.bloom.intensity);
                        lBloomInfo.Add("threshold", lCameraPPBehaviour.profile.bloom.settings.bloom.threshold);
                        lBloomInfo.Add("softKnee", lCameraPPBehaviour.profile.bloom.settings.bloom.softKnee);
                        lBloomInfo.Add("radius", lCameraPPBehaviour.profile.bloom.settings.bloom.radius);
                        lBloomInfo.Add("antiFlicker", lCameraPPBehaviour.profile.bloom.settings.bloom.antiFlicker);
                        lPostProcessingProfile.Add("bloom", lBloomInfo);
                    }
                    // JObject.Add throws if the key already exists, which does not happen here
                    // because each ToJsonObject overload starts from a new JObject.
                    _cameraInfoJson.Add("postprocessingProfile", lPostProcessingProfile);
                }
            }
        }

        public JObject ToJsonObject()
        {
            JObject lCameraInfoJson = new JObject();
            DefineCameraBase(lCameraInfoJson);
            DefinePostProcessingProfile(lCameraInfoJson);
            return lCameraInfoJson;
        }

        /// <summary>
        /// Always writes defaultAspectRatio, unlike the overload without a parameter.
        /// </summary>
        public JObject ToJsonObject(float _defaultAspectRatio)
        {
            JObject lCameraInfoJson = new JObject();
            DefineCameraBase(lCameraInfoJson);
            lCameraInfoJson["defaultAspectRatio"] = _defaultAspectRatio;
            DefinePostProcessingProfile(lCameraInfoJson);
            return lCameraInfoJson;
        }

        /// <summary>
        /// Copies the pose from a stored view instead of the live camera, but still reads
        /// post-processing settings from m_camera.
        /// </summary>
        public JObject ToJsonObject(PDMCamera.PDMCameraView _pdmCameraView)
        {
            JObject lCameraInfoJson = new JObject();
            lCameraInfoJson["viewId"] = _pdmCameraView.m_viewId;
            lCameraInfoJson["Tx"] = _pdmCameraView.m_tx;
            lCameraInfoJson["Ty"] = _pdmCameraView.m_ty;
            lCameraInfoJson["Tz"] = _pdmCameraView.m_tz;
            lCameraInfoJson["Rx"] = _pdmCameraView.m_rx;
            lCameraInfoJson["Ry"] = _pdmCameraView.m_ry;
            lCameraInfoJson["Rz"] = _pdmCameraView.m_rz;
            lCameraInfoJson["fieldOfView"] = _pdmCameraView.m_fieldOfView;

            // Uses the same 4:3-or-out-of-range test as AnimationParser, so only other ratios are
            // written.
            if (!AspectRatioIsFourThirdsOrZero(_pdmCameraView.m_defaultAspectRatio))
            {
                lCameraInfoJson["defaultAspectRatio"] = _pdmCameraView.m_defaultAspectRatio;
            }

            DefinePostProcessingProfile(lCameraInfoJson);

            return lCameraInfoJson;
        }
    }
}
