/*
 * Tests per-object calibration offsets in the installation scene. Offsets are changed by keys and
 * by ShiftX events, and each is stored as an XML file under Settings/PlayerPrefs in s_publicShare.
 * The file is named by the object (for example "Cube 1") or by the object and child ("Cube
 * 1.Lid"), and is reloaded on the next run. Older files found in the working directory are moved
 * into that folder on start.
 */
using System.IO;
using System.Linq;
using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts.Common.Triggers;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class CalibrationTests : StandInTest
{
    private static string PlayerPrefs(string _baseName)
    {
        return Path.Combine(s_publicShare, "Settings", "PlayerPrefs", _baseName + ".xml");
    }

    /// <summary>
    /// Each start takes a free HTTP port. One frame runs before "n" is pressed, which brings up the
    /// cube.
    /// </summary>
    private static void StartAndShowCube()
    {
        Scenes.HttpPort = FreePort();
        Player.Start("installation");
        Frames(1);
        Type("n");
    }

    private static Transform Cube { get { return GameObject.Find("Objects/Cube").transform; } }
    private static Transform Lid { get { return GameObject.Find("Objects/Cube/Lid").transform; } }

    [Fact]
    public void KeysNudgeTheShownObjectAndStoreItsFileForTheNextRun()
    {
        StartAndShowCube();
        Type("x");
        Type("{Hold LeftControl}{F7}");
        Type("{Release LeftControl}x");
        // Ctrl+F7 changes the step between the two x presses, so the two moves add up to 0.00075.
        Assert.Equal(0.00075f, Cube.localPosition.x, 6);
        Type("{Hold LeftControl}{F8}");
        Type("{Release LeftControl}y");
        // After Ctrl+F8, the y and u keys act on the Lid child, not the cube, and the lid's
        // rotation is stored in its own "Cube 1.Lid" file.
        Type("u");
        Assert.Equal(0.0005f, Lid.localPosition.y, 6);
        Assert.Equal(0f, Cube.localPosition.y, 6);
        Assert.Contains("<Tx>0.00075</Tx>", File.ReadAllText(PlayerPrefs("Cube 1")));
        Assert.Equal(0.1f, float.Parse(System.Xml.Linq.XDocument.Load(PlayerPrefs("Cube 1.Lid")).Descendants("Rx").Single().Value), 5);

        // A fresh run must restore both the cube's position and the lid's rotation from their
        // files.
        Player.Reset();
        Scenes.Register();
        StartAndShowCube();
        Assert.Equal(0.00075f, Cube.localPosition.x, 6);
        Assert.Equal(0.1f, Lid.localEulerAngles.x, 4);
    }

    [Fact]
    public void ShiftXActionsMoveResetAndStoreTheTaggedObject()
    {
        StartAndShowCube();
        var lShifts = new ShiftXEventTrigger();
        EventManager.Instance.RegisterTrigger(lShifts);

        // A relative Z scale of 0.5 on a scale of 1 gives 1.5. The two Absolute X moves of 2 and 1
        // end at x = 3, and the empty tag still reaches the cube while the lid stays at zero.
        lShifts.TriggerShiftXEvent(ShiftXAction.Relative, ShiftXType.Scale, ShiftXAxis.Z, 0.5f, "Cube 1");
        lShifts.TriggerShiftXEvent(ShiftXAction.Absolute, ShiftXType.Translation, ShiftXAxis.X, 2f, "");
        lShifts.TriggerShiftXEvent(ShiftXAction.Absolute, ShiftXType.Translation, ShiftXAxis.X, 1f, "");
        Assert.Equal(new Vector3(3f, 0f, 0f), Cube.localPosition);
        Assert.Equal(1.5f, Cube.localScale.z);
        Assert.Equal(Vector3.zero, Lid.localPosition);

        // Reset returns the cube to a zero position and a unit scale, and deletes its stored file.
        lShifts.TriggerShiftXEvent(ShiftXAction.Reset);
        Assert.Equal(Vector3.zero, Cube.localPosition);
        Assert.Equal(Vector3.one, Cube.localScale);
        Assert.False(File.Exists(PlayerPrefs("Cube 1")));

        lShifts.TriggerShiftXEvent(ShiftXAction.Relative, ShiftXType.Translation, ShiftXAxis.Y, 1f, "Cube 1");
        lShifts.TriggerShiftXEvent(ShiftXAction.Store, _tag: "Cube 1");
        Assert.Contains("<Ty>1</Ty>", File.ReadAllText(PlayerPrefs("Cube 1")));
        lShifts.TriggerShiftXEvent(ShiftXAction.FactoryReset);
        Assert.Equal(Vector3.zero, Cube.localPosition);
    }

    [Fact]
    public void LegacyFilesAreMovedAndAZeroStoredScaleIsOne()
    {
        // The legacy file holds entries for both Cube and Sphere. Cube's entry goes into "Cube 1",
        // Sphere's into "Sphere", and no plain "Cube" file is made. A legacy file for "Sphere 2"
        // has a scale of zero, which must load as a scale of one.
        File.WriteAllText("PlayerPrefs.xml", "<playerprefs><objects><object><ObjectName>Cube</ObjectName><Tx>4</Tx></object>" +
            "<object><ObjectName>Sphere</ObjectName><Ty>5</Ty></object></objects></playerprefs>");
        File.WriteAllText("PlayerPrefs_Sphere 2.xml", "<playerprefs><objects><object><ObjectName>Sphere</ObjectName><Tz>2</Tz>" +
            "<Sx>0</Sx><Sy>0</Sy><Sz>0</Sz></object></objects></playerprefs>");
        StartAndShowCube();

        Assert.False(File.Exists("PlayerPrefs.xml"));
        Assert.False(File.Exists(PlayerPrefs("Cube")));
        Assert.Contains("<Tx>4</Tx>", File.ReadAllText(PlayerPrefs("Cube 1")));
        Assert.Equal(new Vector3(4f, 0f, 0f), Cube.localPosition);
        Assert.Contains("<Ty>5</Ty>", File.ReadAllText(PlayerPrefs("Sphere")));

        Type("n");
        Transform lSphere = GameObject.Find("Objects/Sphere").transform;
        Assert.False(File.Exists("PlayerPrefs_Sphere 2.xml"));
        Assert.True(File.Exists(PlayerPrefs("Sphere 2")));
        Assert.Equal(new Vector3(0f, 0f, 2f), lSphere.localPosition);
        Assert.Equal(Vector3.one, lSphere.localScale);

        Player.Reset();
        Scenes.Register();
        StartAndShowCube();
        Assert.Equal(new Vector3(4f, 0f, 0f), Cube.localPosition);
    }
}
