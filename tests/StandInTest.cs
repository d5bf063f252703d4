using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using QuareRix.Base.Scripts.Common;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// The stand-in is one world per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts from an empty world in a temporary working folder, with 60 frames a second.
/// </summary>
public abstract class StandInTest : IDisposable
{
    private static readonly HttpClient s_http = new HttpClient();
    private readonly string m_previousDirectory = Directory.GetCurrentDirectory();
    protected readonly string m_directory;

    /// <summary>
    /// The project's FileManager keeps the public share of its first use for the process.
    /// </summary>
    protected static readonly string s_publicShare = Directory.CreateTempSubdirectory("standin-share").FullName;

    protected StandInTest()
    {
        Environment.SetEnvironmentVariable("QUARERIX_PUBLIC_SHARE", s_publicShare);
        foreach (string lFile in Directory.GetFiles(s_publicShare, "*", SearchOption.AllDirectories))
        {
            File.Delete(lFile);
        }
        Player.Reset();
        Phidgets.StandIn.Hardware.Reset();
        Environment.SetEnvironmentVariable("RFID_SOCKET_PORT", FreePort().ToString());
        Player.FrameTime = 1f / 60f;
        m_directory = Directory.CreateTempSubdirectory("standin").FullName;
        Directory.SetCurrentDirectory(m_directory);
        Scenes.Register();
    }

    public virtual void Dispose()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Player.Reset();
        Phidgets.StandIn.Hardware.Reset();
        Player.FrameTime = null;
        Directory.SetCurrentDirectory(m_previousDirectory);
        try
        {
            Directory.Delete(m_directory, true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Makes the comma the decimal separator of this thread's culture, as on many players' machines.
    /// </summary>
    protected static void UseCommaCulture()
    {
        var lCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        lCulture.NumberFormat.NumberDecimalSeparator = ",";
        CultureInfo.CurrentCulture = lCulture;
    }

    protected static int FreePort()
    {
        var lListener = new TcpListener(IPAddress.Loopback, 0);
        lListener.Start();
        int lPort = ((IPEndPoint)lListener.LocalEndpoint).Port;
        lListener.Stop();
        return lPort;
    }

    /// <summary>
    /// Sends the request while frames run; the status code and the body.
    /// </summary>
    protected static (HttpStatusCode, string) Get(string _url)
    {
        Task<HttpResponseMessage> lResponse = s_http.GetAsync(_url);
        Assert.True(Player.StepUntil(() => lResponse.IsCompleted), "no answer from " + _url);
        return (lResponse.Result.StatusCode, lResponse.Result.Content.ReadAsStringAsync().Result);
    }

    /// <summary>
    /// The example as a user starts it, in the test's working folder: lines go to its standard
    /// input; Output waits for it to quit.
    /// </summary>
    protected class ExampleProcess
    {
        private readonly Process m_process;
        private readonly Task<string> m_output;

        public ExampleProcess(string _arguments, params (string, string)[] _environment)
        {
            var lStart = new ProcessStartInfo("dotnet", "\"" + typeof(Scenes).Assembly.Location + "\" " + _arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Directory.GetCurrentDirectory(),
            };
            foreach (var lVariable in _environment)
            {
                lStart.Environment[lVariable.Item1] = lVariable.Item2;
            }
            m_process = Process.Start(lStart);
            m_output = m_process.StandardOutput.ReadToEndAsync();
        }

        public void Input(string _line)
        {
            m_process.StandardInput.WriteLine(_line);
            m_process.StandardInput.Flush();
        }

        public string Output()
        {
            Input(":quit");
            Assert.True(m_process.WaitForExit(30000), "the example did not quit");
            return m_output.Result;
        }
    }

    protected static void Frames(int _count)
    {
        for (int i = 0; i < _count; i++)
        {
            Player.Step();
        }
    }

    /// <summary>
    /// Types the text in one frame and runs two more.
    /// </summary>
    protected static void Type(string _line)
    {
        Keyboard.Line(_line);
        Frames(3);
    }

    protected static void AssertNear(Vector3 _expected, Vector3 _actual)
    {
        Assert.True((_expected - _actual).magnitude < 1e-4f, "expected " + _expected + ", got " + _actual);
    }

    protected static T Find<T>(string _path) where T : Component
    {
        return GameObject.Find(_path).GetComponent<T>();
    }

    /// <summary>
    /// Records every datum of the given types that reaches the event manager, across scene loads.
    /// </summary>
    protected class Recorder : AAction
    {
        private readonly Type[] m_types;
        public readonly List<ITriggerData> Received = new List<ITriggerData>();

        public Recorder(params Type[] _types)
        {
            m_types = _types;
            var lOwner = new GameObject("Recorder");
            UnityEngine.Object.DontDestroyOnLoad(lOwner);
            EventManager.Instance.RegisterAction(this, lOwner);
        }

        public override IEnumerable<Type> SupportedTriggerDataTypes { get { return m_types; } }

        protected override void OnTriggerFired(ITriggerData _data)
        {
            Received.Add(_data);
        }

        public IEnumerable<T> Of<T>()
        {
            return Received.OfType<T>();
        }
    }
}
