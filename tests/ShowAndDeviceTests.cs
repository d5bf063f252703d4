/*
 * Drives whole scenes frame by frame and checks what they show: video pauses with their animations
 * and countdowns, webcam choice and cropping from a settings file, a time-lapse run by the example
 * program in its own process, a demo loader for files, and XML round trips of shader morph states.
 * Each test starts a scene through Player. It then advances frames with Frames, StepUntil or typed
 * keys, and reads the results back from scene objects, Player.Dump or files in the working folder.
 * At 60 frames a second, as the base class sets it, 60 frames make one second of scene time.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using QuareRix.ShaderMorph;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.Video;
using Xunit;

public class ShowAndDeviceTests : StandInTest
{
    /// <summary>
    /// Looked up again on each use, so every assertion reads the player as the scene holds it in
    /// that frame.
    /// </summary>
    private static VideoPlayer Screen1 { get { return Find<VideoPlayer>("Show/Screen1"); } }

    [Fact]
    public void TheShowPausesForTheAnimationThenTheCountdownAndStartsOverAtTheLoop()
    {
        Player.Start("show");
        // Steps until the first screen has a frame and has stopped, which is the first pause the
        // show makes.
        Assert.True(Player.StepUntil(() => Screen1.frame >= 0 && !Screen1.isPlaying));
        Assert.Equal(30, Screen1.frame);
        Assert.True(GameObject.Find("Show/B").activeSelf);
        Assert.Contains("playing Wave", Player.Dump());
        // The frame count at the pause is the start of the wait: 59 to 62 frames at 60 a second is
        // about one second before the video plays again.
        int lPausedAt = Time.frameCount;
        Assert.True(Player.StepUntil(() => Screen1.isPlaying));
        Assert.InRange(Time.frameCount - lPausedAt, 59, 62);
        // When the first screen plays on, the second screen plays too.
        Assert.True(Find<VideoPlayer>("Show/Screen2").isPlaying);

        Assert.True(Player.StepUntil(() => !Screen1.isPlaying));
        // The second pause comes at frame 60, with object A shown instead of B.
        Assert.Equal(60, Screen1.frame);
        Assert.True(GameObject.Find("Show/A").activeSelf);
        // A wall-clock wait of 300 ms plus one frame must leave the video paused, so the countdown
        // runs on frame time, not on real time.
        Thread.Sleep(300);
        Frames(1);
        Assert.False(Screen1.isPlaying);
        Assert.True(Player.StepUntil(() => Screen1.isPlaying, 2));

        Assert.True(Player.StepUntil(() => !Screen1.isPlaying));
        // Back at frame 30 with B shown, so the show has wrapped round to its first pause.
        Assert.Equal(30, Screen1.frame);
        Assert.True(GameObject.Find("Show/B").activeSelf);
    }

    [Fact]
    public void AStateWithoutAnimationCountsDown()
    {
        // Registers a variant of the show whose first state has no animator object, so that state
        // has to fall back to a countdown.
        Player.RegisterScene("plain show", () =>
        {
            Scenes.Show();
            Find<VideoPlayerShaderMorphHandler>("Show").m_videoFrameStates[0].m_animatorGameObject = null;
        });
        Player.Start("plain show");
        // After 62 frames the video is still paused and the dump shows the dancer active but idle,
        // since no animation is playing.
        Frames(62);
        Assert.False(Screen1.isPlaying);
        Assert.Contains("/Dancer [active]", Player.Dump());
        Assert.Contains("idle", Player.Dump());
        Assert.True(Player.StepUntil(() => Screen1.isPlaying, 2));
    }

    /// <summary>
    /// Three devices, the last with a horizontal flip and an offset. OFFSET is replaced with a
    /// number before each write.
    /// </summary>
    private const string k_settings = "<WebCaptureDevicesSettings><AllDevices>" +
        "<WebCaptureDevice><DeviceName>Default Device</DeviceName><RequestedCaptureWidth>320</RequestedCaptureWidth><RequestedCaptureHeight>240</RequestedCaptureHeight></WebCaptureDevice>" +
        "<WebCaptureDevice><DeviceName>Front Camera</DeviceName><RequestedCaptureWidth>640</RequestedCaptureWidth><RequestedCaptureHeight>480</RequestedCaptureHeight></WebCaptureDevice>" +
        "<WebCaptureDevice><DeviceName>Back Camera</DeviceName><RequestedCaptureWidth>1280</RequestedCaptureWidth><RequestedCaptureHeight>720</RequestedCaptureHeight><OffsetLeft>OFFSET</OffsetLeft><HorizontalFlip>true</HorizontalFlip></WebCaptureDevice>" +
        "</AllDevices></WebCaptureDevicesSettings>";

    private static Material Screen { get { return Find<MeshRenderer>("Wall/Screen").sharedMaterial; } }

    [Fact]
    public void TheWebcamIsCroppedFlippedSwitchedAndFollowsTheSettingsFile()
    {
        // The settings file has to be in the working folder before the scene starts, because the
        // scene reads it when it begins.
        File.WriteAllText("WebCaptureSettings.xml", k_settings.Replace("OFFSET", "128"));
        Player.Start("webcam");
        Frames(2);
        var lTexture = (WebCamTexture)Screen.GetTexture("_MainTex");
        Assert.Equal(("Front Camera", 640), (lTexture.deviceName, lTexture.width));
        // The chosen camera is not playing after 2 frames but is after 30 more, so the start is
        // delayed.
        Assert.False(lTexture.isPlaying);
        Frames(30);
        Assert.True(lTexture.isPlaying);
        // Stopping the texture from outside lasts only one frame, because the scene starts it
        // again.
        lTexture.Stop();
        Frames(1);
        Assert.True(lTexture.isPlaying);

        // Control+C moves to the next device, here the back camera with its flip.
        Type("{Hold LeftControl}c");
        lTexture = (WebCamTexture)Screen.GetTexture("_MainTex");
        Assert.Equal(("Back Camera", 1280, true), (lTexture.deviceName, lTexture.width, lTexture.isPlaying));
        // The expected scales fit 1 minus offset over width, negated by the flip: 128/1280 gives
        // -0.9 and 256/1280 gives -0.8.
        Assert.Equal(-0.9f, Screen.GetTextureScale("_MainTex").x, 4);
        Assert.Equal(1f, Screen.GetTextureOffset("_MainTex").x, 4);

        File.WriteAllText("WebCaptureSettings.xml", k_settings.Replace("OFFSET", "256"));
        // Sets the write time 5 seconds ahead so the rewritten file counts as newer than the one
        // already read, and the next frame applies the new offset.
        File.SetLastWriteTime("WebCaptureSettings.xml", System.DateTime.Now.AddSeconds(5));
        Frames(1);
        Assert.Equal(-0.8f, Screen.GetTextureScale("_MainTex").x, 4);
    }

    [Fact]
    public void TheTimelapseStepsObjectsAndSavesEachCameraUntilAnObjectRepeats()
    {
        // Runs the example in its own process with free ports, so it cannot clash with this
        // process's listeners.
        var lExample = new ExampleProcess("installation -test 1000", ("EXAMPLE_HTTP_PORT", FreePort().ToString()),
            ("EXAMPLE_TRACKING_PORT", FreePort().ToString()), ("RFID_SOCKET_PORT", FreePort().ToString()));
        // Waits up to 20 seconds for the comparison page to be complete, meaning its closing html
        // tag has been written.
        Assert.True(SpinWait.SpinUntil(() => File.Exists("Test/Timelapse/Compare.html") && File.ReadAllText("Test/Timelapse/Compare.html").Contains("</html>"), 20000));
        lExample.Output();
        Assert.True(File.Exists("Test/Timelapse/00-Cube/Projector-000.png"));
        Assert.True(File.Exists("Test/Timelapse/01-Sphere/Projector-000.png"));
        Assert.True(File.Exists("Test/Timelapse/02-Bottle/Projector-000.png"));
        // Exactly three object folders show that the run stopped when an object came round again.
        Assert.Equal(3, Directory.GetDirectories("Test/Timelapse").Length);
        string lPage = File.ReadAllText("Test/Timelapse/Compare.html");
        Assert.StartsWith("<html><body/>", lPage);
        // Each image sits beside the file of the same relative path under Reference, linked from
        // the page's own folder.
        Assert.Contains("<img src=\"../../Test/Timelapse/00-Cube/Projector-000.png\" width=\"48%\"/>&nbsp;<img src=\"../../Reference/Test/Timelapse/00-Cube/Projector-000.png\"", lPage);
        var lImage = new Texture2D(1, 1);
        Assert.True(lImage.LoadImage(File.ReadAllBytes("Test/Timelapse/00-Cube/Projector-000.png")));
        Assert.Equal(1280, lImage.width);

        // A flag after -test leaves the default time scale, so time runs and images follow.
        Directory.Delete("Test", true);
        // The folder is deleted before this run, so the wait below can only be met by files from
        // the new process.
        lExample = new ExampleProcess("installation -test --ignore-modelview", ("EXAMPLE_HTTP_PORT", FreePort().ToString()),
            ("EXAMPLE_TRACKING_PORT", FreePort().ToString()), ("RFID_SOCKET_PORT", FreePort().ToString()));
        Assert.True(SpinWait.SpinUntil(() => File.Exists("Test/Timelapse/00-Cube/Projector-002.png"), 20000));
        lExample.Output();
    }

    [Fact]
    public void TheDemoLoaderPlaysTheVideoAndShowsTheImageAndThePointerBlocksInput()
    {
        Directory.CreateDirectory("inner");
        // Working from a subfolder checks that the video is found in the parent folder and the
        // image in the current one.
        Directory.SetCurrentDirectory("inner");
        File.WriteAllBytes("../video.mp4", new byte[10]);
        var lImage = new Texture2D(3, 2);
        lImage.SetPixel(0, 0, Color.red);
        // PNG data under a .jpg name; the red pixel at (0, 0) later shows the file's own pixels
        // were loaded.
        File.WriteAllBytes("image.jpg", lImage.EncodeToPNG());
        Player.Start("demo");
        Type("v");
        Assert.Equal("video.mp4 frame", Screen.mainTexture.name);
        Assert.True(Find<VideoPlayer>("Loader").isPlaying);
        Type("v");
        // Pressing v a second time leaves the video playing.
        Assert.True(Find<VideoPlayer>("Loader").isPlaying);
        Type("i");
        Assert.True(Player.StepUntil(() => Screen.mainTexture.name == "image.jpg"));
        Assert.Equal(Color.red, ((Texture2D)Screen.mainTexture).GetPixel(0, 0));

        // Pointing at the panel sets the blocked flag, and pointing at nothing clears it again.
        Player.PointAt(GameObject.Find("Panel"));
        Assert.True(MouseInputUIBlocker.BlockedByUI);
        Player.PointAt(null);
        Assert.False(MouseInputUIBlocker.BlockedByUI);
    }

    [Fact]
    public void ShaderMorphStatesKeepTheirObjectByPathAndDontDestroyOnLoadSurvivesLoads()
    {
        Player.Start("scenes");
        var lChild = Scenes.Child(new GameObject("Root").transform, "Child");
        // One state that refers to a child object, serialised below as XML.
        var lMorph = new ShaderMorphHandler.XmlSerializableShaderMorph { States = new[] { new ShaderMorphHandler.StateInfo { m_gameObject = lChild, m_displayDuration = 2 } } };
        var lSerializer = new XmlSerializer(typeof(ShaderMorphHandler.XmlSerializableShaderMorph));
        var lXml = new StringWriter();
        lSerializer.Serialize(lXml, lMorph);
        // The object is written as its path from the scene root, not as a reference.
        Assert.Contains("<gameobject>/Root/Child</gameobject>", lXml.ToString());
        var lRead = (ShaderMorphHandler.XmlSerializableShaderMorph)lSerializer.Deserialize(new StringReader(lXml.ToString()));
        // Reading the XML back finds the same object by its path.
        Assert.Same(lChild, lRead.States[0].m_gameObject);
        Assert.Equal("Child", ((Assets.Scripts.ShaderMorph.IValentineElement)lRead.States[0]).Name);
        Assert.Equal("Root", ((Assets.Scripts.ShaderMorph.IValentineElement)new ShaderMorphHandler.StateInfo { m_gameObject = GameObject.Find("Root") }).Name);

        // After a scene load the persistent Manager is still there and the Root made by this test
        // is gone.
        SceneManager.LoadScene("Scene A");
        Frames(1);
        Assert.NotNull(GameObject.Find("Manager"));
        Assert.Null(GameObject.Find("Root"));
    }
}
