using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using UnityEngine.StandIn;
using QuareRix.Base.Scripts.Common;
using Xunit;

public class BrandingAndClockTests : StandInTest
{
    public BrandingAndClockTests()
    {
        Scenes.HttpPort = FreePort();
        Scenes.BrandingPort = FreePort();
    }

    private static Texture Branding()
    {
        return Find<MeshRenderer>("Product/Label").sharedMaterial.GetTexture("_Branding_texture");
    }

    /// <summary>
    /// Sends the ASCII header immediately followed by the PNG bytes of a 4x2 image whose pixel
    /// (1,1) is red, all in one write; disposing the client closes the connection, which ends the
    /// message.
    /// </summary>
    private static void SendBranding(string _header)
    {
        var lImage = new Texture2D(4, 2);
        lImage.SetPixel(1, 1, Color.red);
        using (var lClient = new TcpClient("127.0.0.1", Scenes.BrandingPort))
        {
            byte[] lBytes = Encoding.ASCII.GetBytes(_header).Concat(lImage.EncodeToPNG()).ToArray();
            lClient.GetStream().Write(lBytes, 0, lBytes.Length);
        }
    }

    [Fact]
    public void BrandingImageShowsOnTheLabelForItsDuration()
    {
        // The header's duration is written with a dot, so under a comma-decimal culture the 0.5
        // must still be read as half a second.
        UseCommaCulture();
        Player.Start("showroom");
        Frames(2);
        SendBranding("meshid:0;duration:0.5;End:SP;");
        Assert.True(Player.StepUntil(() => Branding() != null));
        Assert.Equal(4, Branding().width);
        Assert.Equal(Color.red, ((Texture2D)Branding()).GetPixel(1, 1));
        // Forty frames are expected to outlast the 0.5 second duration, after which the label's
        // branding texture is cleared again.
        Frames(40);
        Assert.Null(Branding());

        // Once the Branding object is destroyed, binding a new listener to the same port must
        // succeed, which shows the listener was released.
        UnityEngine.Object.Destroy(GameObject.Find("Branding"));
        Frames(1);
        var lListener = new TcpListener(System.Net.IPAddress.Any, Scenes.BrandingPort);
        lListener.Start();
        lListener.Stop();
    }

    [Fact]
    public void BrandingNeedsMeshZeroAndTheHeaderEnd()
    {
        var lErrors = new System.Collections.Generic.List<string>();
        Player.Logged += (_type, _message) => lErrors.Add(_type + " " + _message);
        Player.Start("showroom");
        Frames(2);
        // A mesh id other than 0 is refused with a log line, and a header lacking End:SP is not
        // acted on, so nothing shows even after 30 frames.
        SendBranding("meshid:1;duration:5;End:SP;");
        Assert.True(Player.StepUntil(() => lErrors.Any(e => e.StartsWith("Log > meshid: 1"))));
        SendBranding("meshid:0;duration:5;");
        Frames(30);
        Assert.Null(Branding());
    }

    [Fact]
    public void ClockFiresTheTimeOfEachModeAndKeysShiftTheSavedOffset()
    {
        var lTimes = new Recorder(typeof(IDateTimeChangedTriggerData));
        Player.Start("showroom");
        var lClock = Find<DateTimeManagerTrigger>("Clock");
        Type("H");
        Type("m");
        DateTime lShifted = lTimes.Of<IDateTimeChangedTriggerData>().Last().Now;
        // H and m together give an offset of 60 - 1 = 59 minutes; the half-minute margin allows
        // for the time that elapses while the test runs.
        Assert.InRange((lShifted - DateTime.Now).TotalMinutes, 58.5, 59.5);
        Assert.Equal("{\"x\":1,\"y\":-1}", File.ReadAllText("timeshift.json"));

        lClock.CurrentTimeControl = DateTimeManagerTrigger.TimeControl.Demo10h10;
        Frames(1);
        // The demo time is floored to whole minutes, so only 10:10 itself is checked and any
        // seconds are ignored.
        Assert.Equal(new TimeSpan(10, 10, 0), TimeSpan.FromMinutes(Math.Floor(lTimes.Of<IDateTimeChangedTriggerData>().Last().Now.TimeOfDay.TotalMinutes)));

        lClock.m_manualDate = "2024-02-29 12:34";
        lClock.CurrentTimeControl = DateTimeManagerTrigger.TimeControl.Manual;
        Frames(1);
        Assert.Equal(new DateTime(2024, 2, 29, 12, 34, 0), lTimes.Of<IDateTimeChangedTriggerData>().Last().Now);

        // A fresh player run must read timeshift.json back, restoring the shift of (1, -1) written
        // above.
        Player.Reset();
        Scenes.Register();
        Player.Start("showroom");
        Frames(1);
        Assert.Equal(new Vector2(1, -1), Find<DateTimeManagerTrigger>("Clock").m_timeShift);
    }

    [Fact]
    public void Demo24hRunsADayFromMidnightThenSwapsBack()
    {
        var lTimes = new Recorder(typeof(IDateTimeChangedTriggerData));
        Player.Start("showroom");
        var lClock = Find<DateTimeManagerTrigger>("Clock");
        lClock.CurrentTimeControl = DateTimeManagerTrigger.TimeControl.Demo24h;
        Frames(2);
        var lDates = lTimes.Of<IDateTimeChangedTriggerData>().Select(d => d.Now).ToList();
        Assert.Equal(DateTime.Today, lDates[0]);
        // The first fired time is midnight today, and the next is 199 seconds later.
        Assert.Equal(TimeSpan.FromSeconds(199), lDates[1] - lDates[0]);

        Frames(870);
        Assert.Equal(DateTimeManagerTrigger.TimeControl.RealClock, lClock.m_currentTimeControl);
        Assert.True(lTimes.Of<IDateTimeChangedTriggerData>().Last().Now > DateTime.Now.AddHours(23.9));
        int lCount = lTimes.Received.Count;
        // After the swap back to RealClock, the clock must fire again within the limit, and that
        // time must be the real clock, at most one second before now.
        Assert.True(Player.StepUntil(() => lTimes.Received.Count > lCount, 3));
        Assert.InRange((lTimes.Of<IDateTimeChangedTriggerData>().Last().Now - DateTime.Now).TotalSeconds, -1, 0);
    }
}
