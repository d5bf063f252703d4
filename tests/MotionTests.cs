/*
 * Runs the MetaMotion dice and product wall clients against a local TcpListener that plays the
 * sensor. The app connects to SensorPort, and Send writes one JSON frame holding a quaternion as
 * w, x, y, z strings, waits and steps three frames so the frame is read and applied. Turn builds
 * the quaternion for a turn about a sensor axis. Tests check the sensor's rotation and log, dice
 * face and area events, messages to a CraftPad WebSocket server, appearance changes, and a replay
 * from quaternions.txt that saves JPEG images.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts.MetaMotion;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class MotionTests : StandInTest
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, which the constructor reads back after Start and passes
    /// to the scene.
    /// </summary>
    private readonly TcpListener m_sensor = new TcpListener(IPAddress.Loopback, 0);
    /// <summary>
    /// Accepted by the first Send, so tests that never send do not block on AcceptTcpClient; closed
    /// in Dispose.
    /// </summary>
    private TcpClient m_client;

    public MotionTests()
    {
        m_sensor.Start();
        Scenes.SensorPort = ((IPEndPoint)m_sensor.LocalEndpoint).Port;
        Scenes.CraftPadPort = FreePort();
    }

    public override void Dispose()
    {
        base.Dispose();
        m_client?.Close();
        m_sensor.Stop();
    }

    private void Send(float _w, float _x, float _y, float _z)
    {
        // AcceptTcpClient blocks until the app connects, so the first Send must come after
        // Player.Start.
        m_client = m_client ?? m_sensor.AcceptTcpClient();
        // Invariant culture keeps '.' as the decimal separator, and doubled braces emit literal
        // JSON braces: 0.5 for every value gives [{"q":["0.5","0.5","0.5","0.5"]}].
        m_client.GetStream().Write(Encoding.UTF8.GetBytes(string.Format(System.Globalization.CultureInfo.InvariantCulture, "[{{\"q\":[\"{0}\",\"{1}\",\"{2}\",\"{3}\"]}}]", _w, _x, _y, _z)));
        // The pause gives the bytes time to reach the app before frames are stepped.
        Thread.Sleep(50);
        Frames(3);
    }

    private void Turn(float _degrees, Vector3 _sensorAxis)
    {
        // Axis-angle to quaternion: w = cos(θ/2) and the vector part is axis·sin(θ/2); 90 degrees
        // about x gives (0.7071, 0.7071, 0, 0).
        float lHalf = _degrees * Mathf.Deg2Rad / 2f;
        Send(Mathf.Cos(lHalf), _sensorAxis.x * Mathf.Sin(lHalf), _sensorAxis.y * Mathf.Sin(lHalf), _sensorAxis.z * Mathf.Sin(lHalf));
    }

    [Fact]
    public void SensorFramesTurnTheSensorAreLoggedAndTheConnectionClosesOnDisable()
    {
        // An empty face-tag list, so the dice scene starts with no tag mapping.
        File.WriteAllText("FaceTags.json", "[]");
        Player.Start("dice");
        Send(0.5f, 0.5f, 0.5f, 0.5f);
        Quaternion lRotation = GameObject.Find("Sensor").transform.rotation;
        // The sensor quaternion (w, x, y, z) = (0.5, 0.5, 0.5, 0.5) comes out in Unity with x -0.5
        // and y, z, w 0.5, so the sensor's x component arrives negated.
        Assert.Equal(new[] { 0.5f, -0.5f, 0.5f, 0.5f }, new[] { lRotation.x, lRotation.y, lRotation.z, lRotation.w });
        // Each raw frame is written as one line to quaternions_logged.txt.
        Assert.Contains("[{\"q\":[\"0.5\",\"0.5\",\"0.5\",\"0.5\"]}]", File.ReadAllLines("quaternions_logged.txt"));

        // Disabling the client closes its connection, so a read on the test side returns 0 bytes,
        // end of stream, within the five-second timeout.
        Find<MetaMotionDiceClient>("Sensor").enabled = false;
        m_client.ReceiveTimeout = 5000;
        Assert.Equal(0, m_client.GetStream().Read(new byte[16], 0, 16));
    }

    [Fact]
    public void TheUpFaceAndTheHeadingSectorAreSentWhenTheyChange()
    {
        File.WriteAllText("FaceTags.json", "[]");
        var lDice = new Recorder(typeof(IDiceUpFaceChangedTriggerData), typeof(IDiceAreaChangedTriggerData));
        Player.Start("dice");
        // Only changes are reported: these inputs give four events, face Face+Y, area 4, area 0
        // and face Face-Z, in that order.
        Send(1, 0, 0, 0);
        Turn(100, Vector3.forward);
        Type("{KeypadEnter}");
        Turn(90, Vector3.right);
        Assert.Equal(new[] { "face Face+Y", "area 4", "area 0", "face Face-Z" }, lDice.Received.Select(d =>
            d is IDiceUpFaceChangedTriggerData lFace ? "face " + lFace.UpFaceName : "area " + ((IDiceAreaChangedTriggerData)d).AreaIndex));
    }

    [Fact]
    public void TheCraftPadGetsTheTagOfTheUpFaceAndOfDigitKeys()
    {
        // Face+Y maps to top and Face-Z to front; after the 90 degree turn about right the up face
        // is Face-Z, so the pad receives front.
        File.WriteAllText("FaceTags.json", "[{\"face\":\"Face+Y\",\"tag\":\"top\"},{\"face\":\"Face-Z\",\"tag\":\"front\"}]");
        var lMessages = new BlockingCollection<string>();
        var lConnected = new ManualResetEventSlim();
        // The listener accepts one WebSocket and queues each received text message; the loop ends
        // once the socket leaves Open.
        var lServer = new HttpListener();
        lServer.Prefixes.Add("http://127.0.0.1:" + Scenes.CraftPadPort + "/");
        lServer.Start();
        Task.Run(async () =>
        {
            WebSocket lSocket = (await (await lServer.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            lConnected.Set();
            var lBuffer = new byte[256];
            while (lSocket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult lResult = await lSocket.ReceiveAsync(new ArraySegment<byte>(lBuffer), CancellationToken.None);
                lMessages.Add(Encoding.UTF8.GetString(lBuffer, 0, lResult.Count));
            }
        });
        Player.Start("dice");
        // StepUntil steps frames until the server side has accepted the app's connection.
        Assert.True(Player.StepUntil(() => lConnected.IsSet));
        // The pad drops what it sends before its own side of the connection is open.
        var lPadSocket = typeof(MetaMotionDiceCraftPadInterface).GetField("m_clientWebSocket", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        Assert.True(Player.StepUntil(() => ((ClientWebSocket)lPadSocket.GetValue(Find<MetaMotionDiceCraftPadInterface>("Sensor"))).State == WebSocketState.Open));
        Turn(90, Vector3.right);
        string lFirst = null, lSecond = null;
        Assert.True(Player.StepUntil(() => lMessages.TryTake(out lFirst)));
        // DiceTag comes with the face change, and key 1 then sends OnTag with the current face's
        // tag.
        Type("1");
        Assert.True(Player.StepUntil(() => lMessages.TryTake(out lSecond)));
        Assert.Equal(new[] { "DiceTag:front", "OnTag:front" }, new[] { lFirst, lSecond });
        lServer.Close();
    }

    [Fact]
    public void KeyNGivesThePartsTheNextAppearance()
    {
        // Two appearances: the first sets Cap to Silver, the second sets Cap to Gold and Body to
        // Black.
        File.WriteAllText("Appearances.json", "[{\"PartDefinitions\":[{\"MeshName\":\"Cap\",\"MaterialName\":\"Silver\"}]}," +
            "{\"PartDefinitions\":[{\"MeshName\":\"Cap\",\"MaterialName\":\"Gold\"},{\"MeshName\":\"Body\",\"MaterialName\":\"Black\"}]}]");
        Player.Start("wall");
        Send(1, 0, 0, 0);
        // The first n goes to the second appearance and the next wraps to the first; 30 frames let
        // each blend finish.
        Type("n");
        Frames(30);
        Assert.Equal("Gold", Find<MeshRenderer>("Sensor/Product/Cap").sharedMaterial.name);
        Assert.Equal("Black", Find<MeshRenderer>("Sensor/Product/Body").sharedMaterial.name);
        Type("n");
        Frames(30);
        Assert.Equal("Silver", Find<MeshRenderer>("Sensor/Product/Cap").sharedMaterial.name);
    }

    [Fact]
    public void ReplayGrowsPlaysShakesToAnotherAppearanceSavesAndShrinks()
    {
        File.WriteAllText("Appearances.json", "[{\"PartDefinitions\":[{\"MeshName\":\"Cap\",\"MaterialName\":\"Silver\"}]},{\"PartDefinitions\":[{\"MeshName\":\"Cap\",\"MaterialName\":\"Gold\"}]}]");
        // Each value x is sin(θ/2) of a small turn about x, written as [w, x, 0, 0] with w =
        // sqrt(1 - x²) so the quaternion stays unit; 0.004 alternating with 0 is a slight wobble,
        // 0.02 with 0 a shake, 20 frames in all.
        float[] lSmall = { 0f, 0.004f, 0f, 0.004f, 0f, 0.004f, 0f, 0.004f, 0f, 0.004f };
        float[] lShake = { 0f, 0.02f, 0f, 0.02f, 0f, 0.02f, 0f, 0.02f, 0f, 0f };
        File.WriteAllLines("quaternions.txt", lSmall.Concat(lShake).Select(x => string.Format(System.Globalization.CultureInfo.InvariantCulture, "[{{\"q\":[{0},{1},0,0]}}]", Mathf.Sqrt(1 - x * x), x)));
        Player.Start("wall replay");
        // With random appearances on, the shake still has to pick another appearance, and with two
        // listed that is Gold.
        Find<MetaMotionProductWallClient>("Sensor").m_randomizeAppearances = true;
        Transform lProduct = GameObject.Find("Sensor/Product").transform;
        Frames(1);
        // The product grows from scale 0 to 1 over the first frames and keeps Silver through the
        // slight wobble.
        Assert.Equal(Vector3.zero, lProduct.localScale);
        Frames(5);
        Assert.Equal(Vector3.one, lProduct.localScale);
        Frames(10);
        Assert.Equal("Silver (Instance)", Find<MeshRenderer>("Sensor/Product/Cap").sharedMaterial.name);
        Frames(30);
        // After the shake the product is Gold and shrunk to 0, with 45 images saved, the last
        // numbered 000044; FF D8 is the JPEG start-of-image marker.
        Assert.Equal("Gold", Find<MeshRenderer>("Sensor/Product/Cap").sharedMaterial.name);
        Assert.Equal(Vector3.zero, lProduct.localScale);
        Assert.Equal(45, Directory.GetFiles("generated_files", "image_*.jpg").Length);
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes("generated_files/image_000044.jpg").Take(2));
    }
}
