using System.Collections.Generic;
using System.Linq;
using QuareRix.Base.Scripts;
using QuareRix.Base.Scripts.MetaMotion;
using QuareRix.PVS;
using QuareRix.Test.Scripts;
using UnityEngine.EventSystems;
using UnityEngine.PostProcessing;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.StandIn;

/// <summary>
/// The scenes, built in code from the project's components with the inspector values the jobs need
/// (shared with the tests).
/// </summary>
public static class Scenes
{
    /// <summary>
    /// Inspector values of the ports; EXAMPLE_HTTP_PORT and EXAMPLE_TRACKING_PORT point them elsewhere.
    /// </summary>
    public static int HttpPort = Setting("EXAMPLE_HTTP_PORT", 8080);
    public static int TrackingPort = Setting("EXAMPLE_TRACKING_PORT", 1717);
    public static int BrandingPort = Setting("EXAMPLE_BRANDING_PORT", 6969);
    public static int SensorPort = Setting("EXAMPLE_SENSOR_PORT", 5555);
    public static int CraftPadPort = Setting("EXAMPLE_CRAFTPAD_PORT", 8001);

    /// <summary>
    /// What the host does once the scene has run its first frame (the editor-side caller's part).
    /// </summary>
    public static System.Action AfterFirstFrame;

    private static int Setting(string _name, int _default)
    {
        return int.TryParse(System.Environment.GetEnvironmentVariable(_name), out int lValue) ? lValue : _default;
    }

    public static void Register()
    {
        Player.RegisterScene("installation", Installation);
        Player.RegisterScene("product", Product);
        Player.RegisterScene("showroom", Showroom);
        Player.RegisterScene("readers", Readers);
        Player.RegisterScene("pvs", Pvs);
        Player.RegisterScene("bottle product", BottleProduct);
        Player.RegisterScene("empty product", () => new GameObject("Nothing"));
        Player.RegisterScene("views", Views);
        Player.RegisterScene("calibration", Calibration);
        Player.RegisterScene("show", Show);
        Player.RegisterScene("webcam", WebCam);
        Player.RegisterScene("demo", Demo);
        Player.RegisterScene("dice", Dice);
        Player.RegisterScene("wall", () => Wall(false));
        Player.RegisterScene("wall replay", () => Wall(true));
        Player.RegisterScene("wraps", Wraps);
        Player.RegisterScene("legacy", Legacy);
        Player.RegisterScene("settings", Settings);
        Player.RegisterScene("scenes", UnityScenes);
        Player.RegisterScene("EmptyScene", () => { });
        Player.RegisterScene("Scene A", () => new GameObject("A"));
        Player.RegisterScene("Scene B", () => new GameObject("B"));
    }

    /// <summary>
    /// Keys, HTTP commands (port 8080, base URL "app"), a projector camera posed by the tracking
    /// server (127.0.0.1:1717), an RFID reader (or its TCP stand-in on port 23451; the screen goes
    /// black 2 s after a tag is lost), the timelapse test (-test [timeScale]) and the object
    /// manager: 'n' steps through a
    /// cube (tag "cube", plate 1; its lid is calibrated apart after Ctrl+F8), a sphere (tag
    /// "sphere", plate 2) and the bottle of the additive scene "product" (tag "bottle", plate 3).
    /// </summary>
    public static void Installation()
    {
        new GameObject("EventManager").AddComponent<EventManagerObject>();
        new GameObject("Keyboard").AddComponent<KeyInputTrigger>();
        var lHttp = new GameObject("Http").AddComponent<HttpCommandListenerTrigger>();
        lHttp.m_baseURL = "app";
        lHttp.m_port = HttpPort;

        TrackedCamera("Projector");

        new GameObject("Timelapse").AddComponent<TimelapseTest>();
        var lReader = new GameObject("RFID").AddComponent<PhidgetsRFIDManagerTrigger>();
        lReader.m_enableBlackScreen = true;
        lReader.m_blackScreenDelay = 2f;

        var lManager = new GameObject("Objects").AddComponent<ObjectManagerTriggerAction>();
        GameObject lCube = Child(lManager.transform, "Cube");
        var lCalibration = lCube.AddComponent<SubmeshPositionManagerAction>();
        var lLid = Child(lCube.transform, "Lid").AddComponent<SubmeshPositionManagerAction>();
        lCalibration.m_shiftXTag = "Cube 1";
        lLid.m_shiftXTag = "Lid";
        lCalibration.m_possibleTags = new System.Collections.Generic.List<string> { "Cube 1", "Lid" };
        lLid.m_possibleTags = lCalibration.m_possibleTags;
        lManager.m_objectByTag = new[]
        {
            new ObjectManagerBaseTriggerAction.TagObject { m_tag = "cube", m_plate = 1, m_object = lCube },
            new ObjectManagerBaseTriggerAction.TagObject { m_tag = "sphere", m_plate = 2, m_object = Child(lManager.transform, "Sphere") },
            new ObjectManagerBaseTriggerAction.TagObject { m_tag = "bottle", m_plate = 3, m_sceneName = "product", m_objectPath = "Product/Bottle" },
        };
    }

    /// <summary>
    /// Loaded additively by the object manager.
    /// </summary>
    public static void Product()
    {
        Child(new GameObject("Product").transform, "Bottle");
    }

    /// <summary>
    /// A product whose parts (Cap, Body, Label) change material on HTTP commands (port 8080, base
    /// URL "app", for example /app/Mat/Cap/Gold), a branding image server on TCP port 6969 for the
    /// label, the clock and a looping video screen that 'p' pauses.
    /// </summary>
    public static void Showroom()
    {
        new GameObject("EventManager").AddComponent<EventManagerObject>();
        new GameObject("Keyboard").AddComponent<KeyInputTrigger>();
        var lHttp = new GameObject("Http").AddComponent<HttpCommandListenerTrigger>();
        lHttp.m_baseURL = "app";
        lHttp.m_port = HttpPort;

        var lProduct = new GameObject("Product");
        lProduct.AddComponent<ChangeMaterialAction>();
        var lDefinitions = lProduct.AddComponent<MaterialDefinitions>();
        foreach (var lColor in new[] { ("Silver", Color.white), ("Gold", new Color(1f, 0.8f, 0.2f)), ("Black", Color.black), ("color", Color.white) })
        {
            lDefinitions.m_materials.Add(new MaterialDefinitions.NamedMaterial { m_name = lColor.Item1, m_material = PartMaterial(lColor.Item1, lColor.Item2) });
        }
        lDefinitions.m_videoClips = new List<MaterialDefinitions.TransitionVideoClip>
        {
            new MaterialDefinitions.TransitionVideoClip { m_name = "Wipe", m_videoClip = Player.CreateVideoClip("Wipe", 30, 30) },
        };
        Part(lProduct.transform, "Cap", "Silver");
        Part(lProduct.transform, "Body", "Silver");
        Part(lProduct.transform, "Label", "Silver").sharedMaterial.SetTexture("_Branding_texture", null);

        var lBranding = new GameObject("Branding").AddComponent<HttpBrandingTextureCreator>();
        lBranding.m_port = BrandingPort;
        lBranding.m_textureBrandingParts = new[] { GameObject.Find("Product/Label") };

        new GameObject("Clock").AddComponent<DateTimeManagerTrigger>();

        Part(new GameObject("Videos").transform, "Screen", "Black").gameObject.AddComponent<VideoPlayer>().clip = Player.CreateVideoClip("Intro", 300, 30);
        GameObject.Find("Videos/Screen").GetComponent<VideoPlayer>().isLooping = true;
        GameObject.Find("Videos").AddComponent<VideoPlayerManager>();
    }

    /// <summary>
    /// Two RFID readers (serials 1000 and 1001, device ids 1 and 2, or as RFIDDevices.json says)
    /// switched round robin, their tags joined ("A§B") to pick an object; a magnet switch on input 0
    /// of an InterfaceKit (serial 2000) sends "magnet-on"/"magnet-off"; that tag, or the key 'b',
    /// runs ./hello.sh.
    /// </summary>
    public static void Readers()
    {
        new GameObject("EventManager").AddComponent<EventManagerObject>();
        new GameObject("Keyboard").AddComponent<KeyInputTrigger>();

        var lReaders = new GameObject("Readers").AddComponent<MultipleRFIDManagerTriggerAction>();
        lReaders.m_configFileName = "RFIDDevices.json";
        lReaders.m_loadDevicesFromJson = true;
        lReaders.m_devices = new[]
        {
            new MultipleRFIDManagerTriggerAction.DeviceDefinition { m_RFIDDevice = Child(lReaders.transform, "Reader0").AddComponent<MultipleRFIDSingleDeviceTrigger>(), m_serialNumber = 1000, m_deviceId = 1 },
            new MultipleRFIDManagerTriggerAction.DeviceDefinition { m_RFIDDevice = Child(lReaders.transform, "Reader1").AddComponent<MultipleRFIDSingleDeviceTrigger>(), m_serialNumber = 1001, m_deviceId = 2 },
        };

        new GameObject("Joiner").AddComponent<RFIDDevicesManagerTriggerAction>().m_RFIDReaders = new[]
        {
            new RFIDDevicesManagerTriggerAction.RFIDDevice { m_propertyFriendlyName = "left", m_deviceId = 1 },
            new RFIDDevicesManagerTriggerAction.RFIDDevice { m_propertyFriendlyName = "right", m_deviceId = 2 },
        };

        var lManager = new GameObject("Objects").AddComponent<ObjectManagerTriggerAction>();
        lManager.m_usePlates = false;
        lManager.m_RFIDReaders = new[] { new ObjectManagerBaseTriggerAction.RFIDDevice { m_propertyFriendlyName = "joined", m_deviceId = 0 } };
        lManager.m_objectByTag = new[]
        {
            new ObjectManagerBaseTriggerAction.TagObject { m_tag = "Swatch_gent_df_01§Swatch_gent_c_01", m_object = Child(lManager.transform, "Pair") },
            new ObjectManagerBaseTriggerAction.TagObject { m_tag = "Swatch_gent_df_01§000000", m_object = Child(lManager.transform, "Left") },
        };

        var lMagnet = new GameObject("Magnet").AddComponent<PhidgetsInterfaceKitTrigger>();
        lMagnet.m_serialNumber = 2000;
        lMagnet.m_deviceId = 3;
        lMagnet.m_tagStates = new[] { true, false }.Select(s => new PhidgetsInterfaceKitTrigger.TagState
        {
            m_tag = s ? "magnet-on" : "magnet-off",
            m_digiInOutState = new PhidgetsInterfaceKitTrigger.DigitalInOutState { m_index = 0, m_state = s, m_sourceType = PhidgetsInterfaceKitTrigger.DigitalInOutState.SourceType.DigitalInput },
        }).ToArray();

        var lBatch = new GameObject("Batch").AddComponent<RunBatchFileAction>();
        lBatch.m_objectTag = "magnet-on";
        lBatch.m_key = 'b';
        lBatch.m_batchFileName = "./hello.sh";
    }

    /// <summary>
    /// Wraps: WrapFileBuilder writes Wraps/&lt;child&gt;.obj for the children of "Library" (the
    /// product's parts with another shape under "A_W01"); the tag "A§B_W01" (from the RFID socket
    /// or --rfid-tag) shows the product with that wrap, once Wraps/A_W01.wrap names the OBJ file.
    /// "Inside" is turned inside out.
    /// </summary>
    public static void Wraps()
    {
        new GameObject("EventManager").AddComponent<EventManagerObject>();
        new GameObject("Keyboard").AddComponent<KeyInputTrigger>();
        new GameObject("RFID").AddComponent<PhidgetsRFIDManagerTrigger>();

        var lLibrary = new GameObject("Library").AddComponent<WrapFileBuilder>();
        lLibrary.m_wrapFolder = "Wraps";
        GameObject lWrap = Child(lLibrary.transform, "A_W01");
        Shape(lWrap.transform, "Cap", 2f);
        Shape(lWrap.transform, "Body", 3f);

        var lManager = new GameObject("Objects").AddComponent<ObjectManagerTriggerAction>();
        lManager.m_usePlates = false;
        GameObject lProduct = Child(lManager.transform, "Product");
        Shape(lProduct.transform, "Cap", 1f);
        Shape(lProduct.transform, "Body", 1f);
        lManager.m_objectByTag = new[] { new ObjectManagerBaseTriggerAction.TagObject { m_tag = "A§B", m_object = lProduct } };

        Shape(new GameObject("Room").transform, "Inside", 10f).AddComponent<ReverseNormals>();
    }

    /// <summary>
    /// A square of the given size facing -z, as a mesh named after its object.
    /// </summary>
    public static GameObject Shape(Transform _parent, string _name, float _size)
    {
        GameObject lObject = Child(_parent, _name);
        lObject.AddComponent<MeshFilter>().sharedMesh = new Mesh
        {
            name = _name,
            vertices = new[] { new Vector3(0, 0, 0), new Vector3(_size, 0, 0), new Vector3(_size, _size, 0), new Vector3(0, _size, 0) },
            uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) },
            normals = Enumerable.Repeat(Vector3.back, 4).ToArray(),
            triangles = new[] { 0, 2, 1, 0, 3, 2 },
        };
        lObject.AddComponent<MeshRenderer>().sharedMaterial = PartMaterial(_name, Color.white);
        return lObject;
    }

    /// <summary>
    /// The older object manager (SceneManagerTriggerAction): tags "cube" and "sphere" (from the RFID
    /// socket, or keys), plates 1 and 2 (from the tracking server, as in Installation) or 'n' pick
    /// the object; x/X.. u/U.. a/A.. nudge it and save PlayerPrefs.xml.
    /// objects.xml, when present, replaces the list.
    /// </summary>
    public static void Legacy()
    {
        new GameObject("EventManager").AddComponent<EventManagerObject>();
        new GameObject("Keyboard").AddComponent<KeyInputTrigger>();
        new GameObject("RFID").AddComponent<PhidgetsRFIDManagerTrigger>();
        TrackedCamera("Projector");
        var lManager = new GameObject("Objects").AddComponent<SceneManagerTriggerAction>();
        lManager.m_objectsFilename = "objects.xml";
        lManager.m_objectByTag = new[]
        {
            new SceneManagerTriggerAction.TagObject { m_tag = "cube", m_plate = 1, m_object = Child(lManager.transform, "Cube") },
            new SceneManagerTriggerAction.TagObject { m_tag = "sphere", m_plate = 2, m_object = Child(lManager.transform, "Sphere") },
        };
    }

    /// <summary>
    /// A component that code cannot name ([Obsolete] as an error), added as a scene loader does,
    /// by type, with its inspector values.
    /// </summary>
    public static Component AddObsolete(GameObject _object, string _typeName, params (string, object)[] _fields)
    {
        System.Type lType = typeof(ObjectManagerTriggerAction).Assembly.GetType(_typeName);
        Component lComponent = _object.AddComponent(lType);
        foreach (var lField in _fields)
        {
            lType.GetField(lField.Item1).SetValue(lComponent, lField.Item2);
        }
        return lComponent;
    }

    /// <summary>
    /// ObjectSettingsManagerAction: x/X.. u/U.. a/A.. nudge the statue and save "settings Settings.xml".
    /// </summary>
    public static void Settings()
    {
        new GameObject("EventManager").AddComponent<EventManagerObject>();
        new GameObject("Keyboard").AddComponent<KeyInputTrigger>();
        AddObsolete(new GameObject("Settings"), "ObjectSettingsManagerAction", ("m_currentObject", new GameObject("Statue")));
    }

    /// <summary>
    /// UnitySceneManagerAction, kept across loads: tag "a" or "b" (RFID socket or --rfid-tag) loads
    /// "Scene A" or "Scene B", another tag "EmptyScene", 'n' the next; scenes.xml replaces the map.
    /// </summary>
    public static void UnityScenes()
    {
        var lManager = new GameObject("Manager");
        lManager.AddComponent<Rotorz.Games.DontDestroyOnLoad>();
        lManager.AddComponent<EventManagerObject>();
        lManager.AddComponent<KeyInputTrigger>();
        lManager.AddComponent<PhidgetsRFIDManagerTrigger>();
        Component lScenes = AddObsolete(lManager, "UnitySceneManagerAction", ("m_scenesFilename", "scenes.xml"));
        System.Type lEntry = lScenes.GetType().GetNestedType("TagScene");
        System.Array lEntries = System.Array.CreateInstance(lEntry, 2);
        foreach (var (lIndex, lScene, lTag) in new[] { (0, "Scene A", "a"), (1, "Scene B", "b") })
        {
            object lValue = System.Activator.CreateInstance(lEntry);
            lEntry.GetField("m_sceneName").SetValue(lValue, lScene);
            lEntry.GetField("m_tag").SetValue(lValue, lTag);
            lEntries.SetValue(lValue, lIndex);
        }
        lScenes.GetType().GetField("m_sceneByTag").SetValue(lScenes, lEntries);
    }

    /// <summary>
    /// A motion sensor (TCP 127.0.0.1:5555, frames "[{...: [w, x, y, z]}]", logged to
    /// quaternions_logged.txt) turns a die whose six faces are Face+X, Face-X, Face+Y, Face-Y,
    /// Face+Z, Face-Z; the up face and the six heading sectors are sent, and the craft pad
    /// (WebSocket ws://127.0.0.1:8001) gets "DiceTag:&lt;tag&gt;" from FaceTags.json, digits "OnTag:&lt;tag&gt;".
    /// </summary>
    public static void Dice()
    {
        new GameObject("EventManager").AddComponent<EventManagerObject>();
        new GameObject("Keyboard").AddComponent<KeyInputTrigger>();
        var lSensor = new GameObject("Sensor");
        GameObject lDice = Child(lSensor.transform, "Dice");
        foreach (var (lName, lNormal) in new[] { ("Face+X", Vector3.right), ("Face-X", Vector3.left), ("Face+Y", Vector3.up), ("Face-Y", Vector3.down), ("Face+Z", Vector3.forward), ("Face-Z", Vector3.back) })
        {
            Child(lDice.transform, lName).AddComponent<MeshFilter>().sharedMesh = new Mesh { name = lName, vertices = new[] { lNormal }, normals = new[] { lNormal } };
        }
        var lClient = lSensor.AddComponent<MetaMotionDiceClient>();
        lClient.m_server = "127.0.0.1";
        lClient.m_port = SensorPort;
        lClient.m_sensor = lSensor;
        lClient.m_dice = lDice;
        lClient.m_log = true;
        lSensor.AddComponent<MetaMotionDiceCraftPadInterface>().m_port = CraftPadPort;
    }

    /// <summary>
    /// The product wall: the product follows the motion sensor (TCP 127.0.0.1:5555); a shake or N
    /// gives its parts the next appearance of Appearances.json ([{"PartDefinitions": [{"MeshName":
    /// "Cap", "MaterialName": "Gold"}, ...]}, ...]); C calibrates. "wall replay" plays
    /// quaternions.txt instead, growing the product in and out, and saves each frame to
    /// generated_files/image_NNNNNN.jpg.
    /// </summary>
    public static void Wall(bool _replay)
    {
        new GameObject("EventManager").AddComponent<EventManagerObject>();
        new GameObject("Keyboard").AddComponent<KeyInputTrigger>();
        var lProduct = new GameObject("Product");
        lProduct.AddComponent<ChangeMaterialAction>();
        var lDefinitions = lProduct.AddComponent<MaterialDefinitions>();
        foreach (var lColor in new[] { ("Silver", Color.white), ("Gold", new Color(1f, 0.8f, 0.2f)), ("Black", Color.black) })
        {
            lDefinitions.m_materials.Add(new MaterialDefinitions.NamedMaterial { m_name = lColor.Item1, m_material = PartMaterial(lColor.Item1, lColor.Item2) });
        }
        Part(lProduct.transform, "Cap", "Silver");
        Part(lProduct.transform, "Body", "Silver");

        var lCamera = new GameObject("Camera").AddComponent<Camera>();
        var lSensor = new GameObject("Sensor");
        var lClient = lSensor.AddComponent<MetaMotionProductWallClient>();
        lClient.m_server = "127.0.0.1";
        lClient.m_port = SensorPort;
        lClient.m_sensor = lSensor;
        lClient.m_object = lProduct;
        lClient.m_mainCamera = lCamera;
        lClient.m_renderTexture = new RenderTexture(64, 48, 24);
        lClient.m_useReplayMode = _replay;
        lClient.m_saveImages = _replay;
        lClient.m_scaleStep = 0.25f;
    }

    /// <summary>
    /// The snapshot server (HttpServer, port 8081 or PVS_PORT): /getConfig, /snap?product=bottle&amp;...
    /// (the product scene "bottle product" is loaded additively), /pauseRender.
    /// </summary>
    public static void Pvs()
    {
        var lServer = new GameObject("Server").AddComponent<HttpServer>();
        lServer.m_sceneByProductName.Add(new HttpServer.SnapshotScene { m_productName = "bottle", m_sceneName = "bottle product" });
        lServer.m_sceneByProductName.Add(new HttpServer.SnapshotScene { m_productName = "empty", m_sceneName = "empty product" });
    }

    /// <summary>
    /// A product whose parts "cap" and "body" have material states, and the SnapTaker with its
    /// render and final cameras (post-processing profiles on both).
    /// </summary>
    public static void BottleProduct()
    {
        var lProduct = new GameObject("Bottle");
        lProduct.AddComponent<PDMProduct>();
        foreach (var (lName, lStates) in new[] { ("cap", new[] { "default", "red", "PartIcon_Grey", "PartIcon_Black" }), ("body", new[] { "default", "gold", "PartIcon_Grey" }) })
        {
            MeshRenderer lRenderer = Part(lProduct.transform, lName == "cap" ? "Cap" : "Body", "default");
            lRenderer.gameObject.AddComponent<PDMPart>().m_name = lName;
            var lDefinitions = lRenderer.gameObject.AddComponent<MaterialDefinitions>();
            foreach (string lState in lStates)
            {
                lDefinitions.m_materials.Add(new MaterialDefinitions.NamedMaterial { m_name = lState, m_material = PartMaterial(lName + " " + lState, Color.white) });
            }
        }

        var lRender = new GameObject("RenderCamera").AddComponent<Camera>();
        lRender.targetTexture = new RenderTexture(2, 2, 24);
        lRender.gameObject.AddComponent<CameraTargetAim>();
        lRender.gameObject.AddComponent<PostProcessingBehaviour>().profile = new PostProcessingProfile();
        var lFinal = new GameObject("FinalCamera").AddComponent<Camera>();
        lFinal.clearFlags = CameraClearFlags.SolidColor;
        lFinal.backgroundColor = new Color(0.2f, 0.4f, 0.6f, 1f);
        lFinal.gameObject.AddComponent<PostProcessingBehaviour>().profile = new PostProcessingProfile();

        var lSnapTaker = new GameObject("SnapTaker").AddComponent<SnapTaker>();
        lSnapTaker.m_configurableObject = lProduct;
        lSnapTaker.m_renderCamera = lRender;
        lSnapTaker.m_finalCamera = lFinal;
    }

    /// <summary>
    /// The animated-views baker: a 4 s clip turns the camera rig once around; the parser, enabled
    /// after its Start as the editor would, writes ProjectSettings/PDMAnimatedViews_Turntable.json
    /// and quits.
    /// </summary>
    public static void Views()
    {
        System.IO.Directory.CreateDirectory("ProjectSettings");
        var lRig = new GameObject("Rig");
        GameObject lCamera = Child(lRig.transform, "Camera");
        lCamera.transform.localPosition = new Vector3(0, 0, -2);
        lCamera.AddComponent<Camera>().fieldOfView = 40f;
        var lProfile = new PostProcessingProfile();
        lProfile.depthOfField.enabled = true;
        lProfile.depthOfField.settings = new DepthOfFieldModel.Settings { focusDistance = 2f, aperture = 5.6f, focalLength = 50f, kernelSize = DepthOfFieldModel.KernelSize.Medium };
        lCamera.AddComponent<PostProcessingBehaviour>().profile = lProfile;

        var lClip = new AnimationClip { name = "Turn" };
        lClip.SetCurve("", typeof(Transform), "localEulerAngles.y", AnimationCurve.Linear(0f, 0f, 4f, 360f));
        var lParser = new GameObject("Parser").AddComponent<AnimationParser>();
        lParser.m_cameraName = "Turntable";
        lParser.m_animationClip = lClip;
        lParser.m_target = lRig;
        lParser.m_cameraTransform = lCamera.transform;
        AfterFirstFrame = () => lParser.enabled = true;
    }

    /// <summary>
    /// Multi-projector calibration (start with -multidisplay -calibrationGUI): three displays, two
    /// projector cameras with blend masks and tracking clients, the main camera, the scenes Lab and
    /// Studio, hard masks, the display mapping (DISPLAY_&lt;i&gt;=&lt;camera&gt;) and the operator
    /// panel; ":click &lt;control&gt;" works it (":dump" lists its controls).
    /// </summary>
    public static void Calibration()
    {
        Player.DisplayCount = 3;
        var lCalibration = new GameObject("Calibration").AddComponent<CalibrationGUI>();
        var lScenes = new GameObject("Scenes");
        lCalibration.m_sceneContainer = lScenes;
        foreach (string lName in new[] { "Lab", "Studio" })
        {
            GameObject lRoot = Child(lScenes.transform, lName);
            lRoot.AddComponent<SceneContentManager>().m_defaultGameObject = Shape(lRoot.transform, "Bottle", 1f);
            Shape(lRoot.transform, "Stand", 2f);
        }
        lCalibration.m_reflectionProbe = new GameObject("Probe").AddComponent<ReflectionProbe>();

        var lWhite = new Material(Shader.Find("Hidden/White")) { name = "White" };
        lWhite.SetFloat("_Gain", 1f);
        lWhite.SetFloat("_Threshold", 0.2f);
        var lCameras = new List<Camera>();
        foreach (string lName in new[] { "MainCamera", "Projector1", "Projector2" })
        {
            var lCamera = TrackedCamera(lName);
            if (lName == "MainCamera")
            {
                lCamera.tag = "MainCamera";
            }
            else
            {
                var lBlend = lCamera.gameObject.AddComponent<BlendMaskGenerator>();
                lBlend.m_whiteMaterial = lWhite;
                lBlend.m_blendEffectShader = Shader.Find("Hidden/BlendEffect");
            }
            lCameras.Add(lCamera);
        }

        var lMasks = new GameObject("Masks").AddComponent<HardMasksController>();
        lMasks.m_rightMask = Child(lMasks.transform, "Right").transform;
        lMasks.m_leftMask = Child(lMasks.transform, "Left").transform;
        new GameObject("Displays").AddComponent<ActivateMultiDisplay>().m_cameras = lCameras;
        Child(new GameObject("Operator").AddComponent<SceneDisabler>().transform, "Help");
        new GameObject("Frames").AddComponent<TargetFPS>().m_targetFrameRate = 30;
    }

    /// <summary>
    /// The video show (VideoPlayerShaderMorphHandler): two screens play 4 s loops; at frame 30 both
    /// pause while the dancer plays "Wave" (1 s; its animation event calls AnimationEnd), at frame
    /// 60 they pause for a 500 ms countdown; each state shows the next of the objects A and B.
    /// </summary>
    public static void Show()
    {
        new GameObject("EventManager").AddComponent<EventManagerObject>();
        var lDancer = new GameObject("Dancer");
        var lAnimator = lDancer.AddComponent<Animator>();
        lDancer.AddComponent<AnimationEndTrigger>();
        var lWave = new AnimationClip { name = "Wave" };
        lWave.SetCurve("", typeof(Transform), "localEulerAngles.z", new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, 30f), new Keyframe(1f, 0f)));
        lWave.AddEvent(new AnimationEvent { time = 1f, functionName = "AnimationEnd" });
        Player.SetAnimatorState(lAnimator, "Wave", lWave);

        var lShow = new GameObject("Show");
        foreach (string lName in new[] { "Screen1", "Screen2" })
        {
            MeshRenderer lScreen = Part(lShow.transform, lName, "Black");
            var lPlayer = lScreen.gameObject.AddComponent<VideoPlayer>();
            lPlayer.clip = Player.CreateVideoClip(lName + " loop", 120, 30);
            lPlayer.isLooping = true;
            lPlayer.targetMaterialRenderer = lScreen;
        }
        var lHandler = lShow.AddComponent<VideoPlayerShaderMorphHandler>();
        lHandler.m_objects = new[] { Child(lShow.transform, "A"), Child(lShow.transform, "B") };
        lHandler.m_videoFrameStates = new[]
        {
            new VideoPlayerShaderMorphHandler.VideoFrameStateInfo { m_frameNumber = 30, m_pause = true, m_animatorGameObject = lDancer, m_animationName = "Wave", m_changeObject = true },
            new VideoPlayerShaderMorphHandler.VideoFrameStateInfo { m_frameNumber = 60, m_pause = true, m_duration = 500, m_changeObject = true },
        };
    }

    /// <summary>
    /// A live webcam (PlayWebCamLiveVideo, after 0.5 s) on the screen's texture, cropped as
    /// WebCaptureSettings.xml says for the device (WebCamSettingsManagerAction, re-read when the file
    /// changes); Ctrl+c switches between the cameras "Front Camera" and "Back Camera".
    /// </summary>
    public static void WebCam()
    {
        Player.WebCamDevices = new[] { "Front Camera", "Back Camera" };
        new GameObject("EventManager").AddComponent<EventManagerObject>();
        new GameObject("Keyboard").AddComponent<KeyInputTrigger>();
        MeshRenderer lScreen = Part(new GameObject("Wall").transform, "Screen", "Black");
        var lLive = lScreen.gameObject.AddComponent<PlayWebCamLiveVideo>();
        lLive.m_textureName = "_MainTex";
        lLive.m_delayBeforePlayback = 0.5f;
        new GameObject("WebCams").AddComponent<WebCamSettingsManagerAction>().m_liveVideoTextures = new[] { lLive };
    }

    /// <summary>
    /// The demo loader: V plays ../video.mp4 and I shows image.jpg on the screen's material; the
    /// pointer (":point Panel", ":point") enters and leaves the UI panel (MouseInputUIBlocker).
    /// </summary>
    public static void Demo()
    {
        MeshRenderer lScreen = Part(new GameObject("Wall").transform, "Screen", "Black");
        new GameObject("Loader").AddComponent<DemoVideoLoader>().m_videoMaterial = lScreen.sharedMaterial;
        new GameObject("Panel").AddComponent<MouseInputUIBlocker>();
        new GameObject("Showcase").AddComponent<DemoBehaviour>();
        new GameObject("Editor").AddComponent<EditorFullscreenBehaviour>();
    }

    /// <summary>
    /// A material of the (missing) product shader, with the properties the code sets.
    /// </summary>
    public static Material PartMaterial(string _name, Color _color)
    {
        var lMaterial = new Material(Shader.Find("QuareRix/ProductPart")) { name = _name, color = _color };
        lMaterial.SetFloat("_AlphaValue", 1f);
        lMaterial.SetTexture("_MainTex", null);
        return lMaterial;
    }

    public static MeshRenderer Part(Transform _parent, string _name, string _material)
    {
        GameObject lPart = Child(_parent, _name);
        lPart.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = _name };
        var lRenderer = lPart.AddComponent<MeshRenderer>();
        lRenderer.sharedMaterial = PartMaterial(_material, Color.white);
        return lRenderer;
    }

    /// <summary>
    /// A camera posed by the tracking server (QuareRixClient on TrackingPort).
    /// </summary>
    public static Camera TrackedCamera(string _name)
    {
        var lCamera = new GameObject(_name).AddComponent<Camera>();
        lCamera.gameObject.AddComponent<QuareRixClient>().m_connectionPort = TrackingPort;
        return lCamera;
    }

    public static GameObject Child(Transform _parent, string _name)
    {
        var lChild = new GameObject(_name);
        lChild.transform.SetParent(_parent, false);
        return lChild;
    }
}
