/*
 * Runs an on-screen calibration panel for a multi-camera, multi-display rig. It switches between
 * child "scenes" of a container and lets an operator adjust per-camera blend-mask and shift
 * values, the scene root's pose, the main camera and two hard mask positions, saving or restoring
 * them as per-scene XML files. OnEnable reads the command line and builds the scene list, and
 * Start pairs each camera's BlendMaskGenerator with its QuareRixClient by index. OnGUI then draws
 * the controls and applies their values on every GUI event. Switching scenes auto-saves the
 * outgoing one, loads the incoming scene's settings file and sets m_blendUpdate, which LateUpdate
 * consumes to recompute and later reapply the blend masks.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using QuareRix.Base.Scripts;
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;

/// <summary>
/// Behaviour is driven by command-line flags read in OnEnable: without -calibrationGUI the panel is
/// never drawn, and without -multidisplay the whole GameObject deactivates itself.
/// </summary>
public class CalibrationGUI : MonoBehaviour
{
    #region Variables

    /// <summary>
    /// Each direct child of this object's transform becomes one selectable scene in OnEnable; the
    /// container itself is never toggled.
    /// </summary>
    public GameObject m_sceneContainer;
    /// <summary>
    /// Built in OnEnable in child order; the scene buttons appear in this order and
    /// LoadScene(string) searches it by name.
    /// </summary>
    private List<SceneInfo> m_scenes;
    /// <summary>
    /// Optional; when assigned, OnGUI offers a toggle for its enabled flag.
    /// </summary>
    public ReflectionProbe m_reflectionProbe;
    /// <summary>
    /// Found once in Start; when null the mask section is left out of the panel and both mask
    /// positions are saved as 0.
    /// </summary>
    private HardMasksController m_hardMasksController;
    /// <summary>
    /// Filled in Start with one entry per enabled camera carrying a BlendMaskGenerator in its
    /// hierarchy; entry i pairs with m_SPClient[i].
    /// </summary>
    private List<BlendMaskGenerator> m_blendMaskGenerator = new List<BlendMaskGenerator>();
    private List<QuareRixClient> m_SPClient = new List<QuareRixClient>();
    /// <summary>
    /// Set only by the -calibrationGUI argument; while false OnGUI returns at once, so no controls
    /// are drawn or applied.
    /// </summary>
    private bool m_showGUI;
    /// <summary>
    /// Raised by LoadScene(string) after a scene switch; LateUpdate clears it, recomputes every
    /// mask at once and starts the two-second reapply timer.
    /// </summary>
    public bool m_blendUpdate;
    /// <summary>
    /// Amount the '+' and '-' buttons add to position-like fields; editable in the panel and stored
    /// in each settings file.
    /// </summary>
    private float m_translationStep = 0.001f;
    /// <summary>
    /// Same role for angle fields such as the rotation shifts and the scene root's Euler angles.
    /// </summary>
    private float m_rotationStep = 0.1f;
    /// <summary>
    /// Whether each generator's camera currently renders into display 0; entries are created lazily
    /// with false the first time OnGUI meets a generator.
    /// </summary>
    private Dictionary<BlendMaskGenerator, bool> m_debugModeByBlendMaskGen = new Dictionary<BlendMaskGenerator, bool>();
    /// <summary>
    /// Taken from the argument after -settings; a non-empty value is inserted into the default
    /// settings file name.
    /// </summary>
    private string m_settingsFilenameSuffix = string.Empty;
    /// <summary>
    /// When true, the delayed reapply in LateUpdate loads the saved mask files instead of
    /// recomputing them.
    /// </summary>
    public bool m_loadBlendFileMode = false;
    /// <summary>
    /// Seconds left before LateUpdate reapplies the masks; a negative value means nothing is
    /// pending.
    /// </summary>
    private float m_blendReapplyTime = -1;

    /// <summary>
    /// Null until the first LoadScene call, which is why most panel sections and the save path
    /// check it first.
    /// </summary>
    private SceneInfo CurrentScene { get; set; }
    public List<BlendMaskGenerator> BlendMaskGenerator
    {
        get
        {
            return m_blendMaskGenerator;
        }
    }
    public List<QuareRixClient> SPClient
    {
        get
        {
            return m_SPClient;
        }
    }

    /// <summary>
    /// Serialized form of one scene's calibration; public get/set properties and a parameterless
    /// constructor let XmlSerializer write each property as an element of the same name and read it
    /// back.
    /// </summary>
    public class SceneObject
    {
        public string SceneName
        {
            get;
            set;
        }

        public List<CameraObject> Cameras
        {
            get;
            set;
        }

        public float MainCameraTransformX
        {
            get;
            set;
        }

        public float MainCameraTransformY
        {
            get;
            set;
        }

        public float MainCameraTransformZ
        {
            get;
            set;
        }

        public float BottleShiftX
        {
            get;
            set;
        }

        public float BottleShiftY
        {
            get;
            set;
        }

        public float BottleShiftZ
        {
            get;
            set;
        }

        public float BottleShiftR
        {
            get;
            set;
        }

        public float BottleShiftG
        {
            get;
            set;
        }

        public float BottleShiftB
        {
            get;
            set;
        }

        public float RotationStep
        {
            get;
            set;
        }

        public float TranslationStep
        {
            get;
            set;
        }

        public float LeftMaskPos
        {
            get;
            set;
        }

        public float RightMaskPos
        {
            get;
            set;
        }
    }
    /// <summary>
    /// One camera's saved blend settings and client shifts, matched back to a generator by
    /// CameraName when loading.
    /// </summary>
    public class CameraObject
    {
        public string CameraName
        {
            get;
            set;
        }

        public float Tx
        {
            get;
            set;
        }

        public float Ty
        {
            get;
            set;
        }

        public float Tz
        {
            get;
            set;
        }

        public float Rx
        {
            get;
            set;
        }

        public float Ry
        {
            get;
            set;
        }

        public float Rz
        {
            get;
            set;
        }

        public float Dz
        {
            get;
            set;
        }

        public float LRx
        {
            get;
            set;
        }

        public float LRy
        {
            get;
            set;
        }

        public float LRz
        {
            get;
            set;
        }

        public float LightIntensity
        {
            get;
            set;
        }

        public float CamToSpotFov
        {
            get;
            set;
        }

        public bool BlendApply
        {
            get;
            set;
        }

        public float BlendGain
        {
            get;
            set;
        }

        public float BlendThreshold
        {
            get;
            set;
        }
    }
    #endregion

    #region Privates

    /// <summary>
    /// A bare file name, so file access resolves it against the process's working directory.
    /// Example: scene "Demo" with no suffix gives "Demo Settings.xml", with suffix "b" gives "Demo
    /// Settings.b.xml". CurrentScene must be set before reading this.
    /// </summary>
    private string CurrentSettingsDefaultFilename
    {
        get
        {
            string fileName = string.Empty;

            if (string.IsNullOrEmpty(m_settingsFilenameSuffix))
                fileName = string.Format("{0} Settings.xml", CurrentScene.Scene.name);
            else
            {
                fileName = string.Format("{0} Settings.{1}.xml", CurrentScene.Scene.name, m_settingsFilenameSuffix);
            }
            return fileName;
        }
    }

    // The format for 'double' to display in GUI controls.
    // Generic and culture-specific types get unnecessarily whacky and long.
    // Does not effect the underlying value.
    // ex. "1.32" instead "1.32000005245209", or "1,32" depending on culture
    private const string k_floatPrecisionFormat = "{0:0.0000}";

    /// <summary>
    /// Draws one labelled numeric field with '-' and '+' buttons and returns the possibly edited
    /// value; callers assign the result back, so nothing changes except through this return. With
    /// _load true nothing is drawn and _value comes back as is. Example: _value 0.5, _step 0.001
    /// and '+' clicked returns 0.501.
    /// </summary>
    private float valueModifier(string _section, string _name, float _value, float _step, bool _load)
    {
        GUILayoutOption layoutWidth = GUILayout.ExpandWidth(false);

        float newValue = _value;
        if (_load == true)
        {
            return newValue;
        }

        GUILayout.Label(string.Format("{0}:", _name), layoutWidth);

        // The text field round-trips through k_floatPrecisionFormat on every drawn frame, so the
        // stored value is rounded to four decimals while the panel is shown. For example, 0.00005
        // comes back as 0.0001. Text that fails to parse, such as an empty field, keeps the value.
        // Formatting and parsing both use the current culture, so "1,32" reads back correctly
        // where that is the separator.
        float parsedValue;
        if (float.TryParse(GUILayout.TextField(string.Format(k_floatPrecisionFormat, newValue)), out parsedValue))
        {
            newValue = parsedValue;
        }

        // When '-' reports a click, '+' is not called for that event, so one event moves the value
        // by exactly one step.
        if (GUILayout.Button("-", layoutWidth))
        {
            newValue -= _step;
        }
        else if (GUILayout.Button("+", layoutWidth))
        {
            newValue += _step;
        }

        return newValue;
    }

    /// <summary>
    /// Acts only when the named scene differs from the current one: it switches scenes, loads the
    /// new scene's default settings file and flags the masks for recompute. With duplicate child
    /// names every match is loaded in turn, leaving the last one current.
    /// </summary>
    public void LoadScene(string _sceneName)
    {
        foreach (SceneInfo si in m_scenes)
        {
            if (si.Scene.name == _sceneName)
            {
                if (CurrentScene != si)
                {
                    LoadScene(si);
                    // Must follow LoadScene(si), because the file name comes from CurrentScene,
                    // which that call has just changed.
                    loadCurrentSceneSettings();
                    m_blendUpdate = true;
                }
            }
        }
    }

    /// <summary>
    /// Deactivates the outgoing scene and saves its state to an auto-save file, then activates the
    /// new one. The auto-save name differs from CurrentSettingsDefaultFilename, so switching never
    /// overwrites the file that scene loads read from.
    /// </summary>
    private void LoadScene(SceneInfo _scene)
    {
        if (CurrentScene != null && CurrentScene.Scene != null)
        {
            CurrentScene.Scene.gameObject.SetActive(false);

            // save the current state of the scene
            saveCurrentSceneSettings(CurrentScene.Scene.name + " Settings (Auto Save).xml");
        }

        CurrentScene = _scene;
        // Cleared so the panel offers "Restore previous settings" until a load succeeds;
        // loadCurrentSceneSettings sets it back to true.
        CurrentScene.SettingsLoaded = false;

        if (CurrentScene != null && CurrentScene.Scene != null)
        {
            CurrentScene.Scene.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Immediate-mode GUI: this runs for several events per frame, and each pass both draws the
    /// controls and writes their current values straight into the generators, clients and
    /// transforms.
    /// </summary>
    void OnGUI()
    {
        if (!m_showGUI)
            return;

        // True only in the pass where "Restore previous settings" is clicked; every valueModifier
        // call then returns its input untouched, so the values just read from file are written
        // back unchanged instead of going through the text fields.
        bool loadSettings = false;
        // Set by any gain or threshold edit or by the Compute button; light intensity and FOV
        // edits do not set it, so they take effect at the next recompute.
        bool changed = false;

        GUILayout.BeginVertical();

        if (CurrentScene != null && !CurrentScene.SettingsLoaded)
        {
            if (GUILayout.Button("Restore previous settings"))
            {
                // Set before loading, so the button goes away even if the file is missing or its
                // scene name does not match.
                CurrentScene.SettingsLoaded = true;
                if (CurrentScene != null && CurrentScene.Scene != null)
                {
                    loadCurrentSceneSettings();
                }
                else
                {
                    Debug.LogError("Could not load scene settings: current scene is null");
                }
                loadSettings = true;
            }
        }

        // m_blendMaskGenerator and m_SPClient are read as parallel lists by index. This requires
        // every camera with a BlendMaskGenerator to also have a QuareRixClient; see Start.
        for (int i = 0; i < m_blendMaskGenerator.Count; ++i)
        {
            var bmg = m_blendMaskGenerator[i];

            GUILayout.BeginHorizontal();
            GUILayout.Label(bmg.name);

            bmg.m_blendApply = GUILayout.Toggle(bmg.m_blendApply, "Blend");
            bmg.m_blackDisplay = GUILayout.Toggle(bmg.m_blackDisplay, "Black");

            // ******** Switch between main display and secondary display as the camera target ************

            bool debugMode;
            // A generator seen for the first time starts outside debug mode.
            if (!m_debugModeByBlendMaskGen.TryGetValue(bmg, out debugMode))
            {
                m_debugModeByBlendMaskGen[bmg] = false;
                debugMode = false;
            }

            bool newDebugMode = GUILayout.Toggle(debugMode, "MainDisplay");
            if (debugMode != newDebugMode)
            {
                // Debug view: the camera renders to display 0 in a quarter-size viewport on the
                // right half, stacked by index. Example: i = 0 gives the lower-right quarter, i =
                // 1 the upper-right.
                if (newDebugMode == true)
                {
                    bmg.gameObject.GetComponent<Camera>().targetDisplay = 0;
                    bmg.gameObject.GetComponent<Camera>().rect = new Rect(0.5f, 0.5f * i, 0.5f, 0.5f);
                }
                else
                {
                    // Leaving debug mode sends the camera back to its own full-screen display, one
                    // above its index; for example i = 0 uses display 1.
                    bmg.gameObject.GetComponent<Camera>().targetDisplay = i + 1;
                    bmg.gameObject.GetComponent<Camera>().rect = new Rect(0, 0, 1, 1);
                }

                m_debugModeByBlendMaskGen[bmg] = newDebugMode;
            }

            GUILayout.EndHorizontal();

            // Gain edits the generator's cutoff value; the text field and then the slider are
            // applied in the same pass, and either one marks a change.
            GUILayout.BeginHorizontal();


            // ******** Gain ***********

            float newValue = valueModifier(bmg.name, "Gain", bmg.m_blendCutoffValue, m_translationStep, loadSettings);
            if (newValue != bmg.m_blendCutoffValue)
            {
                bmg.m_blendCutoffValue = newValue;
                changed = true;
            }

            // The slider spans 1 to 5, while the text field and buttons above can set values
            // outside that range.
            newValue = GUILayout.HorizontalSlider(bmg.m_blendCutoffValue, 1f, 5f);
            if (newValue != bmg.m_blendCutoffValue)
            {
                bmg.m_blendCutoffValue = newValue;
                changed = true;
            }

            GUILayout.EndHorizontal();

            // Threshold edits the blend mask size, with a slider spanning 0 to 1.
            GUILayout.BeginHorizontal();
            // *********** Blend mask size *************
            newValue = valueModifier(bmg.name, "Threshold", bmg.m_blendMaskSize, m_translationStep, loadSettings);
            if (newValue != bmg.m_blendMaskSize)
            {
                bmg.m_blendMaskSize = newValue;
                changed = true;
            }

            newValue = GUILayout.HorizontalSlider(bmg.m_blendMaskSize, 0f, 1f);
            if (newValue != bmg.m_blendMaskSize)
            {
                bmg.m_blendMaskSize = newValue;
                changed = true;
            }

            GUILayout.EndHorizontal();


            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            // These two are written straight back and do not mark a change.
            bmg.m_blendLightIntensity = valueModifier(bmg.name, "Light Intensity", bmg.m_blendLightIntensity, m_translationStep, loadSettings);

            bmg.m_blendCamFovToSpotFov = valueModifier(bmg.name, "Cam to Spot Fov", bmg.m_blendCamFovToSpotFov, m_translationStep, loadSettings);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();


            // Relies on the index pairing built in Start.
            QuareRixClient spc = m_SPClient[i];

            GUILayout.BeginVertical();

            GUILayout.BeginHorizontal();
            // All ten client values are read into locals and written back together below; on a
            // load pass each local holds the client's current value, so the write-back leaves the
            // client as it is.
            float tR = valueModifier(bmg.name, "tR", spc.m_positionShift.x, m_translationStep, loadSettings);
            float tG = valueModifier(bmg.name, "tG", spc.m_positionShift.y, m_translationStep, loadSettings);
            float tB = valueModifier(bmg.name, "tB", spc.m_positionShift.z, m_translationStep, loadSettings);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            float rR = valueModifier(bmg.name, "rR", spc.m_rotationShift.x, m_rotationStep, loadSettings);
            float rG = valueModifier(bmg.name, "rG", spc.m_rotationShift.y, m_rotationStep, loadSettings);
            float rB = valueModifier(bmg.name, "rB", spc.m_rotationShift.z, m_rotationStep, loadSettings);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            float lRx = valueModifier(bmg.name, "lrX", spc.m_localRotationShift.x, m_rotationStep, loadSettings);
            float lRy = valueModifier(bmg.name, "lrY", spc.m_localRotationShift.y, m_rotationStep, loadSettings);
            float lRz = valueModifier(bmg.name, "lrZ", spc.m_localRotationShift.z, m_rotationStep, loadSettings);
            GUILayout.EndHorizontal();

            // 3d only
            GUILayout.BeginHorizontal();
            float dz = valueModifier(bmg.name, "local Z", spc.m_distanceShift, m_translationStep, loadSettings);
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();

            spc.m_positionShift.x = tR;
            spc.m_positionShift.y = tG;
            spc.m_positionShift.z = tB;

            spc.m_rotationShift.x = rR;
            spc.m_rotationShift.y = rG;
            spc.m_rotationShift.z = rB;

            spc.m_localRotationShift.x = lRx;
            spc.m_localRotationShift.y = lRy;
            spc.m_localRotationShift.z = lRz;

            spc.m_distanceShift = dz;

        }

        GUILayout.EndVertical();

        GUILayout.BeginHorizontal();

        if (GUILayout.Button("Compute Blend Masks"))
        {
            changed = true;
        }

        // Any single change recomputes every generator, not only the edited one.
        if (changed)
        {
            foreach (var bmg in m_blendMaskGenerator)
                bmg.ComputeBlendMask();
        }

        if (GUILayout.Button("Save Blend Masks"))
        {
            foreach (var bmg in m_blendMaskGenerator)
            {
                // Mask files are keyed by scene name, so each scene keeps its own set; before any
                // scene is picked the generator's own name is used.
                if (CurrentScene != null && CurrentScene.Scene != null)
                {
                    bmg.m_screenshotName = CurrentScene.Scene.name;
                }
                bmg.SaveCurrentBlendMask();
            }
        }

        // Uses the same scene-name key as Save Blend Masks, so each scene reloads its own set.
        if (GUILayout.Button("Load Blend Masks"))
        {
            foreach (var bmg in m_blendMaskGenerator)
            {
                if (CurrentScene != null && CurrentScene.Scene != null)
                {
                    bmg.m_screenshotName = CurrentScene.Scene.name;
                }
                bmg.LoadBlendMask();
            }
        }

        GUILayout.EndHorizontal();


        // The scene root's own transform is what the Bottle Shift fields move: its world position
        // and Euler angles are edited here and saved as BottleShift values.
        if (CurrentScene != null && CurrentScene.Scene != null)
        {
            // we have to identify the bottle 
            Transform bottle = CurrentScene.Scene.transform;

            GUILayout.Label("---- Bottle Shift ----");
            GUILayout.BeginVertical();

            GUILayout.BeginHorizontal();
            float x = valueModifier("---- Bottle Shift ----", "X", bottle.position.x, m_translationStep, loadSettings);
            float y = valueModifier("---- Bottle Shift ----", "Y", bottle.position.y, m_translationStep, loadSettings);
            float z = valueModifier("---- Bottle Shift ----", "Z", bottle.position.z, m_translationStep, loadSettings);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // Angles are read from eulerAngles on every pass, so they show in Unity's 0-to-360
            // form; for example -10 comes back as 350.
            float bR = valueModifier("---- Bottle Shift ----", "R", bottle.eulerAngles.x, m_rotationStep, loadSettings);
            float bG = valueModifier("---- Bottle Shift ----", "G", bottle.eulerAngles.y, m_rotationStep, loadSettings);
            float bB = valueModifier("---- Bottle Shift ----", "B", bottle.eulerAngles.z, m_rotationStep, loadSettings);
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();

            bottle.position = new Vector3(x, y, z);
            bottle.rotation = Quaternion.Euler(bR, bG, bB);


            GUILayout.Label("---- Main Camera ----");

            // The first enabled camera tagged MainCamera is looked up on every pass; without one
            // this section is skipped.
            var mainCam = Camera.allCameras.FirstOrDefault(c => c.tag == "MainCamera");

            if (mainCam != null)
            {

                Transform mainCamera = mainCam.transform;

                GUILayout.BeginVertical();

                GUILayout.BeginHorizontal();
                float mX = valueModifier("---- Main Camera ----", "X", mainCamera.position.x, m_translationStep, loadSettings);
                float mY = valueModifier("---- Main Camera ----", "Y", mainCamera.position.y, m_translationStep, loadSettings);
                float mZ = valueModifier("---- Main Camera ----", "Z", mainCamera.position.z, m_translationStep, loadSettings);
                GUILayout.EndHorizontal();

                GUILayout.EndVertical();

                mainCamera.position = new Vector3(mX, mY, mZ);
            }


            if (m_hardMasksController != null)
            {

                Transform rightMask = m_hardMasksController.m_rightMask;
                Transform leftMask = m_hardMasksController.m_leftMask;

                GUILayout.Label("---- Camera Masks ----");

                GUILayout.BeginVertical();

                GUILayout.BeginHorizontal();
                // Only each mask's X coordinate is edited; Y and Z are kept.
                float rM = valueModifier("---- Camera Masks ----", "R X", rightMask.position.x, m_translationStep, loadSettings);
                float lM = valueModifier("---- Camera Masks ----", "L X", leftMask.position.x, m_translationStep, loadSettings);
                GUILayout.EndHorizontal();


                GUILayout.EndVertical();

                rightMask.position = new Vector3(rM, rightMask.position.y, rightMask.position.z);
                leftMask.position = new Vector3(lM, leftMask.position.y, leftMask.position.z);

            }

            GUILayout.Label("---- Scene ----");
            GUILayout.BeginHorizontal();

            // One toggle per direct child of the scene root sets that child's active state; these
            // states are not part of the settings file.
            for (int i = 0; i < CurrentScene.Scene.transform.childCount; ++i)
            {
                Transform child = CurrentScene.Scene.transform.GetChild(i);
                child.gameObject.SetActive(GUILayout.Toggle(child.gameObject.activeSelf, child.gameObject.name));
            }

            GUILayout.EndHorizontal();

        }

        if (m_reflectionProbe != null)
            m_reflectionProbe.enabled = GUILayout.Toggle(m_reflectionProbe.enabled, "ReflectionProbe");

        GUILayout.BeginVertical();

        GUILayout.BeginHorizontal();
        // The step sizes are themselves stepped by 0.0001 and are saved with the scene settings.
        m_translationStep = valueModifier("Translation", "tStep", m_translationStep, 0.0001f, loadSettings);
        m_rotationStep = valueModifier("Rotation", "rStep", m_rotationStep, 0.0001f, loadSettings);
        GUILayout.EndHorizontal();

        GUILayout.EndVertical();

        GUILayout.BeginVertical();

        var currentSceneName = string.Empty;
        if (CurrentScene != null && CurrentScene.Scene != null)
        {
            currentSceneName = CurrentScene.Scene.name;
        }
        GUILayout.Label(string.Format("Current Scene: {0}", currentSceneName));
        GUILayout.BeginHorizontal();
        foreach (var sceneInfo in m_scenes)
        {
            var script = sceneInfo.Scene;
            bool sceneIsOn = CurrentScene == sceneInfo;


            if (GUILayout.Button(script.name))
            {
                if (!sceneIsOn)
                {
                    // LoadScene has changed CurrentScene and loaded new values, so the open layout
                    // groups are closed and the pass ends before any remaining control acts on the
                    // new scene.
                    LoadScene(script.name);
                    GUILayout.EndHorizontal();
                    GUILayout.EndVertical();
                    return; // early out, so GUI controls are not affected when changing scenes
                }
            }
        }
        GUILayout.EndHorizontal();

        GUILayout.EndVertical();

        // Writes to CurrentSettingsDefaultFilename, the same file that scene switches load from.
        if (GUILayout.Button("Save current scene settings"))
        {
            saveCurrentSceneSettings();
        }

        if (GUILayout.Button("Quit"))
        {
            Application.Quit();
        }
    }
    #endregion

    #region Unity_Func

    /// <summary>
    /// Runs before Start and any GUI pass, so the flags and scene list are ready first. Without
    /// -multidisplay the object deactivates itself, which also stops OnGUI and LateUpdate on this
    /// component.
    /// </summary>
    void OnEnable()
    {
        string[] args = Environment.GetCommandLineArgs();
        if (args.Contains("-multidisplay"))
        {
            gameObject.SetActive(true);
            // In multi-display mode the main camera's QuareRixClient is disabled and its
            // background is set to a fixed colour.
            var mainCam = Camera.allCameras.FirstOrDefault(c => c.tag == "MainCamera");
            if (mainCam != null)
            {
                var spc = mainCam.GetComponent<QuareRixClient>();
                if (spc != null)
                {
                    spc.enabled = false;
                }
                mainCam.backgroundColor = new Color(49f / 255f, 77f / 255f, 121f / 255f);
            }
        }
        else
        {
            this.gameObject.SetActive(false);
            if (Screen.fullScreen)
                Cursor.visible = false;
        }

        if (args.Contains("-calibrationGUI"))
            m_showGUI = true;
        if (args.Contains("-blendFromFile"))
            m_loadBlendFileMode = true;  // For loading a blend file! ONLY.  Will eliminate expensive trial and error calibration.
        if (args.Contains("-settings"))
        {
            // Every "-settings" followed by a value is scanned, so the last one wins; a trailing
            // "-settings" with no value is ignored.
            for (int i = 0; i < args.Length; ++i)
            {
                if (args[i] == "-settings" && i + 1 < args.Length)
                {
                    m_settingsFilenameSuffix = args[i + 1];
                }
            }
        }
        m_scenes = new List<SceneInfo>();
        // Iterating a Transform yields only its direct children.
        foreach (Transform sceneTransform in m_sceneContainer.transform)
        {
            var sceneInfo = new SceneInfo()
            {
                Scene = sceneTransform,
                SettingsLoaded = false
            };
            m_scenes.Add(sceneInfo);
        }
        // All scenes start inactive, and none is current until LoadScene is called.
        foreach (var si in m_scenes)
        {
            si.Scene.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Collects each generator's blend settings and its paired client's shifts, plus the scene root
    /// pose, main camera position, mask X positions and step sizes, into a SceneObject. It
    /// serializes that as UTF-8 XML, replacing any existing file. Nothing is written when there is
    /// no current scene or no file name.
    /// </summary>
    public void saveCurrentSceneSettings(string _fileName = null)
    {
        if (string.IsNullOrEmpty(_fileName) && CurrentScene != null && CurrentScene.Scene != null)
        {
            _fileName = CurrentSettingsDefaultFilename;
        }

        var cameras = new List<CameraObject>();
        // Index i must pair generator and client as set up in Start.
        for (int i = 0; i < m_blendMaskGenerator.Count; i++)
        {
            var bmg = m_blendMaskGenerator[i];
            var spc = m_SPClient[i];

            cameras.Add
                (
                     new CameraObject()
                     {
                         CameraName = bmg.name,
                         BlendApply = bmg.m_blendApply,
                         BlendGain = bmg.m_blendCutoffValue,
                         BlendThreshold = bmg.m_blendMaskSize,
                         LightIntensity = bmg.m_blendLightIntensity,
                         CamToSpotFov = bmg.m_blendCamFovToSpotFov,
                         Tx = spc.m_positionShift.x,
                         Ty = spc.m_positionShift.y,
                         Tz = spc.m_positionShift.z,
                         Rx = spc.m_rotationShift.x,
                         Ry = spc.m_rotationShift.y,
                         Rz = spc.m_rotationShift.z,
                         LRx = spc.m_localRotationShift.x,
                         LRy = spc.m_localRotationShift.y,
                         LRz = spc.m_localRotationShift.z,
                         Dz = spc.m_distanceShift
                     }
                );
        }

        if (CurrentScene != null && CurrentScene.Scene != null)
        {
            // Zero is stored for the main camera and for each mask that cannot be found, and
            // loading later applies those zeros.
            float mainCamTransformX = 0.0f;
            float mainCamTransformY = 0.0f;
            float mainCamTransformZ = 0.0f;
            var mainCam = Camera.allCameras.FirstOrDefault(c => c.tag == "MainCamera");
            if (mainCam != null)
            {
                mainCamTransformX = mainCam.transform.position.x;
                mainCamTransformY = mainCam.transform.position.y;
                mainCamTransformZ = mainCam.transform.position.z;
            }

            float rightMaskPos = 0.0f;
            if (m_hardMasksController != null && m_hardMasksController.m_rightMask != null)
            {
                rightMaskPos = m_hardMasksController.m_rightMask.position.x;
            }

            float leftMaskPos = 0.0f;
            if (m_hardMasksController != null && m_hardMasksController.m_leftMask != null)
            {
                leftMaskPos = m_hardMasksController.m_leftMask.position.x;
            }

            var scene = new SceneObject
            {
                SceneName = CurrentScene.Scene.name,
                Cameras = cameras,
                BottleShiftX = CurrentScene.Scene.transform.position.x,
                BottleShiftY = CurrentScene.Scene.transform.position.y,
                BottleShiftZ = CurrentScene.Scene.transform.position.z,
                BottleShiftR = CurrentScene.Scene.transform.rotation.eulerAngles.x,
                BottleShiftG = CurrentScene.Scene.transform.rotation.eulerAngles.y,
                BottleShiftB = CurrentScene.Scene.transform.rotation.eulerAngles.z,

                MainCameraTransformX = mainCamTransformX,
                MainCameraTransformY = mainCamTransformY,
                MainCameraTransformZ = mainCamTransformZ,

                LeftMaskPos = leftMaskPos,
                RightMaskPos = rightMaskPos,

                RotationStep = m_rotationStep,
                TranslationStep = m_translationStep
            };

            if (!string.IsNullOrEmpty(_fileName))
            {
                var serializer = new XmlSerializer(typeof(SceneObject));
                using (var sw = new StreamWriter(_fileName, false, Encoding.GetEncoding("UTF-8")))
                {
                    serializer.Serialize(sw, scene);
                }
            }
        }
    }

    /// <summary>
    /// Reads the XML file, defaulting to CurrentSettingsDefaultFilename, and applies it only if its
    /// SceneName matches the current scene; otherwise it logs and changes nothing. Cameras are
    /// matched by name, so entries for absent cameras are ignored and cameras without an entry keep
    /// their values.
    /// </summary>
    public void loadCurrentSceneSettings(string _fileName = null)
    {
        if (string.IsNullOrEmpty(_fileName) && CurrentScene != null)
        {
            _fileName = CurrentSettingsDefaultFilename;
        }

        Debug.Log("loadCurrentSceneSettings from file: " + _fileName);

        var scene = new SceneObject();
        // A missing file logs an error and returns before any value is touched.
        if (File.Exists(_fileName))
        {
            var serializer = new XmlSerializer(typeof(SceneObject));
            // DTD processing is prohibited and no resolver is set, so the reader does not process
            // DTDs or fetch external resources while reading the file.
            using (var sr = new StreamReader(_fileName, Encoding.GetEncoding("UTF-8")))
            using (var xr = XmlReader.Create(sr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                scene = (SceneObject)serializer.Deserialize(xr);
            }
        }
        else
        {
            Debug.LogError("Could not load settings: Current file name is null!!");
            return;
        }

        if (CurrentScene == null || CurrentScene.Scene == null)
        {
            Debug.LogError("Could not load settings: Current scene is null!!");
            return;
        }
        if (scene.SceneName != CurrentScene.Scene.name)
        {
            Debug.LogError(string.Format("Could not load settings: Scene names do not match: {0} and {1}", scene.SceneName, CurrentScene.Scene.name));
            return;
        }

        for (int i = 0; i < m_blendMaskGenerator.Count; i++)
        {
            var bmg = m_blendMaskGenerator[i];
            var spc = m_SPClient[i];

            // If several entries share a camera's name, the last one applies.
            foreach (var co in scene.Cameras)
            {
                if (bmg.name == co.CameraName)
                {
                    bmg.m_blendApply = co.BlendApply;
                    bmg.m_blendCutoffValue = co.BlendGain;
                    bmg.m_blendMaskSize = co.BlendThreshold;
                    bmg.m_blendLightIntensity = co.LightIntensity;
                    bmg.m_blendCamFovToSpotFov = co.CamToSpotFov;

                    spc.m_positionShift.x = co.Tx;
                    spc.m_positionShift.y = co.Ty;
                    spc.m_positionShift.z = co.Tz;

                    spc.m_rotationShift.x = co.Rx;
                    spc.m_rotationShift.y = co.Ry;
                    spc.m_rotationShift.z = co.Rz;

                    spc.m_localRotationShift.x = co.LRx;
                    spc.m_localRotationShift.y = co.LRy;
                    spc.m_localRotationShift.z = co.LRz;
                    spc.m_distanceShift = co.Dz;
                }
            }
        }

        if (CurrentScene != null && CurrentScene.Scene != null)
        {
            CurrentScene.Scene.transform.position = new Vector3(scene.BottleShiftX, scene.BottleShiftY, scene.BottleShiftZ);
            CurrentScene.Scene.transform.rotation = Quaternion.Euler(scene.BottleShiftR, scene.BottleShiftG, scene.BottleShiftB);

            var mainCam = Camera.allCameras.FirstOrDefault(c => c.tag == "MainCamera");
            if (mainCam != null)
            {
                mainCam.transform.position = new Vector3(scene.MainCameraTransformX, scene.MainCameraTransformY, scene.MainCameraTransformZ);
            }

            if (m_hardMasksController != null && m_hardMasksController.m_rightMask != null)
            {
                var maskPos = m_hardMasksController.m_rightMask.position;
                m_hardMasksController.m_rightMask.position = new Vector3(scene.RightMaskPos, maskPos.y, maskPos.z);
            }

            if (m_hardMasksController != null && m_hardMasksController.m_leftMask != null)
            {
                var maskPos = m_hardMasksController.m_leftMask.position;
                m_hardMasksController.m_leftMask.position = new Vector3(scene.LeftMaskPos, maskPos.y, maskPos.z);
            }

            // Step sizes come from the file too, so the +/- increments change with the loaded
            // scene.
            m_rotationStep = scene.RotationStep;
            m_translationStep = scene.TranslationStep;

            // Marks the scene as restored, which hides the Restore button in OnGUI.
            CurrentScene.SettingsLoaded = true;
        }
    }

    /// <summary>
    /// Sees only the cameras enabled at this point; cameras created or enabled later are not
    /// collected.
    /// </summary>
    void Start()
    {
        // *******  Find all camera and main camera *********

        m_blendMaskGenerator.Clear();   // On start, the list should be clear.

        foreach (Camera cam in Camera.allCameras)
        {
            BlendMaskGenerator bmg = cam.GetComponentInChildren<BlendMaskGenerator>();
            if (bmg != null)
            {
                m_blendMaskGenerator.Add(bmg);

                // A QuareRixClient is added only when found, which keeps indices aligned only if
                // every blend camera has one.
                QuareRixClient spc = cam.GetComponentInChildren<QuareRixClient>();
                if (spc != null)
                {
                    m_SPClient.Add(spc);
                }
            }
        }

        // ******* Find only the mask controller *******
        m_hardMasksController = FindObjectOfType<HardMasksController>();
    }

    /// <summary>
    /// Saves the current scene to its auto-save file when the component is destroyed, such as on
    /// quit; the default settings file is left untouched.
    /// </summary>
    void OnDestroy()
    {

        string autoSaveFileName = null;
        if (CurrentScene != null && CurrentScene.Scene != null)
        {
            autoSaveFileName = CurrentScene.Scene.name + " Settings (Auto Save).xml";
            saveCurrentSceneSettings(autoSaveFileName);
        }
    }


    /// <summary>
    /// Drives the mask refresh after a scene switch: masks are computed right away, then after two
    /// seconds of frame time they are loaded from file or computed again. Example: at 60 frames per
    /// second the second step fires about 120 frames later.
    /// </summary>
    void LateUpdate()
    {

        if (m_blendUpdate)
        {
            m_blendUpdate = false;
            m_blendReapplyTime = 2f;

            foreach (var bmg in m_blendMaskGenerator)
                bmg.ComputeBlendMask();
        }

        if (m_blendReapplyTime >= 0)
        {
            m_blendReapplyTime -= Time.deltaTime;

            if (m_blendReapplyTime <= 0)
            {
                // The mask files are keyed by the current scene's name, as with the Load Blend
                // Masks button.
                if (m_loadBlendFileMode)
                {
                    foreach (var bmg in m_blendMaskGenerator)
                    {
                        bmg.m_screenshotName = CurrentScene.Scene.name;
                        bmg.LoadBlendMask();
                    }
                }
                else
                {
                    foreach (var bmg in m_blendMaskGenerator)
                        bmg.ComputeBlendMask();
                }

            }
        }
    }

    #endregion

    /// <summary>
    /// Pairs a scene root with whether its settings have been restored since it last became
    /// current.
    /// </summary>
    private class SceneInfo
    {
        /// <summary>
        /// The container child's Transform, stored as a Component; its name keys both settings
        /// files and mask files.
        /// </summary>
        public Component Scene
        {
            get;
            set;
        }

        public bool SettingsLoaded
        {
            get;
            set;
        }
    }
}
