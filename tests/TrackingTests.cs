/*
 * Feeds tracking messages to the installation over a local TCP socket and checks where they put
 * the projector camera, which object is shown, the window size and the licence whitening. The test
 * class listens on a free port and hands that port to the scenes through Scenes.TrackingPort. When
 * the scene connects, Send accepts it once and keeps the same client for every later message. It
 * wraps each message as an XML document and runs frames so the scene applies it. Other tests use
 * TCPConnection directly to check how frames are split, how a partial read is held and how a
 * failed connection is retried.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using QuareRix.Base.Scripts;
using QuareRix.Base.Scripts.Common;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class TrackingTests : StandInTest
{
    /// <summary>
    /// A modelview matrix with no rotation and a translation of (1, 2, 3), in the row order the
    /// tracking server writes.
    /// </summary>
    private const string k_translation = "<modelviewMatrixLHR><data>1 0 0 1\n0 1 0 2\n0 0 1 3\n0 0 0 1</data></modelviewMatrixLHR>";
    private readonly TcpListener m_server = new TcpListener(IPAddress.Loopback, 0);
    private TcpClient m_client;

    public TrackingTests()
    {
        m_server.Start();
        // Must be set before any scene starts, because the scene connects to this port.
        Scenes.TrackingPort = ((IPEndPoint)m_server.LocalEndpoint).Port;
        Scenes.HttpPort = FreePort();
    }

    public override void Dispose()
    {
        base.Dispose();
        m_client?.Close();
        m_server.Stop();
        // Puts the static port back, since Scenes is shared by every test in the process.
        Scenes.TrackingPort = 1717;
    }

    private void Send(string _content)
    {
        // The first call blocks until the scene has connected. Later calls reuse that client.
        m_client = m_client ?? m_server.AcceptTcpClient();
        byte[] lBytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?>\n<opencv_storage>" + _content + "</opencv_storage>\n");
        m_client.GetStream().Write(lBytes, 0, lBytes.Length);
        // The pause lets the bytes reach the scene's reader before the three frames that apply the
        // message.
        Thread.Sleep(50);
        Frames(3);
    }

    private static Camera Projector { get { return Find<Camera>("Projector"); } }

    private void StartInstallation()
    {
        Player.Start("installation");
        Frames(1);
    }

    [Theory]
    [InlineData("installation")]
    [InlineData("legacy")]
    public void PlateNumbersPickTheObjectWhenTheyChange(string _scene)
    {
        var lPlates = new Recorder(typeof(IPlateChangedTriggerData));
        Player.Start(_scene);
        Frames(1);
        Send("<trackableNumber>2</trackableNumber>");
        // Sending the same plate twice records only one change.
        Send("<trackableNumber>2</trackableNumber>");
        Assert.True(GameObject.Find("Objects/Sphere").activeSelf);
        Send("<trackableNumber>1</trackableNumber>");
        Assert.True(GameObject.Find("Objects/Cube").activeSelf);
        // The recorder holds one event per change, in order: 2, then 1.
        Assert.Equal(new[] { 2, 1 }, System.Linq.Enumerable.Select(lPlates.Of<IPlateChangedTriggerData>(), p => p.NewPlate));
    }

    [Fact]
    public void TranslationWithShiftsAndFlipPlaceTheCameraAsTheFormulasGive()
    {
        // The server's numbers have a dot, whatever the separator of this machine's culture.
        UseCommaCulture();
        // Under the comma culture set above, the dotted numbers must still parse.
        StartInstallation();
        var lClient = Find<QuareRixClient>("Projector");
        lClient.m_positionShift = new Vector3(10, 0, 0);
        lClient.m_distanceShift = 0.5f;
        Send(k_translation + "<projectionMatrix><data>2 0 0 0 0 3 0.5 0 0 0 -1 -0.2 0 0 -1 0</data></projectionMatrix>");
        // The same matrix alone gives (-1, -3, 2), as the malformed-message test shows. The
        // position shift adds 10 to x, and the distance shift takes 0.5 from y, giving (9, -3.5,
        // 2).
        AssertNear(new Vector3(9f, -3.5f, 2f), Projector.transform.localPosition);
        AssertNear(new Vector3(90f, 180f, 0f), Projector.transform.localEulerAngles);
        Assert.Equal(0.5f, Projector.projectionMatrix[1, 2]);
        Assert.Equal(-0.2f, Projector.projectionMatrix[2, 3]);

        // The flip negates x (9 becomes -9) and the projection entry [1, 2] kept from the earlier
        // message (0.5 becomes -0.5), though no new projection matrix is sent.
        lClient.m_pseudoFlipVertical = true;
        Send(k_translation);
        Assert.Equal(-9f, Projector.transform.localPosition.x, 4);
        Assert.Equal(-0.5f, Projector.projectionMatrix[1, 2]);
    }

    [Fact]
    public void QuarterTurnAndLocalRotationShiftTurnTheCamera()
    {
        StartInstallation();
        // A quarter turn about y makes the camera face -x, with its up pointing along -z.
        Send("<modelviewMatrixLHR><data>0 0 1 0 0 1 0 0 -1 0 0 0 0 0 0 1</data></modelviewMatrixLHR>");
        AssertNear(new Vector3(-1, 0, 0), Projector.transform.forward);
        AssertNear(new Vector3(0, 0, -1), Projector.transform.up);

        Find<QuareRixClient>("Projector").m_localRotationShift = new Vector3(0, 0, 90);
        Find<QuareRixClient>("Projector").m_rotationShift = new Vector3(0, 90, 0);
        // Sent before the translation, so the camera's final pose comes from the last message
        // together with both shifts.
        Send("<modelviewMatrixForUnity><data>1 0 0 4 0 1 0 5 0 0 1 6 0 0 0 1</data></modelviewMatrixForUnity>");
        Send(k_translation);
        AssertNear(new Vector3(6, 5, -4), Projector.transform.localPosition);
        AssertNear(new Vector3(0, 0, 1), Projector.transform.up);
    }

    [Fact]
    public void WindowSizeIsRequestedOnceAfterTheFirstValidMessage()
    {
        StartInstallation();
        // Only the first window size applies: after 640x480 is sent, the height is still 600.
        Send("<windowWidth>800</windowWidth><windowHeight>600</windowHeight>");
        Assert.Equal(800, Screen.width);
        Send("<windowWidth>640</windowWidth><windowHeight>480</windowHeight>");
        Assert.Equal(600, Screen.height);
    }

    [Fact]
    public void ALicenceValueOtherThanFourWhitensTheCameraForTheRestOfTheRun()
    {
        StartInstallation();
        Send(k_translation);
        Send("<licensing>4</licensing>");
        // With licence 4 the screen shows the scene. Any other value turns it white, and sending 4
        // again together with a new pose does not undo it.
        Assert.Contains("output screen 1280x720 average RGBA(0.192, 0.302, 0.475, 0.000)", Player.Dump());
        Send("<licensing>3</licensing>");
        Assert.Contains("output screen 1280x720 average RGBA(1.000, 1.000, 1.000, 1.000)", Player.Dump());
        Send("<licensing>4</licensing>");
        Send(k_translation);
        Assert.Contains("output screen 1280x720 average RGBA(1.000, 1.000, 1.000, 1.000)", Player.Dump());
    }

    [Fact]
    public void MalformedMessagesAreSkippedAndTheNextGoodOneApplies()
    {
        StartInstallation();
        var lWarnings = new System.Collections.Generic.List<string>();
        Player.Logged += (_type, _message) => lWarnings.Add(_type + " " + _message);
        // A broken document and a bad trackable number are both skipped, so the camera stays at
        // zero until a good message arrives.
        Send("<broken");
        Send("<trackableNumber>x</trackableNumber>" + k_translation);
        Assert.Equal(Vector3.zero, Projector.transform.localPosition);
        Send(k_translation);
        AssertNear(new Vector3(-1f, -3f, 2f), Projector.transform.localPosition);
        // Each kind of fault is logged at its own level: a warning for XML that cannot be parsed,
        // a log line for a bad value.
        Assert.Contains(lWarnings, l => l.StartsWith("Warning Error parsing XML data"));
        Assert.Contains(lWarnings, l => l.StartsWith("Log XML Format Exception"));
    }

    [Fact]
    public void ConnectionSplitsFramesAndCanKeepOnlyTheLatest()
    {
        // Used without a scene, so the test controls exactly which bytes arrive in which read.
        var lConnection = new TCPConnection { m_connectionHost = "127.0.0.1", m_connectionPort = Scenes.TrackingPort };
        lConnection.setupSocket();
        m_client = m_server.AcceptTcpClient();
        byte[] lBytes = Encoding.UTF8.GetBytes("<opencv_storage>1</opencv_storage><opencv_storage>2</opencv_storage>");
        m_client.GetStream().Write(lBytes, 0, lBytes.Length);
        string lPose = null;
        // One write with two documents is split at each closing tag and returned in order.
        Assert.True(SpinWait.SpinUntil(() => lConnection.getNextPose(out lPose), 5000));
        Assert.Equal("<opencv_storage>1</opencv_storage>", lPose);
        Assert.True(lConnection.getNextPose(out lPose));
        Assert.Equal("<opencv_storage>2</opencv_storage>", lPose);

        m_client.GetStream().Write(lBytes, 0, lBytes.Length);
        // With the second argument true, only the newest complete pose is returned and the older
        // ones are dropped.
        Assert.True(SpinWait.SpinUntil(() => lConnection.getNextPose(out lPose, true), 5000));
        Assert.Equal("<opencv_storage>2</opencv_storage>", lPose);

        // A pose that arrives in two reads is kept until its end comes.
        m_client.GetStream().Write(Encoding.UTF8.GetBytes("<opencv_storage>3"));
        // The pause gives the first half time to be read, so the false result shows the partial
        // pose is being held, not missing.
        Thread.Sleep(100);
        Assert.False(lConnection.getNextPose(out lPose));
        m_client.GetStream().Write(Encoding.UTF8.GetBytes("4</opencv_storage>"));
        Assert.True(SpinWait.SpinUntil(() => lConnection.getNextPose(out lPose), 5000));
        Assert.Equal("<opencv_storage>34</opencv_storage>", lPose);
        lConnection.closeSocket();
    }

    [Fact]
    public void AConnectionThatFailedReadsNothingAndIsMadeLater()
    {
        // FreePort releases the port, so nothing is listening when setupSocket tries to connect
        // and the first read fails.
        int lPort = FreePort();
        var lConnection = new TCPConnection { m_connectionHost = "127.0.0.1", m_connectionPort = lPort };
        lConnection.setupSocket();
        Assert.False(lConnection.getNextPose(out string lPose));
        var lServer = new TcpListener(IPAddress.Loopback, lPort);
        lServer.Start();
        // Once a listener exists, maintainConnection connects again without a new setup.
        lConnection.maintainConnection();
        Assert.True(lConnection.IsSocketReady);
        lConnection.closeSocket();
        lServer.Stop();
    }

    [Fact]
    public void IgnoreModelviewLeavesTheCameraWhereItIs()
    {
        // The example runs in its own process on this test's ports, and its scene connects to
        // m_server.
        var lExample = new ExampleProcess("installation --ignore-modelview",
            ("EXAMPLE_TRACKING_PORT", Scenes.TrackingPort.ToString()), ("EXAMPLE_HTTP_PORT", Scenes.HttpPort.ToString()));
        Send(k_translation + "<trackableNumber>2</trackableNumber>");
        // Gives the process time to apply the message before :dump prints its scene. Output then
        // sends :quit and waits for it to exit.
        Thread.Sleep(1000);
        lExample.Input(":dump");
        string lOutput = lExample.Output();
        Assert.Contains("ModelView is ignored", lOutput);
        // The translation is ignored, so the projector stays at zero, but the trackable number
        // still selects the sphere.
        Assert.Contains("/Projector [active] local pos (0, 0, 0)", lOutput);
        Assert.Contains("/Objects/Sphere [active]", lOutput);
    }
}
