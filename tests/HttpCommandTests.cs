/*
 * Tests for the installation scene's HTTP server. Each test gets a fresh server on a free port,
 * started two frames before the test begins. Requests are queued to the main thread, so their
 * effects appear only after further frames are run.
 */
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using QuareRix.Base.Scripts.Common;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class HttpCommandTests : StandInTest
{
    private readonly string m_url;

    public HttpCommandTests()
    {
        Scenes.HttpPort = FreePort();
        m_url = "http://127.0.0.1:" + Scenes.HttpPort;
        Player.Start("installation");
        Frames(2);
    }

    [Fact]
    public void KeyCommandTypesEveryCharacterAndOtherCommandsAreIgnored()
    {
        var lKeys = new Recorder(typeof(IKeyInputTriggerData));
        // A path outside /app is answered with 200 and an empty body, but has no effect.
        // "/app/Key" with no text types nothing, and "nn" types each character as its own key.
        Assert.Equal((HttpStatusCode.OK, ""), Get(m_url + "/other/Key/x"));
        Get(m_url + "/app/Key");
        Get(m_url + "/app/Key/nn");
        Frames(2);

        Assert.Equal("nn", new string(lKeys.Of<IKeyInputTriggerData>().Select(k => k.Key).ToArray()));
        Assert.True(GameObject.Find("Objects/Sphere").activeSelf);
    }

    [Fact]
    public void ShiftXQueryFiresOnlyWithAKnownAction()
    {
        var lShifts = new Recorder(typeof(IShiftXEventTriggerData));
        // Requests with an unknown action or no action fire nothing. The tag "Cube%201" arrives
        // decoded as "Cube 1".
        Get(m_url + "/shiftx?action=Bogus&type=Scale");
        Get(m_url + "/shiftx?type=Scale");
        Get(m_url + "/shiftx?action=Relative&type=Rotation&axis=Y&value=2.5&tag=Cube%201");
        Get(m_url + "/shiftx?action=Reset");
        Frames(2);

        Assert.Equal(new[] { "Relative Rotation Y 2.5 Cube 1", "Reset None None 0 " },
            lShifts.Of<IShiftXEventTriggerData>().Select(s => s.Action + " " + s.Type + " " + s.Axis + " " + s.Value + " " + s.Tag));

        UseCommaCulture();
        Assert.True(new URLQueryData("shiftx", "value=2.5").TryGetParameterValue("value", out float lValue));
        Assert.Equal(2.5f, lValue);
    }

    [Fact]
    public void ConfigJsonIsAnsweredOnceTheMainThreadHandledIt()
    {
        Task<string> lAnswer = new System.Net.Http.HttpClient().GetStringAsync(m_url + "/config.json");
        // The request stays pending while no frame runs and completes only once the player steps.
        Thread.Sleep(300);
        Assert.False(lAnswer.IsCompleted);
        Assert.True(Player.StepUntil(() => lAnswer.IsCompleted));
        Assert.Equal("", lAnswer.Result);
    }
}
