/*
 * The test plays the other end of the connection with a bare ZRpc held in Peer, while the game is
 * either a client of the test's listener or a server that the test connects to. Until pumps both
 * Game.Frame and Peer.Update, so RPCs from either side are handled only while Until runs. A client
 * that joins cleanly sends Hello with its version, then the settings package (a leading int
 * followed by Settings), then PeerInfo.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using FishermansFixes;
using Xunit;

/// <summary>Jobs 9 and 10: the plug-in on one side of the stand-in network, the test playing the other.</summary>
public class NetworkTests : Session
{
    /// <summary>
    /// These RPC names must match the ones the plug-in registers, or its handshake never sees them.
    /// </summary>
    private const string Hello = "lanvara.fishermansfixes.Hello", SettingsRpc = "lanvara.fishermansfixes.Settings";

    private void JoinTestServer()
    {
        // Port 0 lets the system choose a free port, which is read back once the listener has
        // started.
        TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        Start(hostPort: ((IPEndPoint)server.LocalEndpoint).Port);
        // This blocks until the game, started as a client, connects. The listener is then stopped
        // because only this one connection is needed.
        Peer = new ZRpc(server.AcceptTcpClient());
        server.Stop();
    }

    private int HostForTestClient()
    {
        // FreePort releases the port before the game binds it as server.
        int port = FreePort();
        Start(serverPort: port);
        Peer = Client(port);
        return port;
    }

    private static ZRpc Client(int port)
    {
        TcpClient socket = new TcpClient();
        socket.Connect(IPAddress.Loopback, port);
        return new ZRpc(socket);
    }

    [Fact]
    public void ClientPlaysByTheServersSettingsWhileItsCfgKeepsItsOwn()
    {
        JoinTestServer();
        ZPackage package = new ZPackage();
        package.Write(1);
        // The leading int 1 is the value the client accepts. A packet that starts with 2 is
        // refused in the last test. These settings give a rod recipe of Stone[7], a yaml that
        // limits FishingBait to Fish3, and treasure removal off.
        new Settings(true, true, false, true, true, "Stone[7]", false, "FishingBait:\n  fish:\n    - Fish3\n").Write(package);
        Peer.Invoke(Hello, "1.0.0");
        Peer.Invoke(SettingsRpc, package);
        Peer.Invoke("PeerInfo", new ZPackage());
        Until(() => ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected);
        Game.Wait(1.5f);
        Assert.True(Hits("FishingBait", "Fish3") > 0);
        Assert.Contains("FishingRod x1 at piece_workbench level 2: Stone[7]", Game.Execute("recipes"));
        // The client shows the server's value as read-only while its own cfg file still says true.
        Assert.EndsWith("Remove Treasure = False (read-only)", Game.Execute("status"));
        Assert.Contains("Remove Treasure = true", File.ReadAllText(CfgPath));
        Peer.Dispose();
        // After the connection closes, the client returns to its own settings and FishingBait
        // loses Fish3.
        Until(() => Game.Execute("status").EndsWith("Remove Treasure = True"));
        Assert.Equal(0, Hits("FishingBait", "Fish3"));
    }

    [Fact]
    public void ServerSendsItsSettingsAndAgainWhenTheyChange()
    {
        HostForTestClient();
        List<Settings> received = new List<Settings>();
        // Reads the leading int first so that Settings.Read starts where Settings.Write began.
        Peer.Register<ZPackage>(SettingsRpc, (rpc, package) => { package.ReadInt(); received.Add(Settings.Read(package)); });
        Peer.Invoke(Hello, "1.0.0");
        Until(() => received.Count == 1);
        // The first package carries the server's baits.yaml text unchanged.
        Assert.Equal(File.ReadAllText(YamlPath), received[0].Yaml);
        // Editing the server's cfg while the client is connected sends a second package.
        Edit(CfgPath, "Remove Treasure = true", "Remove Treasure = false");
        Until(() => received.Count == 2);
        Assert.False(received[1].Treasure);
    }

    [Fact]
    public void ServerRefusesClientsWithoutTheModOrWithAnotherVersion()
    {
        int port = HostForTestClient(), error = 0;
        string refusal = null;
        Peer.Register<int>("Error", (rpc, code) => error = code);
        // PeerInfo without a Hello counts as a client lacking the mod: error code 5 and a warning
        // in the log.
        Peer.Invoke("PeerInfo", new ZPackage());
        Until(() => error == 5);
        Assert.Contains("[Warning:FishermansFixes] This server requires FishermansFixes 1.0.0. The mod is missing. Install the matching version to join.", Log);
        Peer.Dispose();
        Peer = Client(port);
        Peer.Register<int>("Error", (rpc, code) => error = code);
        Peer.Register<string>("lanvara.fishermansfixes.Rejected", (rpc, message) => refusal = message);
        // A wrong version gets error code 3 plus a Rejected message stating both versions.
        Peer.Invoke(Hello, "0.9.0");
        Until(() => error == 3 && refusal != null);
        Assert.Equal("This server requires FishermansFixes 1.0.0. Your version is 0.9.0. Install the matching version to join.", refusal);
    }

    [Fact]
    public void ClientRefusesAServerWithoutTheMod()
    {
        JoinTestServer();
        Peer.Invoke("PeerInfo", new ZPackage());
        // A server that sends PeerInfo without Hello and settings is refused, and the client stays
        // unconnected.
        Until(() => Game.Execute("status").StartsWith("status: ErrorVersion The server must also run FishermansFixes 1.0.0 and send its settings before you can join."));
        Assert.NotEqual(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
    }

    [Fact]
    public void ClientFailsOnABadSettingsPacketAndOnTheServersRefusal()
    {
        JoinTestServer();
        ZPackage bad = new ZPackage();
        bad.Write(2);
        bad.Write("settings");
        Peer.Invoke(Hello, "1.0.0");
        Peer.Invoke(SettingsRpc, bad);
        Until(() => Game.Execute("status").StartsWith("status: ErrorVersion FishermansFixes 1.0.0: Invalid settings packet or protocol."));
        // The first game is quit before a second game starts in the same test.
        Game.Quit();
        Peer.Dispose();
        JoinTestServer();
        // The shown status keeps the letters and drops the angle brackets: "<b>Use 2.0.0</b>"
        // appears as "bUse 2.0.0/b".
        Peer.Invoke("lanvara.fishermansfixes.Rejected", "<b>Use 2.0.0</b>");
        Until(() => Game.Execute("status").StartsWith("status: ErrorVersion bUse 2.0.0/b"));
    }
}
