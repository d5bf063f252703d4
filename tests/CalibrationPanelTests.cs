/*
 * Tests for the calibration panel, run against the example as a separate process. Each test
 * launches it with command-line flags and environment variables, feeds ":click" and ":dump"
 * commands to its input, and then checks the text output and the settings or mask files it writes
 * to the working directory. Each click changes one value, and the dump prints the state the
 * assertions match.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>
/// The panel needs -multidisplay and -calibrationGUI on the command line, so these run the example.
/// </summary>
public class CalibrationPanelTests : StandInTest
{
    /// <summary>
    /// Adds a free EXAMPLE_TRACKING_PORT to the given environment pairs. The 1.5 second sleep gives
    /// the process time to start before any input arrives.
    /// </summary>
    private ExampleProcess Start(string _arguments, params (string, string)[] _environment)
    {
        var lExample = new ExampleProcess("calibration " + _arguments, _environment.Append(("EXAMPLE_TRACKING_PORT", FreePort().ToString())).ToArray());
        Thread.Sleep(1500);
        return lExample;
    }

    /// <summary>
    /// Splits on '\n' and keeps the matching lines in output order. The prefix includes its exact
    /// run of spaces, so "Gain" and "tR" fields at different indents are told apart.
    /// </summary>
    private static string[] Lines(string _output, string _start)
    {
        return _output.Split('\n').Where(l => l.StartsWith(_start)).ToArray();
    }

    [Fact]
    public void ThePanelEditsEachProjectorAndIsOffWithoutMultidisplay()
    {
        var lExample = Start("-multidisplay -calibrationGUI");
        foreach (string lLine in new[] { ":click Gain: +", ":click tR: + #2", ":click Black", ":click MainDisplay #2", ":dump" })
        {
            lExample.Input(lLine);
        }
        string lOutput = lExample.Output();
        // Each field is printed once per projector. "Gain: +" raised only the first projector,
        // from 1 by 0.001 to 1.0010, while "tR: + #2" changed only the second, so the changed
        // value comes first in one pair and last in the other.
        Assert.Equal(new[] { "gui   textfield \"Gain: text\" = 1.0010", "gui   textfield \"Gain: text\" = 1.0000" }, Lines(lOutput, "gui   textfield \"Gain: text\""));
        Assert.Equal(new[] { "gui    textfield \"tR: text\" = 0.0000", "gui    textfield \"tR: text\" = 0.0010" }, Lines(lOutput, "gui    textfield \"tR: text\""));
        Assert.Contains("output screen 1280x720 average RGBA(0.000, 0.000, 0.000, 0.000)", lOutput);
        Assert.Contains("rect (x:0.50, y:0.50, width:0.50, height:0.50) display 0", lOutput);
        Assert.Contains("/Operator/Help [inactive]", lOutput);
        Assert.Contains("target frame rate 30", lOutput);

        // Without the two flags, the calibration object stays inactive, the help stays active, and
        // no gui line is printed at all.
        lExample = Start("");
        lExample.Input(":dump");
        lOutput = lExample.Output();
        Assert.Contains("/Calibration [inactive]", lOutput);
        Assert.Contains("/Operator/Help [active]", lOutput);
        Assert.Empty(Lines(lOutput, "gui"));
    }

    [Fact]
    public void SettingsAreSavedRestoredAutoSavedAndRefusedForAnotherScene()
    {
        var lExample = Start("-multidisplay -calibrationGUI");
        foreach (string lLine in new[] { ":click Lab", ":click X: +", ":click X: + #2", ":click R X: +", ":click Gain: +", ":click Save current scene settings" })
        {
            lExample.Input(lLine);
        }
        // Waits up to 10 seconds for the save, then 200 ms more so the file is complete before it
        // is copied. The copy gives Studio a file whose scene name is Lab, which must be refused
        // on load.
        Assert.True(SpinWait.SpinUntil(() => File.Exists("Lab Settings.xml"), 10000));
        Thread.Sleep(200);
        File.WriteAllText("Studio Settings.xml", File.ReadAllText("Lab Settings.xml"));
        // The "X: -" change is undone by restoring the previous settings, so the saved file still
        // holds the values raised by 0.001.
        foreach (string lLine in new[] { ":click X: -", ":click Restore previous settings", ":click Studio", ":dump" })
        {
            lExample.Input(lLine);
        }
        string lOutput = lExample.Output();
        string lSaved = File.ReadAllText("Lab Settings.xml");
        Assert.Contains("<SceneName>Lab</SceneName>", lSaved);
        // Each "+" click added 0.001 to one value from 0, and the gain rose from 1 to 1.001.
        Assert.Contains("<BottleShiftX>0.001</BottleShiftX>", lSaved);
        Assert.Contains("<MainCameraTransformX>0.001</MainCameraTransformX>", lSaved);
        Assert.Contains("<RightMaskPos>0.001</RightMaskPos>", lSaved);
        Assert.Contains("<CameraName>Projector1</CameraName>", lSaved);
        Assert.Contains("<BlendGain>1.001</BlendGain>", lSaved);
        Assert.Contains("<BottleShiftX>0.001</BottleShiftX>", File.ReadAllText("Lab Settings (Auto Save).xml"));
        Assert.Contains("/Scenes/Studio [active]", lOutput);
        Assert.Contains("Could not load settings: Scene names do not match: Lab and Studio", lOutput);
    }

    [Fact]
    public void ASettingsSuffixPicksTheFileLoadedWithTheScene()
    {
        // With "-settings left", the file loaded with the Lab scene is "Lab Settings.left.xml".
        // Its gain of 3, BottleShiftY of 0.5 and step of 0.01 must appear in the panel and on the
        // scene.
        File.WriteAllText("Lab Settings.left.xml", "<SceneObject><SceneName>Lab</SceneName><Cameras><CameraObject><CameraName>Projector2</CameraName>" +
            "<BlendGain>3</BlendGain><BlendApply>true</BlendApply></CameraObject></Cameras><BottleShiftY>0.5</BottleShiftY><TranslationStep>0.01</TranslationStep></SceneObject>");
        var lExample = Start("-multidisplay -calibrationGUI -settings left");
        lExample.Input(":click Lab");
        lExample.Input(":dump");
        string lOutput = lExample.Output();
        Assert.Contains("gui   textfield \"Gain: text\" = 3.0000", lOutput);
        Assert.Contains("/Scenes/Lab [active] local pos (0, 0.5, 0)", lOutput);
        Assert.Contains("gui   textfield \"tStep: text\" = 0.0100", lOutput);
    }

    [Fact]
    public void BlendMasksAreComputedSavedAndLoadedFromFile()
    {
        var lExample = Start("-multidisplay -calibrationGUI");
        foreach (string lLine in new[] { ":click Compute Blend Masks", ":click Save Blend Masks", ":click Lab", ":click Compute Blend Masks", ":click Save Blend Masks" })
        {
            lExample.Input(lLine);
        }
        lExample.Output();
        // Masks computed before any scene is chosen are saved with an empty scene name, which
        // leaves the double space in the file name.
        Assert.True(File.Exists("BlendMask -  - Projector2.png"));
        var lMask = new UnityEngine.Texture2D(1, 1);
        Assert.True(lMask.LoadImage(File.ReadAllBytes("BlendMask - Lab - Projector2.png")));
        Assert.Equal((1280, 720), (lMask.width, lMask.height));
        // A computed mask is 1280x720 and white at (10, 10).
        Assert.Equal(UnityEngine.Color.white, lMask.GetPixel(10, 10));

        // The saved mask is replaced with a 4x2 image. With -blendFromFile, saving again must
        // write that same 4x2 mask, which shows it was loaded from the file rather than computed.
        // The 3 second sleep leaves time for the load.
        var lSmall = new UnityEngine.Texture2D(4, 2);
        File.WriteAllBytes("BlendMask - Lab - Projector2.png", lSmall.EncodeToPNG());
        lExample = Start("-multidisplay -calibrationGUI -blendFromFile");
        lExample.Input(":click Lab");
        Thread.Sleep(3000);
        lExample.Input(":click Save Blend Masks");
        lExample.Output();
        Assert.True(lMask.LoadImage(File.ReadAllBytes("BlendMask - Lab - Projector2.png")));
        Assert.Equal((4, 2), (lMask.width, lMask.height));
    }

    [Fact]
    public void DisplaysFollowTheEnvironmentMapping()
    {
        // The DISPLAY_n variables map displays to cameras. Display 1 is left unmapped here, so it
        // is inactive; with no mapping at all, all three displays are active.
        var lExample = Start("-multidisplay", ("DISPLAY_0", "MainCamera"), ("DISPLAY_2", "Projector1"));
        lExample.Input(":dump");
        string lOutput = lExample.Output();
        Assert.Contains("displays 0 active, 1 inactive, 2 active", lOutput);
        Assert.Contains("display 2 clear", lOutput);

        lExample = Start("-multidisplay");
        lExample.Input(":dump");
        Assert.Contains("displays 0 active, 1 active, 2 active", lExample.Output());
    }
}
