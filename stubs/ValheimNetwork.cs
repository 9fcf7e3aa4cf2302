// Stand-in for Valheim's network (ZNet, ZNetPeer, ZRpc, ZPackage) and its main menu's connect-error label
// (FejdStartup), over plain TCP on the loopback address: RPCs are delivered in order on the game's frame, and a
// call to a name that is not registered is ignored, as a game without the plug-in ignores the plug-in's calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using TMPro;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }

    public void Write(int data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data); }
    public void Write(ZPackage pkg) { byte[] data = pkg.GetArray(); m_writer.Write(data.Length); m_writer.Write(data); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
    public ZPackage ReadPackage() { return new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32())); }
    public byte[] GetArray() { return m_stream.ToArray(); }
    public int Size() { return (int)m_stream.Length; }
    public int GetPos() { return (int)m_stream.Position; }
}

public class ZRpc : IDisposable
{
    private readonly TcpClient m_socket;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<byte[]> m_inbox = new ConcurrentQueue<byte[]>();
    private readonly Dictionary<string, Action<ZPackage>> m_functions = new Dictionary<string, Action<ZPackage>>();
    private volatile bool m_connected = true;

    public ZRpc(TcpClient socket)
    {
        m_socket = socket; m_stream = socket.GetStream();
        new Thread(Receive) { IsBackground = true }.Start();
    }

    private void Receive()
    {
        try
        {
            BinaryReader reader = new BinaryReader(m_stream);
            while (true) m_inbox.Enqueue(reader.ReadBytes(reader.ReadInt32()));
        }
        catch (Exception) { m_connected = false; }
    }

    public void Register<T>(string name, Action<ZRpc, T> f)
    {
        // The argument is read as an int or a string when T is one of those, and as a ZPackage for
        // any other T, so this stub's handlers receive only those three types, unlike Valheim's
        // ZRpc, which also reads types such as bool, float and long.
        m_functions[name] = pkg => f(this, (T)(typeof(T) == typeof(int) ? pkg.ReadInt() : typeof(T) == typeof(string) ? pkg.ReadString() : (object)pkg.ReadPackage()));
    }

    public void Unregister(string name) { m_functions.Remove(name); }

    public void Invoke(string method, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(method);
        foreach (object parameter in parameters)
        {
            // Only int, ZPackage and string parameters are written in this stub, and any other
            // value goes through a string cast; Valheim's ZRpc also serializes other types such as
            // bool, float and long.
            if (parameter is int number) pkg.Write(number);
            else if (parameter is ZPackage package) pkg.Write(package);
            else pkg.Write((string)parameter);
        }
        byte[] data = pkg.GetArray();
        try { m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4); m_stream.Write(data, 0, data.Length); }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException) { m_connected = false; }
    }

    public bool IsConnected() { return m_connected; }

    /// <summary>Runs, on the game's frame, the registered function of each call received so far.</summary>
    public void Update()
    {
        byte[] data;
        while (m_inbox.TryDequeue(out data))
        {
            ZPackage pkg = new ZPackage(data);
            Action<ZPackage> function;
            if (m_functions.TryGetValue(pkg.ReadString(), out function)) function(pkg);
        }
    }

    public void Dispose() { m_connected = false; m_socket.Close(); }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public bool m_server;
    public ZNetPeer(ZRpc rpc, bool server) { m_rpc = rpc; m_server = server; }
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed }

    public static ZNet instance;
    private static ConnectionStatus m_connectionStatus;
    private static bool m_isServer = true;
    private static string m_serverHost;
    private static int m_port;
    private TcpListener m_listener;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    /// <summary>The next world is hosted here; a port above 0 opens it to other players on the loopback address.</summary>
    public static void SetServer(bool server, int port) { m_isServer = server; m_port = port; }
    public static void SetServerHost(string host, int port) { m_isServer = false; m_serverHost = host; m_port = port; }
    public static ConnectionStatus GetConnectionStatus() { return m_connectionStatus; }
    public bool IsServer() { return m_isServer; }
    /// <summary>
    /// This stub always gives false, while Valheim's ZNet reports whether the game runs as a
    /// dedicated server.
    /// </summary>
    public bool IsDedicated() { return false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (m_isServer)
        {
            if (m_port > 0) { m_listener = new TcpListener(IPAddress.Loopback, m_port); m_listener.Start(); }
            return;
        }
        m_connectionStatus = ConnectionStatus.Connecting;
        TcpClient socket = new TcpClient();
        try { socket.Connect(m_serverHost, m_port); }
        catch (SocketException) { m_connectionStatus = ConnectionStatus.ErrorConnectFailed; return; }
        Add(new ZNetPeer(new ZRpc(socket), true));
    }

    private void Add(ZNetPeer peer) { m_peers.Add(peer); OnNewConnection(peer); }

    private void Update()
    {
        while (m_listener != null && m_listener.Pending()) Add(new ZNetPeer(new ZRpc(m_listener.AcceptTcpClient()), false));
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            bool open = peer.m_rpc.IsConnected();
            peer.m_rpc.Update();
            if (!open) Disconnect(peer);
        }
        if (!m_isServer && m_peers.Count == 0 && instance == this)
        {
            if (m_connectionStatus < ConnectionStatus.ErrorVersion) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
            Shutdown();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        if (!IsServer()) peer.m_rpc.Invoke("PeerInfo", new ZPackage());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        if (IsServer()) rpc.Invoke("PeerInfo", new ZPackage());
        else m_connectionStatus = ConnectionStatus.Connected;
    }

    private void RPC_Error(ZRpc rpc, int error) { m_connectionStatus = (ConnectionStatus)error; }

    public void Disconnect(ZNetPeer peer) { peer.m_rpc.Dispose(); m_peers.Remove(peer); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        if (m_listener != null) m_listener.Stop();
        m_listener = null;
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        if (instance == this) instance = null;
    }

    private void OnDestroy() { Shutdown(); }
}

public class FejdStartup : MonoBehaviour
{
    public TMP_Text m_connectionFailedError;
    private ZNet.ConnectionStatus m_shownStatus;

    private void Awake() { m_connectionFailedError = new GameObject("ConnectionFailedError").AddComponent<TMP_Text>(); }

    private void Update()
    {
        ZNet.ConnectionStatus status = ZNet.GetConnectionStatus();
        if (status != m_shownStatus && status >= ZNet.ConnectionStatus.ErrorVersion) ShowConnectError();
        m_shownStatus = status;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowConnectError()
    {
        ZNet.ConnectionStatus status = ZNet.GetConnectionStatus();
        m_connectionFailedError.text = status == ZNet.ConnectionStatus.ErrorVersion ? "Incompatible version" :
            status == ZNet.ConnectionStatus.ErrorDisconnected ? "Disconnected" : "Failed to connect";
    }
}
