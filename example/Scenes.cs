using QuareRix.Base.Scripts;
using UnityEngine;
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

    private static int Setting(string _name, int _default)
    {
        return int.TryParse(System.Environment.GetEnvironmentVariable(_name), out int lValue) ? lValue : _default;
    }

    public static void Register()
    {
        Player.RegisterScene("installation", Installation);
        Player.RegisterScene("product", Product);
    }

    /// <summary>
    /// Keys, HTTP commands (port 8080, base URL "app"), a projector camera posed by the tracking
    /// server (127.0.0.1:1717) and the object manager: 'n' steps through a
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

        var lProjector = new GameObject("Projector");
        lProjector.AddComponent<Camera>();
        lProjector.AddComponent<QuareRixClient>().m_connectionPort = TrackingPort;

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

    public static GameObject Child(Transform _parent, string _name)
    {
        var lChild = new GameObject(_name);
        lChild.transform.SetParent(_parent, false);
        return lChild;
    }
}
