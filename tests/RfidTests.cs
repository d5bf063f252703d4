/*
 * Covers the RFID input path into tag events and the object manager: Phidgets readers and an
 * interface kit, a key simulator, a TCP socket and command-line arguments. Hardware attaches
 * devices by serial number and posts their events. Settle flushes those events before each frame
 * so they are handled in that frame. Recorder keeps every tag event so Tags can list them, for all
 * devices or one device id, and the asserts compare that history, in which 000000 follows a
 * removal. Two tests run the example as its own process and read its output.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Phidgets;
using Phidgets.StandIn;
using QuareRix.Base.Scripts;
using QuareRix.Base.Scripts.Common;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class RfidTests : StandInTest
{
    /// <summary>
    /// Created in the constructor, before any scene starts, so it sees the first events.
    /// </summary>
    private readonly Recorder m_tags;

    public RfidTests()
    {
        Scenes.HttpPort = FreePort();
        m_tags = new Recorder(typeof(IRFIDTagChangedTriggerData));
    }

    private string[] Tags(int _deviceId = -1)
    {
        // The default negative id keeps tags from every device, in arrival order.
        return m_tags.Of<IRFIDTagChangedTriggerData>().Where(t => _deviceId < 0 || t.DeviceId == _deviceId).Select(t => t.Tag).ToArray();
    }

    /// <summary>
    /// Frames, each after the device events posted so far have arrived.
    /// </summary>
    private static void Settle(int _frames = 2)
    {
        for (int i = 0; i < _frames; i++)
        {
            Hardware.Flush();
            Player.Step();
        }
    }

    [Fact]
    public void ReaderTagsReachTheObjectManagerAndALossIsDebounced()
    {
        // Reader 5000 is attached before start so it is present when the scene comes up.
        Hardware.Attach("RFID", 5000);
        Player.Start("installation");
        Settle();
        Hardware.PutTag(5000, "sphere");
        Settle();
        Assert.True(GameObject.Find("Objects/Sphere").activeSelf);

        // After a short removal, the same tag again and an EM4100 tag, the history reads sphere,
        // 000000, CUBE, the EM4100 tag arriving in upper case.
        Hardware.RemoveTag(5000);
        Settle(10);
        Hardware.PutTag(5000, "sphere");
        Settle(30);
        Hardware.PutTag(5000, "cube", RFID.RFIDTagProtocol.EM4100);
        Settle(5);
        Assert.Equal(new[] { "sphere", "000000", "CUBE" }, Tags());
        // After the last removal no loss is reported within 25 frames; it arrives within 10 more
        // and Sphere is no longer shown.
        Hardware.RemoveTag(5000);
        Settle(25);
        Assert.Equal(3, Tags().Length);
        Settle(10);
        Assert.Equal("000000", Tags().Last());
        Assert.Null(GameObject.Find("Objects/Sphere"));
    }

    [Fact]
    public void KeySimulatorSendsEntryTagsWithWrapAndLoss()
    {
        Player.Start("installation");
        Frames(1);
        // These key inputs give the history sphere, 000000, cube_W01, 000000 once 40 frames have
        // been stepped.
        Type("2");
        Type("{Hold W}1");
        Type("{Release W}{Hold LeftAlt}1");
        Type("{Release LeftAlt}0");
        Frames(40);
        Assert.Equal(new[] { "sphere", "000000", "cube_W01", "000000" }, Tags());
    }

    [Fact]
    public void BlackScreenFollowsALossAndCtrlF1ShowsTheTag()
    {
        var lBlack = new Recorder(typeof(IRFIDBlackScreenTriggerData));
        Player.Start("installation");
        Frames(1);
        // A tag and its loss; 130 frames later the Projector camera is off and an RFID camera
        // draws black with an empty culling mask.
        Type("1");
        Type("0");
        Frames(130);
        Assert.False(Find<Camera>("Projector").enabled);
        Assert.Equal(Color.black, Find<Camera>("RFID").backgroundColor);
        Assert.Equal(0, Find<Camera>("RFID").cullingMask);
        // A new tag turns the Projector back on and removes the RFID camera.
        Type("2");
        Assert.True(Find<Camera>("Projector").enabled);
        Assert.Null(GameObject.Find("RFID").GetComponent<Camera>());
        // Only events with a 500 ms delay are compared; their enabled flags read false, false,
        // true, false.
        Assert.Equal(new[] { false, false, true, false }, lBlack.Of<IRFIDBlackScreenTriggerData>().Where(b => b.DelayMilliseconds == 500).Select(b => b.IsEnabled));

        // Ctrl+F1 shows the current tag as red text of size 80, which is gone 301 frames later.
        Type("{Hold LeftControl}{F1}");
        Assert.Contains("text \"sphere\" RGBA(1.000, 0.000, 0.000, 1.000) size 80", Player.Dump());
        Frames(301);
        Assert.Null(GameObject.Find("Canvas/DisplayTextTag"));
    }

    [Fact]
    public void SocketMessagesAndCommandLineTagsStandInForTheReader()
    {
        int lPort = FreePort();
        // The example runs with its ports given by environment variables and a starting tag on the
        // command line.
        var lExample = new ExampleProcess("installation --rfid-tag sphere", ("RFID_SOCKET_PORT", lPort.ToString()),
            ("EXAMPLE_HTTP_PORT", FreePort().ToString()), ("EXAMPLE_TRACKING_PORT", FreePort().ToString()));
        // Each message goes over a new connection: SpinUntil retries every 100 ms for up to 20
        // seconds until the socket server listens, and the 300 ms pause gives the message time to
        // be read before the next one.
        foreach (string lMessage in new[] { "RFID.RFIDTagProtocol.PHIDGETS:NewTag:cube", "EM4100:NewTag:bottle", "bad message" })
        {
            TcpClient lClient = null;
            Assert.True(System.Threading.SpinWait.SpinUntil(() =>
            {
                try { lClient = new TcpClient("127.0.0.1", lPort); return true; } catch (SocketException) { System.Threading.Thread.Sleep(100); return false; }
            }, 20000));
            using (lClient)
            {
                lClient.GetStream().Write(Encoding.UTF8.GetBytes(lMessage));
            }
            System.Threading.Thread.Sleep(300);
        }
        // :dump makes the process print its object tree, which the last assert reads.
        lExample.Input(":dump");
        string lOutput = lExample.Output();
        Assert.Contains("No RFID phidget hardware found, setup the socket server on port " + lPort, lOutput);
        Assert.Contains("SetActiveObject: sphere", lOutput);
        Assert.Contains("SetActiveObject: cube", lOutput);
        Assert.Contains("Read value from memory stream: bad message", lOutput);
        Assert.Contains("/Objects/Cube [inactive]", lOutput);
    }

    /// <summary>
    /// Reader 1000 is attached before start and 1001 after it, so the second reader arrives late.
    /// </summary>
    private static void StartReaders()
    {
        Hardware.Attach("RFID", 1000);
        Player.Start("readers");
        Settle();
        Hardware.Attach("RFID", 1001);
        Settle();
    }

    [Fact]
    public void SeveralReadersTakeTurnsAndTheirTagsAreJoined()
    {
        var lShiftX = new Recorder(typeof(IShiftXAllowedTriggerData));
        StartReaders();
        // With resending on, reader 1 reports its tag again after the joined entry is shown, hence
        // its tag twice.
        Find<MultipleRFIDManagerTriggerAction>("Readers").m_resendInformationOnObjectChange = true;
        Hardware.PutTag(1000, "Swatch_gent_df_01");
        Hardware.PutTag(1001, "Swatch_gent_c_01");
        // The readers take turns: after 10 frames only device 1 has reported, and device 2 reports
        // within 20 more.
        Settle(10);
        Assert.Equal(new[] { "Swatch_gent_df_01" }, Tags(1));
        Assert.Empty(Tags(2));
        Settle(20);
        Assert.Equal(new[] { "Swatch_gent_c_01" }, Tags(2));
        // Device 0 carries the joined tag; StepUntil keeps flushing until it appears.
        Assert.True(Player.StepUntil(() => { Hardware.Flush(); return Tags(0).Length > 0; }));
        Settle(2);
        Assert.Equal("Swatch_gent_df_01§Swatch_gent_c_01", Tags(0).Last());
        Assert.True(GameObject.Find("Objects/Pair").activeSelf);
        Assert.Equal(new[] { "Swatch_gent_df_01", "Swatch_gent_df_01" }, Tags(1));
        // ShiftX is allowed once and then disallowed three times.
        Assert.Equal(new[] { true, false, false, false }, lShiftX.Of<IShiftXAllowedTriggerData>().Select(s => s.Allowed));

        // Without resending, removing reader 2's tag gives 000000 on device 2 and a joined tag
        // with 000000 in its place, which selects Left.
        Find<MultipleRFIDManagerTriggerAction>("Readers").m_resendInformationOnObjectChange = false;
        Hardware.RemoveTag(1001);
        Settle(40);
        Assert.Equal("000000", Tags(2).Last());
        Assert.Equal("Swatch_gent_df_01§000000", Tags(0).Last());
        Assert.True(GameObject.Find("Objects/Left").activeSelf);
    }

    [Fact]
    public void AReaderThatComesBackIsInitializedAgain()
    {
        StartReaders();
        // Waits until Reader0's trigger is active before detaching 1001.
        Assert.True(Player.StepUntil(() => { Hardware.Flush(); return Find<MultipleRFIDSingleDeviceTrigger>("Readers/Reader0").IsActive; }));
        // After 1001 is detached and attached again, reader 1000's tag still reaches device 1,
        // exactly once.
        Hardware.Detach(1001);
        Settle(25);
        Hardware.Attach("RFID", 1001);
        Settle(5);
        Hardware.PutTag(1000, "Swatch_gent_df_01");
        Settle(45);
        Assert.Equal(new[] { "Swatch_gent_df_01" }, Tags(1));
    }

    [Fact]
    public void DuplicateTagsGoToTheReaderThatCannotBeWrong()
    {
        // Serial 1010 is device 1, marked as able to be wrong, and serial 1001 is device 2.
        File.WriteAllText("RFIDDevices.json", "[{\"m_deviceId\":1,\"m_serialNumber\":1010,\"m_canBeWrong\":true},{\"m_deviceId\":2,\"m_serialNumber\":1001}]");
        Hardware.Attach("RFID", 1010);
        Player.Start("readers");
        // With one tag not allowed on several devices, X placed on both is kept by device 2, while
        // device 1 reports X and then null.
        Find<MultipleRFIDManagerTriggerAction>("Readers").m_sameTagAllowedOnMultipleDevices = false;
        Settle();
        Hardware.Attach("RFID", 1001);
        Hardware.PutTag(1010, "X");
        Hardware.PutTag(1001, "X");
        Settle(40);
        Assert.Equal(new[] { "X", null }, Tags(1));
        Assert.Equal(new[] { "X" }, Tags(2));

        // Removing X from 1010 and placing it again gives 000000 on device 1.
        Hardware.RemoveTag(1010);
        Settle(45);
        Hardware.PutTag(1010, "X");
        Settle(45);
        Assert.Equal(new[] { "X", null, "000000" }, Tags(1));

        // After these keys device 1 ends on Swatch_gent_w_01, and device 2 gets 000000 and then an
        // empty tag.
        Type("15");
        Type("20");
        Type("27");
        Assert.Equal("Swatch_gent_w_01", Tags(1).Last());
        Assert.Equal(new[] { "000000", "" }, Tags(2).Skip(1));
    }

    [Fact]
    public void MagnetInputsSendTheirTagAndRunTheBatchFile()
    {
        WriteBatchFile();
        // Switching input 0 on and off gives magnet-on and magnet-off on device 3.
        Hardware.Attach("InterfaceKit", 2000);
        Player.Start("readers");
        Settle();
        Hardware.SetInput(2000, 0, true);
        Hardware.SetInput(2000, 1, true);
        Hardware.SetInput(2000, 0, false);
        Settle();
        Assert.Equal(new[] { "magnet-on", "magnet-off" }, Tags(3));
        // ran.txt must reach two lines, one per run of the script.
        Type("b");
        Assert.True(SpinWaitFile("ran.txt", 2));
    }

    [Fact]
    public void WithoutABoardMagnetStatesComeFromArgumentsAndKeys()
    {
        WriteBatchFile();
        var lExample = new ExampleProcess("readers --magnet-state true --magnet-state nope");
        Assert.True(SpinWaitFile("ran.txt", 1));
        lExample.Input("{Hold O}m");
        lExample.Input("{Release O}{Hold I}m");
        Assert.True(SpinWaitFile("ran.txt", 2));
        lExample.Output();
    }

    /// <summary>
    /// The script appends the shell's process id to ran.txt, so each run adds a line; the execute
    /// bit lets it run.
    /// </summary>
    private static void WriteBatchFile()
    {
        File.WriteAllText("hello.sh", "#!/bin/sh\necho $$ >> ran.txt\n");
        File.SetUnixFileMode("hello.sh", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// Polls for up to 15 seconds until the file exists with at least the given number of lines.
    /// </summary>
    private static bool SpinWaitFile(string _file, int _lines)
    {
        return System.Threading.SpinWait.SpinUntil(() => File.Exists(_file) && File.ReadAllLines(_file).Length >= _lines, 15000);
    }
}
