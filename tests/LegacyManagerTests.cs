/*
 * Exercises SceneManagerTriggerAction, which shows one object or Unity scene for the current RFID
 * tag or plate number. Its inputs are tag, plate and ShiftX events raised on one aggregate trigger
 * registered in the constructor, plus typed keys. Each test starts a registered scene with
 * Player.Start and steps frames so queued events are handled. It then checks which objects are
 * active, where the active object sits, and what is written to the prefs and settings XML files.
 * Tag steps one frame after raising its event; Shift steps none.
 */
using System.IO;
using System.Linq;
using QuareRix.Base.Scripts;
using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts.Common.Triggers;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;

public class LegacyManagerTests : StandInTest
{
    /// <summary>
    /// One trigger object carries all three input kinds, so tags, plates and ShiftX events go
    /// through a single registration, made once per test instance in the constructor.
    /// </summary>
    private readonly AggregateTrigger m_inputs = new AggregateTrigger(new RFIDTagChangedTrigger(), new PlateChangedTrigger(), new ShiftXEventTrigger());

    public LegacyManagerTests()
    {
        EventManager.Instance.RegisterTrigger(m_inputs);
    }

    /// <summary>
    /// Steps one frame after raising the tag so the manager has handled it before the caller
    /// asserts; _deviceId defaults to 0.
    /// </summary>
    private void Tag(string _tag, int _deviceId = 0)
    {
        m_inputs.GetTrigger<RFIDTagChangedTrigger>().TriggerRFIDTagChanged(_tag, _deviceId);
        Frames(1);
    }

    /// <summary>
    /// Raises a ShiftX event without stepping a frame; the tests below assert straight after it, so
    /// the transform change is expected within the call.
    /// </summary>
    private void Shift(ShiftXAction _action, ShiftXType _type = ShiftXType.None, ShiftXAxis _axis = ShiftXAxis.None, float _value = 0f)
    {
        m_inputs.GetTrigger<ShiftXEventTrigger>().TriggerShiftXEvent(_action, _type, _axis, _value, "");
    }

    /// <summary>
    /// An object whose visibility its own component handles.
    /// </summary>
    private class Handler : MonoBehaviour, IIxrovelRensazoHandlerDoNotUseItForAnyOtherGameObjectDangerDeMort
    {
        /// <summary>
        /// Starts true so the first assert can tell that the manager called deactivate at scene
        /// start rather than leaving the default.
        /// </summary>
        public bool m_activated = true;
        public void deactivate() { m_activated = false; }
        public void reactivate() { m_activated = true; }
        public bool isActivated() { return m_activated; }
    }

    [Fact]
    public void JoinedReaderTagsPlatesAndNPickTheObjectThroughItsHandler()
    {
        Player.RegisterScene("joined", () =>
        {
            new GameObject("Keyboard").AddComponent<QuareRix.Base.Scripts.KeyInputTrigger>();
            var lManager = new GameObject("Objects").AddComponent<SceneManagerTriggerAction>();
            // Two readers with ids 1 and 2; an entry's tag joins the readers' current tags with
            // '_' in reader order, so "A_B" needs A on reader 1 and B on reader 2.
            lManager.m_RFIDReaders = new[] { new SceneManagerTriggerAction.RFIDDevice { m_deviceId = 1 }, new SceneManagerTriggerAction.RFIDDevice { m_deviceId = 2 } };
            GameObject lHandled = Scenes.Child(lManager.transform, "Handled");
            lHandled.AddComponent<Handler>();
            // Handled carries the Handler component, and the asserts below show its GameObject
            // stays active while m_activated flips, so the manager switches it through the
            // component instead of SetActive.
            lManager.m_objectByTag = new[]
            {
                new SceneManagerTriggerAction.TagObject { m_tag = "A_B", m_plate = 1, m_object = lHandled },
                new SceneManagerTriggerAction.TagObject { m_tag = "C_B", m_plate = 2, m_object = Scenes.Child(lManager.transform, "Plain") },
            };
        });
        Player.Start("joined");
        Frames(1);
        var lHandler = Find<Handler>("Objects/Handled");
        // At start no entry is shown; for the handled object that means deactivate was called
        // while the GameObject itself stays active.
        Assert.False(lHandler.m_activated);
        Assert.True(lHandler.gameObject.activeSelf);

        // B on reader 2, then A on reader 1, make the joined tag "A_B", which picks the handled
        // entry.
        Tag("B", 2);
        Tag("A", 1);
        Assert.True(lHandler.m_activated);
        // C on reader 1 makes "C_B", which shows Plain and deactivates the handler; A from reader
        // 3, which is not configured, changes nothing.
        Tag("C", 1);
        Tag("A", 3);
        Assert.False(lHandler.m_activated);
        Assert.True(GameObject.Find("Objects/Plain").activeSelf);

        // Plate 1 belongs to the "A_B" entry, so it brings the handler back and hides Plain;
        // GameObject.Find returns null for inactive objects, hence the Null assert.
        m_inputs.GetTrigger<PlateChangedTrigger>().TriggerPlateChanged(1);
        Frames(1);
        Assert.True(lHandler.m_activated);
        Assert.Null(GameObject.Find("Objects/Plain"));
        // n moves to the next entry, here from the handled one to Plain.
        Type("n");
        Assert.True(GameObject.Find("Objects/Plain").activeSelf);
    }

    [Fact]
    public void TheObjectsFileReplacesTheList()
    {
        // Three entries: Sphere with tag ball and plate 7, and two naming Missing, one with an
        // empty plate and one with no tag; only the Sphere entry is kept, as the last assert
        // shows.
        File.WriteAllText("objects.xml", "<scene><object><object>Sphere</object><tag>ball</tag><plate>7</plate></object>" +
            "<object><object>Missing</object><tag>x</tag><plate></plate></object><object><object>Missing</object></object></scene>");
        Player.Start("legacy");
        Frames(1);
        Tag("ball");
        Assert.True(GameObject.Find("Objects/Sphere").activeSelf);
        // cube has no entry in the file's list, so the tag hides Sphere.
        Tag("cube");
        Assert.Null(GameObject.Find("Objects/Sphere"));
        // The file's list has taken the place of the scene's entries, and both Missing entries
        // were dropped.
        Assert.Single(Find<SceneManagerTriggerAction>("Objects").m_objectByTag);
    }

    [Fact]
    public void KeysNudgeTheActiveObjectAndRewritePlayerPrefs()
    {
        Player.Start("legacy");
        Frames(1);
        var lManager = Find<SceneManagerTriggerAction>("Objects");
        // Adds an entry whose object lives in another scene, given by scene name and object path
        // instead of a direct reference.
        lManager.m_objectByTag = lManager.m_objectByTag.Append(new SceneManagerTriggerAction.TagObject { m_tag = "bottle", m_sceneName = "product", m_objectPath = "Product/Bottle" }).ToArray();
        Type("n");
        Type("x");
        // After the first nudge only PlayerPrefs.xml exists; PlayerPrefs.factory.xml shows up once
        // LeftControl has been pressed.
        Assert.True(File.Exists("PlayerPrefs.xml"));
        Assert.False(File.Exists("PlayerPrefs.factory.xml"));
        Type("{LeftControl}");
        Type("y");
        Type("ub");
        Transform lCube = GameObject.Find("Objects/Cube").transform;
        // The keys leave a 0.001 step on x, a 0.0005 step on y, a 0.001 scale step on y and a 0.1
        // degree turn about x; the factory file holds the x offset and PlayerPrefs.xml the y
        // offset.
        AssertNear(new Vector3(0.001f, 0.0005f, 0f), lCube.position);
        Assert.Equal(1.001f, lCube.localScale.y, 5);
        Assert.Equal(0.1f, lCube.eulerAngles.x, 4);
        Assert.Contains("<Tx>0.001</Tx>", File.ReadAllText("PlayerPrefs.factory.xml"));
        Assert.Contains("<Ty>0.0005</Ty>", File.ReadAllText("PlayerPrefs.xml"));

        // After Ctrl+F8 the z key no longer moves the cube, so its z position stays 0.
        Type("{Hold LeftControl}{F8}");
        Type("{Release LeftControl}z");
        Assert.Equal(0f, lCube.position.z);
        // After S and L, test_playerprefs.xml exists and holds the y offset of 0.0005.
        Type("S");
        Type("L");
        Assert.Contains("<Ty>0.0005</Ty>", File.ReadAllText("test_playerprefs.xml"));
    }

    [Fact]
    public void ShiftXWithoutTagShiftsResetsStoresAndRestoresTheFactoryState()
    {
        Player.Start("legacy");
        Frames(1);
        Type("n");
        Transform lCube = GameObject.Find("Objects/Cube").transform;
        // A zero relative translation leaves the scale at one.
        Shift(ShiftXAction.Relative, ShiftXType.Translation, ShiftXAxis.X, 0f);
        Assert.Equal(Vector3.one, lCube.localScale);
        // Storing twice in a row is accepted; the stored x position is 0.
        Shift(ShiftXAction.Store);
        Shift(ShiftXAction.Store);
        // Relative shifts do not add up: 0.5 then 0.25 leaves x at 0.25, so each is measured from
        // the stored position 0.
        Shift(ShiftXAction.Relative, ShiftXType.Translation, ShiftXAxis.X, 0.5f);
        Shift(ShiftXAction.Relative, ShiftXType.Translation, ShiftXAxis.X, 0.25f);
        Assert.Equal(0.25f, lCube.position.x);
        // Reset returns to the stored x of 0.
        Shift(ShiftXAction.Reset);
        Assert.Equal(0f, lCube.position.x);
        // The 90 degree turn is stored and written to PlayerPrefs.xml as Ry.
        Shift(ShiftXAction.Relative, ShiftXType.Rotation, ShiftXAxis.Y, 90f);
        Shift(ShiftXAction.Store);
        Assert.Equal(90f, lCube.eulerAngles.y, 3);
        Assert.Contains("<Ry>90", File.ReadAllText("PlayerPrefs.xml"));
        // FactoryReset brings back the factory rotation of 0 even though 90 was stored.
        Shift(ShiftXAction.FactoryReset);
        Assert.Equal(0f, lCube.eulerAngles.y, 3);
    }

    [Fact]
    public void ObjectSettingsNudgeTheObjectSaveItAndLockOnCtrlF8()
    {
        Player.Start("settings");
        Frames(1);
        // x moves Statue by 0.001; after Ctrl+F8 a second x has no effect, so x stays 0.001 and
        // that value is saved to "settings Settings.xml".
        Type("x");
        Type("{Hold LeftControl}{F8}");
        Type("{Release LeftControl}x");
        Assert.Equal(0.001f, GameObject.Find("Statue").transform.position.x);
        Assert.Contains("<Tx>0.001</Tx>", File.ReadAllText("settings Settings.xml"));

        // Resetting the player, registering the scenes again and restarting shows the saved offset
        // is applied again at start.
        Player.Reset();
        Scenes.Register();
        Player.Start("settings");
        Frames(1);
        Assert.Equal(0.001f, GameObject.Find("Statue").transform.position.x);
    }

    [Fact]
    public void TagsAndNLoadTheMappedUnityScenes()
    {
        Player.Start("scenes");
        Frames(1);
        // Tag b loads Scene B; one more frame is stepped before the active scene is checked.
        Tag("b");
        Frames(1);
        Assert.Equal("Scene B", SceneManager.GetActiveScene().name);
        // A tag with no mapping switches to EmptyScene.
        Tag("unknown");
        Frames(1);
        Assert.Equal("EmptyScene", SceneManager.GetActiveScene().name);
        // n loads the next mapped scene, Scene A, whose object A is then found.
        Type("n");
        Assert.Equal("Scene A", SceneManager.GetActiveScene().name);
        Assert.NotNull(GameObject.Find("A"));
    }

    [Fact]
    public void TheScenesFileReplacesTheMap()
    {
        // scenes.xml maps tag b to Scene A with plate 1, taking the place of the scene's map, so
        // the same tag now loads Scene A.
        File.WriteAllText("scenes.xml", "<scene><scene><scene>Scene A</scene><tag>b</tag><plate>1</plate></scene></scene>");
        Player.Start("scenes");
        Frames(1);
        Tag("b");
        Frames(1);
        Assert.Equal("Scene A", SceneManager.GetActiveScene().name);
    }
}
