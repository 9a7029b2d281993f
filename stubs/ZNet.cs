// Stand-in for Valheim's network (global namespace): packages, one RPC connection per peer over
// loopback TCP, routed calls through the server, and the ZNet that listens or connects. Only the
// members the plug-in and the example call; the methods the plug-in patches are not inlined.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream stream = new MemoryStream();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage()
    {
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public ZPackage(byte[] data) : this()
    {
        writer.Write(data);
        stream.Position = 0;
    }

    public void Write(string data) => writer.Write(data);
    public void Write(bool data) => writer.Write(data);
    public void Write(int data) => writer.Write(data);
    public void Write(long data) => writer.Write(data);

    public void Write(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        writer.Write(data.Length);
        writer.Write(data);
    }

    public string ReadString() => reader.ReadString();
    public bool ReadBool() => reader.ReadBoolean();
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public ZPackage ReadPackage() => new ZPackage(reader.ReadBytes(reader.ReadInt32()));

    public int Size() => (int)stream.Length;
    public byte[] GetArray() => stream.ToArray();
}

// One TCP connection that carries whole packages, each behind its length.
public class ZSocket
{
    private readonly TcpClient client;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;
    private readonly string hostName;

    public ZSocket(TcpClient client)
    {
        this.client = client;
        // The host name is the remote IP address; Valheim's Steam socket gives the peer's Steam
        // ID, the form its admin list holds.
        hostName = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
        writer = new BinaryWriter(client.GetStream());
        reader = new BinaryReader(client.GetStream());
    }

    public string GetHostName() => hostName;

    public bool IsConnected() => client.Connected && !(client.Client.Poll(0, SelectMode.SelectRead) && client.Available == 0);

    // What is sent on a closed connection is lost; Recv notices the close.
    public void Send(ZPackage pkg)
    {
        try
        {
            writer.Write(pkg.Size());
            writer.Write(pkg.GetArray());
        }
        catch (IOException)
        {
        }
    }

    public ZPackage Recv()
    {
        try
        {
            return client.Available == 0 ? null : new ZPackage(reader.ReadBytes(reader.ReadInt32()));
        }
        catch (Exception)
        {
            client.Close();
            return null;
        }
    }

    public void Close() => client.Close();
}

public class ZRpc
{
    private readonly ZSocket socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> functions = new Dictionary<string, Action<ZRpc, ZPackage>>();

    public ZRpc(ZSocket socket)
    {
        this.socket = socket;
    }

    /// <summary>
    /// Only int and ZPackage parameters can be read; Valheim's ZRpc handles many more parameter
    /// types.
    /// </summary>
    public void Register<T>(string name, Action<ZRpc, T> f) =>
        functions[name] = (rpc, pkg) => f(rpc, (T)(typeof(T) == typeof(int) ? pkg.ReadInt() : (object)pkg.ReadPackage()));

    // Each parameter is a ZPackage or an int.
    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method);
        foreach (object parameter in parameters)
        {
            if (parameter is ZPackage data)
                pkg.Write(data);
            else
                pkg.Write((int)parameter);
        }
        socket.Send(pkg);
    }

    // Runs the handlers of what has arrived; false once the connection is closed. A handler's
    // exception is logged, as the game does, and the connection goes on.
    public bool Update()
    {
        for (ZPackage pkg = socket.Recv(); pkg != null; pkg = socket.Recv())
        {
            try
            {
                if (functions.TryGetValue(pkg.ReadString(), out var f))
                    f(this, pkg);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }
        // No ping or timeout is kept, so only a closed socket ends a peer, while Valheim's ZNet
        // also drops a peer whose pings stop.
        return socket.IsConnected();
    }
}

public class ZNetPeer
{
    public ZSocket m_socket;
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";

    public ZNetPeer(ZSocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }
}

// Calls addressed to a peer's uid. A client sends every call to the server; the server runs the
// calls addressed to it and passes on the others over the connection the target first called from.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly bool server;
    private readonly long id;
    private readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    private readonly Dictionary<long, ZRpc> routes = new Dictionary<long, ZRpc>();
    private readonly Dictionary<string, Action<long, ZPackage>> functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server, long id)
    {
        this.server = server;
        this.id = id;
    }

    public void AddPeer(ZNetPeer peer)
    {
        peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", Route);
    }

    public void RemovePeer(ZNetPeer peer)
    {
        peers.Remove(peer);
        foreach (long uid in routes.Where(r => r.Value == peer.m_rpc).Select(r => r.Key).ToList())
            routes.Remove(uid);
    }

    public long GetServerPeerID() => server ? id : peers.FirstOrDefault()?.m_uid ?? 0;

    public void Register<T>(string name, Action<long, T> f) => functions[name] = (sender, pkg) => f(sender, (T)(object)pkg);

    // The one parameter is a ZPackage.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(id);
        pkg.Write(targetPeerID);
        pkg.Write(methodName);
        pkg.Write((ZPackage)parameters[0]);
        Route(null, new ZPackage(pkg.GetArray()));
    }

    private void Route(ZRpc from, ZPackage pkg)
    {
        long sender = pkg.ReadLong();
        long target = pkg.ReadLong();
        if (server && from != null && !routes.ContainsKey(sender))
            routes[sender] = from;
        if (target == id || (!server && from != null))
        {
            string method = pkg.ReadString();
            ZPackage parameters = pkg.ReadPackage();
            if (functions.TryGetValue(method, out var f))
                f(sender, parameters);
            return;
        }
        // A target of 0 has no route and is dropped; in Valheim 0 is ZRoutedRpc.Everybody, passed
        // to every peer and run locally as well.
        ZRpc to = server ? (routes.TryGetValue(target, out ZRpc route) ? route : null) : peers.FirstOrDefault()?.m_rpc;
        to?.Invoke("RoutedRPC", pkg);
    }
}

public class World
{
    public string m_name;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool m_isServer;
    public static bool m_isDedicated;
    public static World m_world;

    public string m_playerName = "";

    private readonly long uid = (Guid.NewGuid().GetHashCode() & int.MaxValue) + 1L;
    private readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    private TcpListener listener;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc(m_isServer, uid);
        Debug.Log("ZNet awake");
    }

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_isDedicated;

    public ZNetPeer GetPeer(long uid) => peers.Find(p => p.m_uid == uid);

    // The admin list is the game root's adminlist.txt: one host name a line.
    public bool IsAdmin(string hostName)
    {
        string path = Path.Combine(Paths.GameRootPath, "adminlist.txt");
        return File.Exists(path) && File.ReadAllLines(path).Contains(hostName);
    }

    public void StartServer(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Debug.Log("Listening on port " + port);
    }

    public void Connect(string host, int port) => OnNewConnection(new ZNetPeer(new ZSocket(new TcpClient(host, port))));

    // One network frame: new connections, then what each peer has sent.
    public void Update()
    {
        while (listener != null && listener.Pending())
            OnNewConnection(new ZNetPeer(new ZSocket(listener.AcceptTcpClient())));
        foreach (ZNetPeer peer in peers.ToList())
        {
            if (!peer.m_rpc.Update())
                Disconnect(peer);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        ZRoutedRpc.instance.AddPeer(peer);
        // Both sides send PeerInfo as soon as they connect, with no handshake or password; Valheim
        // first exchanges ServerHandshake and ClientHandshake.
        var pkg = new ZPackage();
        pkg.Write(uid);
        pkg.Write(m_playerName);
        if (m_isServer)
            pkg.Write(m_world.m_name);
        peer.m_rpc.Invoke("PeerInfo", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = peers.Find(p => p.m_rpc == rpc);
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        if (!m_isServer)
            m_world = new World { m_name = pkg.ReadString() };
        Debug.Log($"Peer {peer.m_playerName} ({peer.m_uid}) joined");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        peers.Remove(peer);
        ZRoutedRpc.instance.RemovePeer(peer);
        peer.m_socket.Close();
        Debug.Log($"Peer {peer.m_playerName} disconnected");
    }

    private void RPC_Error(ZRpc rpc, int error) => Debug.LogError("Connection error " + error);
}
