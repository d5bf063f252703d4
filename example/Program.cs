using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Phidgets.StandIn;
using UnityEngine.StandIn;

/// <summary>
/// dotnet run --project example -- &lt;scene&gt; [arguments of the application]. Standard input is the
/// keyboard: each line is typed in one frame ("{F8}" presses a key, "{Hold LeftControl}" and
/// "{Release LeftControl}" hold one); ":dump" prints the screen, ":click &lt;control&gt;" clicks an
/// IMGUI control, ":point &lt;object&gt;" moves the pointer onto an object (":point" off it),
/// ":quit" quits; ":tag &lt;serial&gt; &lt;tag&gt; [protocol]",
/// ":untag &lt;serial&gt;" and ":input &lt;serial&gt; &lt;index&gt; &lt;true|false&gt;" work the stand-in Phidgets devices
/// that EXAMPLE_PHIDGETS plugs in.
/// </summary>
public static class Program
{
    private const int k_framesPerLine = 5;

    public static int Main(string[] _args)
    {
        Scenes.Register();
        if (_args.Length == 0 || !Player.SceneNames.Contains(_args[0]))
        {
            Console.WriteLine("usage: dotnet run --project example -- <scene> [arguments]");
            Console.WriteLine("scenes: " + string.Join(", ", Player.SceneNames));
            return _args.Length == 0 ? 0 : 1;
        }

        var lLines = new ConcurrentQueue<string>();
        var lReader = new Thread(() =>
        {
            string lLine;
            while ((lLine = Console.ReadLine()) != null)
            {
                lLines.Enqueue(lLine);
            }
        }) { IsBackground = true };
        lReader.Start();
        Console.CancelKeyPress += (_sender, _event) => { _event.Cancel = true; lLines.Enqueue(":quit"); };

        // EXAMPLE_PHIDGETS="RFID:1000,InterfaceKit:2000" plugs in stand-in devices.
        foreach (string lDevice in (Environment.GetEnvironmentVariable("EXAMPLE_PHIDGETS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            Hardware.Attach(lDevice.Split(':')[0], int.Parse(lDevice.Split(':')[1]));
        }

        Player.Start(_args[0]);
        int lFramesToWait = 0;
        Player.Run(() =>
        {
            if (UnityEngine.Time.frameCount == 1 && Scenes.AfterFirstFrame != null)
            {
                Scenes.AfterFirstFrame();
                Scenes.AfterFirstFrame = null;
            }
            if (lFramesToWait-- > 0 || !lLines.TryDequeue(out string lLine))
            {
                return;
            }
            lFramesToWait = k_framesPerLine;
            if (lLine == ":dump")
            {
                Console.Write(Player.Dump());
            }
            else if (lLine == ":quit")
            {
                UnityEngine.Application.Quit();
            }
            else if (lLine.StartsWith(":click "))
            {
                Player.Click(lLine.Substring(7));
            }
            else if (lLine.StartsWith(":point"))
            {
                Player.PointAt(lLine.Length > 7 ? UnityEngine.GameObject.Find(lLine.Substring(7)) : null);
            }
            else if (lLine.StartsWith(":tag ") || lLine.StartsWith(":untag ") || lLine.StartsWith(":input "))
            {
                string[] lWords = lLine.Split(' ');
                if (lWords[0] == ":tag")
                {
                    Hardware.PutTag(int.Parse(lWords[1]), lWords[2], lWords.Length > 3 ? Enum.Parse<Phidgets.RFID.RFIDTagProtocol>(lWords[3]) : Phidgets.RFID.RFIDTagProtocol.PHIDGETS);
                }
                else if (lWords[0] == ":untag")
                {
                    Hardware.RemoveTag(int.Parse(lWords[1]));
                }
                else
                {
                    Hardware.SetInput(int.Parse(lWords[1]), int.Parse(lWords[2]), bool.Parse(lWords[3]));
                }
            }
            else
            {
                Keyboard.Line(lLine);
            }
        });
        // A player's process ends with its last frame, whatever threads its components left running.
        Environment.Exit(0);
        return 0;
    }
}
