// Stand-in for the game's network, whose servers cannot run here: ZPackage over bytes, ZRpc over a TCP
// connection on loopback (calls by name, received calls handled when ZNet is polled), ZNetPeer, and ZNet as a
// server or a client from the settings the host gives it. Methods that FoodTweaks patches are kept from
// inlining so the patches run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage(byte[] data = null)
    {
        if (data != null) { m_stream.Write(data); m_stream.Position = 0; }
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] GetArray() => m_stream.ToArray();
}

/// <summary>A call is the method's name, then the package's length and bytes.</summary>
public class ZRpc
{
    private readonly TcpClient m_client;
    private readonly BinaryWriter m_out;
    private readonly BinaryReader m_in;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();

    public ZRpc(TcpClient client)
    {
        m_client = client;
        m_out = new BinaryWriter(client.GetStream());
        m_in = new BinaryReader(client.GetStream());
    }

    public void Register<T>(string name, Action<ZRpc, T> function) where T : ZPackage =>
        m_functions[name] = (rpc, p) => function(rpc, (T)p);

    public void Invoke(string method, ZPackage package)
    {
        var data = package.GetArray();
        try
        {
            m_out.Write(method);
            m_out.Write(data.Length);
            m_out.Write(data);
            m_out.Flush();
        }
        catch (IOException) { Close(); }
    }

    /// <summary>Handles every call that has arrived; false once the connection is closed.</summary>
    public bool Update()
    {
        try
        {
            var socket = m_client.Client;
            while (socket.Available > 0)
            {
                string method = m_in.ReadString();
                var package = new ZPackage(m_in.ReadBytes(m_in.ReadInt32()));
                if (m_functions.TryGetValue(method, out var function)) function(this, package);
            }
            return !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException) { return false; }
    }

    public void Close() => m_client.Close();
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public string m_playerName = "";

    public ZNetPeer(ZRpc rpc) { m_rpc = rpc; }
}

/// <summary>
/// Set before ZNet is added: a server listens on m_port (none when 0), a client connects to m_host:m_port and
/// names itself m_playerName; the server's admins are m_adminList.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static bool m_isServer = true;
    public static string m_host = "127.0.0.1", m_playerName = "Player";
    public static int m_port;
    public static List<string> m_adminList = new List<string>();

    public static ZNet instance;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private TcpListener m_listener;

    private void Awake()
    {
        instance = this;
        if (!m_isServer) Connect(new TcpClient(m_host, m_port));
        else if (m_port > 0) (m_listener = new TcpListener(IPAddress.Loopback, m_port)).Start();
    }

    private void Update()
    {
        while (m_listener != null && m_listener.Pending()) Connect(m_listener.AcceptTcpClient());
        foreach (var peer in m_peers.ToArray())
        {
            if (peer.m_rpc.Update()) continue;
            m_peers.Remove(peer);
            peer.m_rpc.Close();
            Console.WriteLine($"[ZNet] {(m_isServer ? peer.m_playerName : "server")} disconnected");
        }
    }

    private void Connect(TcpClient client)
    {
        var peer = new ZNetPeer(new ZRpc(client));
        m_peers.Add(peer);
        OnNewConnection(peer);
    }

    /// <summary>Both sides come here for each connection; the client then sends its name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (m_isServer) return;
        var p = new ZPackage();
        p.Write(m_playerName);
        peer.m_rpc.Invoke("PeerInfo", p);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        var peer = m_peers.Find(p => p.m_rpc == rpc);
        peer.m_playerName = pkg.ReadString();
        Console.WriteLine($"[ZNet] {peer.m_playerName} connected");
    }

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        foreach (var peer in m_peers) peer.m_rpc.Close();
        m_peers.Clear();
        m_listener?.Stop();
        instance = null;
    }
}
