using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

// Harmony's patches are global to the process: tests that load the plug-in run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One game a test, loaded as the example loads it, in a config folder of its own, with its log captured.</summary>
public abstract class Session : IDisposable
{
    /// <summary>
    /// A folder of its own per test, deleted in Dispose.
    /// </summary>
    protected readonly string Config = Path.Combine(Path.GetTempPath(), "ff-" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = Console.Out;
    protected Game Game;
    protected ZRpc Peer;

    /// <summary>
    /// The log is read from Console, and Synchronized lets other threads write to it.
    /// </summary>
    protected Session() { Console.SetOut(TextWriter.Synchronized(log)); }

    protected string Log { get { return log.ToString(); } }
    protected string CfgPath { get { return Path.Combine(Config, "lanvara.fishermansfixes.cfg"); } }
    protected string YamlPath { get { return Path.Combine(Config, "FishermansFixes", "baits.yaml"); } }

    protected Game Start(string yaml = null, int serverPort = 0, int hostPort = 0)
    {
        if (yaml != null) { Directory.CreateDirectory(Path.GetDirectoryName(YamlPath)); File.WriteAllText(YamlPath, yaml); }
        Game = new Game(Config, false, serverPort, hostPort > 0 ? "127.0.0.1" : null, hostPort);
        Game.Frame();
        return Game;
    }

    protected int Hits(string bait, string fish)
    {
        string result = Game.Execute("bite " + bait + " " + fish);
        // Takes the hit count between ": " and '/' in the bite reply.
        return int.Parse(result.Substring(result.IndexOf(": ") + 2).Split('/')[0]);
    }

    protected static void Edit(string path, string from, string to)
    {
        // Lets the write time move, since the plug-in detects changes by write time and length.
        Thread.Sleep(20);
        File.WriteAllText(path, File.ReadAllText(path).Replace(from, to));
    }

    /// <summary>Plays frames (and the test's own peer) until the condition holds, for at most five seconds.</summary>
    protected void Until(Func<bool> condition)
    {
        float end = Time.realtimeSinceStartup + 5f;
        while (!condition())
        {
            Assert.True(Time.realtimeSinceStartup < end, "timed out; log:\n" + Log);
            Game.Frame();
            // The test's own peer must be pumped too, or its RPCs never arrive.
            Peer?.Update();
            Thread.Sleep(20);
        }
    }

    protected static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The port is free again here and could be taken before the caller binds it.
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Quits before the folder is deleted, because the game holds files in it.
        Game?.Quit();
        Peer?.Dispose();
        Console.SetOut(console);
        Directory.Delete(Config, true);
    }
}
