/*
 * Checks ObjectManagerTriggerAction, which shows the object of one tag entry at a time, driven by
 * keys, RFID tags and plates. Shown reads Player.Dump and returns the active paths under /Objects,
 * leaving out Cube's children, joined by commas. Recorder keeps the object-changed events, whose
 * names give the order of switches. An entry either references its object or names a scene and
 * path; that scene is loaded next to the manager's, as the sceneCount asserts show.
 */
using System.Linq;
using QuareRix.Base.Scripts;
using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts.Common.Triggers;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;

public class ObjectManagerTests : StandInTest
{
    private static string Shown()
    {
        // Dump lines read "/Objects/<path> ... [active]"; Substring(9, IndexOf(' ') - 9) cuts the
        // nine-character "/Objects/" prefix and everything from the first space, so
        // "/Objects/Product/Bottle [active]" gives "Product/Bottle".
        return string.Join(",", Player.Dump().Split('\n').Where(l => l.StartsWith("/Objects/") && !l.StartsWith("/Objects/Cube/") && l.Contains("[active]"))
            .Select(l => l.Substring(9, l.IndexOf(' ') - 9)));
    }

    [Fact]
    public void KeyNStepsThroughTheEntriesAndWraps()
    {
        var lChanges = new Recorder(typeof(IObjectChangedTriggerData));
        Player.Start("installation");
        Frames(1);
        // No entry is shown at start.
        Assert.Equal("", Shown());

        Type("n");
        Assert.Equal("Cube", Shown());
        Type("n");
        Assert.Equal("Sphere", Shown());
        Type("n");
        // The third entry lives in another scene, so a second scene is open; wrapping back to Cube
        // unloads it.
        Assert.Equal("Product,Product/Bottle", Shown());
        Assert.Equal(2, SceneManager.sceneCount);
        Type("n");
        Assert.Equal("Cube", Shown());
        Assert.Equal(1, SceneManager.sceneCount);

        // The first event carries an empty name for the start, when nothing is shown.
        Assert.Equal(new[] { "", "Cube", "Sphere", "Bottle", "Cube" }, lChanges.Of<IObjectChangedTriggerData>().Select(c => c.ObjectName));
    }

    [Fact]
    public void TagsAndPlatesPickTheirEntryAndNoMatchHidesAll()
    {
        var lTrigger = new AggregateTrigger(new RFIDTagChangedTrigger(), new PlateChangedTrigger());
        EventManager.Instance.RegisterTrigger(lTrigger);
        Player.Start("installation");
        Frames(1);

        // A tag and a plate each pick their entry; bottle is given three frames, since its scene
        // has to load.
        lTrigger.GetTrigger<RFIDTagChangedTrigger>().TriggerRFIDTagChanged("sphere");
        Frames(1);
        Assert.Equal("Sphere", Shown());
        lTrigger.GetTrigger<PlateChangedTrigger>().TriggerPlateChanged(1);
        Frames(1);
        Assert.Equal("Cube", Shown());
        lTrigger.GetTrigger<RFIDTagChangedTrigger>().TriggerRFIDTagChanged("bottle");
        Frames(3);
        Assert.Equal("Product,Product/Bottle", Shown());
        // An unknown tag or plate hides the entries, yet Product, the loaded scene's root, stays
        // active.
        lTrigger.GetTrigger<RFIDTagChangedTrigger>().TriggerRFIDTagChanged("unknown");
        Frames(1);
        Assert.Equal("Product", Shown());
        lTrigger.GetTrigger<PlateChangedTrigger>().TriggerPlateChanged(9);
        Frames(1);
        Assert.Equal("Product", Shown());
    }

    [Fact]
    public void SwitchesRunInTurnAndEntriesOfOneSceneFindTheirObjectsAgain()
    {
        // pair holds Product with Bottle and Box; pair manager maps cube to a local object, and
        // bottle, box and lost to paths in pair, where lost names no object.
        Player.RegisterScene("pair", () =>
        {
            Transform lProduct = new GameObject("Product").transform;
            Scenes.Child(lProduct, "Bottle");
            Scenes.Child(lProduct, "Box");
        });
        Player.RegisterScene("pair manager", () =>
        {
            var lManager = new GameObject("Objects").AddComponent<ObjectManagerTriggerAction>();
            lManager.m_objectByTag = new[]
            {
                new ObjectManagerBaseTriggerAction.TagObject { m_tag = "cube", m_object = Scenes.Child(lManager.transform, "Cube") },
                new ObjectManagerBaseTriggerAction.TagObject { m_tag = "bottle", m_sceneName = "pair", m_objectPath = "Product/Bottle" },
                new ObjectManagerBaseTriggerAction.TagObject { m_tag = "box", m_sceneName = "pair", m_objectPath = "Product/Box" },
                new ObjectManagerBaseTriggerAction.TagObject { m_tag = "lost", m_sceneName = "pair", m_objectPath = "Product/Lost" },
            };
        });
        var lChanges = new Recorder(typeof(IObjectChangedTriggerData));
        var lTrigger = new RFIDTagChangedTrigger();
        EventManager.Instance.RegisterTrigger(lTrigger);
        Player.Start("pair manager");
        Frames(1);

        // box and cube in one frame are switched in turn, Box then Cube, and ending on Cube
        // unloads pair again.
        lTrigger.TriggerRFIDTagChanged("box");
        lTrigger.TriggerRFIDTagChanged("cube");
        Frames(6);
        Assert.Equal("Cube", Shown());
        Assert.Equal(1, SceneManager.sceneCount);

        // Switching from Bottle to Box and back within the loaded scene finds Bottle again.
        lTrigger.TriggerRFIDTagChanged("bottle");
        Frames(3);
        lTrigger.TriggerRFIDTagChanged("box");
        Frames(1);
        lTrigger.TriggerRFIDTagChanged("bottle");
        Frames(1);
        Assert.Equal("Product,Product/Bottle", Shown());
        lTrigger.TriggerRFIDTagChanged("lost");
        Frames(1);
        // lost names a missing object, so its event carries an empty name.
        Assert.Equal(new[] { "", "Box", "Cube", "Bottle", "Box", "Bottle", "" }, lChanges.Of<IObjectChangedTriggerData>().Select(c => c.ObjectName));
    }

    [Fact]
    public void SeveralReadersJoinTheirTagsAndUnknownDevicesAreIgnored()
    {
        Player.RegisterScene("two readers", () =>
        {
            var lManager = new GameObject("Objects").AddComponent<ObjectManagerTriggerAction>();
            lManager.m_RFIDReaders = new[] { new ObjectManagerBaseTriggerAction.RFIDDevice { m_deviceId = 1 }, new ObjectManagerBaseTriggerAction.RFIDDevice { m_deviceId = 2 } };
            // Tags are joined with § in reader order, so "§B" means nothing on reader 1 and B on
            // reader 2.
            lManager.m_objectByTag = new[]
            {
                new ObjectManagerBaseTriggerAction.TagObject { m_tag = "§B", m_object = Scenes.Child(lManager.transform, "OnlyB") },
                new ObjectManagerBaseTriggerAction.TagObject { m_tag = "A§B", m_object = Scenes.Child(lManager.transform, "Both") },
            };
        });
        var lTrigger = new RFIDTagChangedTrigger();
        EventManager.Instance.RegisterTrigger(lTrigger);
        Player.Start("two readers");
        Frames(1);

        lTrigger.TriggerRFIDTagChanged("B", 2);
        Frames(1);
        Assert.Equal("OnlyB", Shown());
        lTrigger.TriggerRFIDTagChanged("A", 1);
        Frames(1);
        Assert.Equal("Both", Shown());
        // Reader 3 is not configured, so its tag leaves the joined tag, and Both, unchanged.
        lTrigger.TriggerRFIDTagChanged("A", 3);
        Frames(1);
        Assert.Equal("Both", Shown());
    }
}
