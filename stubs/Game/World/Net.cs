// Stand-in for the game: networking in one process. A server ZNet and any number of client ZNets
// (ZNet.Connect), each side holding a ZNetPeer for the other; remote calls (ZRpc) are queued and
// delivered by ZRpc.Deliver with ZNet.instance set to the receiving side. All sides share the
// one ZDOMan.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial interface ISocket
{
    string GetHostName();
}

// The in-process socket: knows the host name of the far end.
internal record InProcessSocket(string HostName) : ISocket
{
    public string GetHostName() => HostName;
}

public partial class ZRpc
{
    private readonly ZNet m_net;
    private readonly ISocket m_socket;
    internal ZRpc m_remote;
    private bool m_closed;
    private readonly Dictionary<string, Action<ZRpc, object[]>> m_handlers = new Dictionary<string, Action<ZRpc, object[]>>();

    private static readonly List<(ZRpc to, string method, object[] args)> s_queue = new List<(ZRpc, string, object[])>();

    public ZRpc(ZNet net, ISocket socket)
    {
        m_net = net;
        m_socket = socket;
    }

    public ISocket GetSocket() => m_socket;
    internal ZNet GetNet() => m_net;

    public void Register<T>(string method, Action<ZRpc, T> handler) =>
        m_handlers[method] = (rpc, args) => handler(rpc, (T)args[0]);

    public void Invoke(string method, params object[] parameters)
    {
        if (!m_closed && !m_remote.m_closed)
        {
            s_queue.Add((m_remote, method, parameters));
        }
    }

    internal void Close()
    {
        m_closed = true;
        s_queue.RemoveAll(q => q.to == this);
    }

    // Runs queued calls, and calls they make, in up to 16 rounds.
    internal static void Deliver()
    {
        for (int round = 0; round < 16 && s_queue.Count > 0; round++)
        {
            var batch = s_queue.ToArray();
            s_queue.Clear();
            foreach (var (to, method, args) in batch)
            {
                if (to.m_closed || !to.m_handlers.TryGetValue(method, out Action<ZRpc, object[]> handler))
                {
                    continue;
                }
                ZNet before = ZNet.instance;
                ZNet.instance = to.m_net;
                try
                {
                    handler(to, args);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"[Error  : ZRpc] {method} failed: {e}");
                }
                finally
                {
                    ZNet.instance = before;
                }
            }
        }
    }
}

public partial class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZRpc m_rpc;
    public Vector3 m_refPos;
    // This peer is the server (a client's peer for its server).
    public bool m_server;
    internal bool m_ready;

    public bool IsReady() => m_ready;
    public Vector3 GetRefPos() => m_refPos;
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static ZNet s_server;

    private const string HandshakeRpc = "PeerInfo";

    private bool m_isServer;
    private long m_uid;
    private string m_worldName = "";
    private string m_gameDir = "";
    private long m_worldUID;
    // Net time = m_timeBase + (Time.time - m_timeStart).
    private double m_timeBase;
    private float m_timeStart;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    // Client: its server. Server: the peer standing for the host's own player.
    private ZNet m_server;
    private ZNetPeer m_selfPeer;
    // Host names made admins by Connect(..., admin: true).
    private readonly HashSet<string> m_addedAdmins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // A world server with a fresh ZDOMan, loading the world save if there is one.
    public static ZNet StartServer(string gameDir, string worldName, int seed, string playerName)
    {
        long uid = NewUID();
        ZDOMan.instance = new ZDOMan(uid);
        ZoneSystem.GlobalKeys.Clear();
        WorldGenerator.Initialize(seed);
        ZNet net = new GameObject("_ZNet").AddComponent<ZNet>();
        net.m_isServer = true;
        net.m_uid = uid;
        net.m_gameDir = gameDir;
        net.m_worldName = worldName;
        net.m_timeStart = Time.time;
        net.m_selfPeer = new ZNetPeer { m_uid = uid, m_playerName = playerName, m_server = true, m_ready = true };
        instance = net;
        s_server = net;
        if (!WorldSave.Load(gameDir, worldName))
        {
            net.m_worldUID = NewUID();
        }
        return net;
    }

    private static long NewUID() => Math.Abs(BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) >> 16) + 1;

    private void Update()
    {
        if (s_server == this)
        {
            ZDOMan.instance.Update(Time.deltaTime);
        }
    }

    private void OnDestroy()
    {
        if (m_isServer)
        {
            foreach (ZNetPeer p in m_peers.ToArray())
            {
                p.m_rpc.m_remote.GetNet().Disconnect();
            }
        }
        Disconnect();
        if (s_server == this)
        {
            s_server = null;
            ZDOMan.instance = null;
        }
        if (instance == this)
        {
            instance = m_server;
        }
    }

    // A client leaves: both peers go, pending calls to either end are dropped.
    private void Disconnect()
    {
        foreach (ZNetPeer p in m_peers)
        {
            ZRpc remote = p.m_rpc.m_remote;
            remote.GetNet().m_peers.RemoveAll(sp => sp.m_rpc == remote);
            remote.Close();
            p.m_rpc.Close();
            p.m_ready = false;
        }
        m_peers.Clear();
    }

    // The peers become ready when their handshakes are delivered.
    public ZNet Connect(string playerName, Vector3 refPos, bool admin = false)
    {
        ZNet client = new GameObject("_ZNet client " + playerName).AddComponent<ZNet>();
        client.m_uid = NewUID();
        client.m_server = this;
        ZRpc atServer = new ZRpc(this, new InProcessSocket(playerName));
        ZRpc atClient = new ZRpc(client, new InProcessSocket(m_selfPeer.m_playerName));
        atServer.m_remote = atClient;
        atClient.m_remote = atServer;
        ZNetPeer clientPeer = new ZNetPeer { m_uid = client.m_uid, m_playerName = playerName, m_rpc = atServer, m_refPos = refPos };
        ZNetPeer serverPeer = new ZNetPeer { m_uid = m_uid, m_playerName = m_selfPeer.m_playerName, m_rpc = atClient, m_refPos = m_selfPeer.m_refPos, m_server = true };
        m_peers.Add(clientPeer);
        client.m_peers.Add(serverPeer);
        if (admin)
        {
            m_addedAdmins.Add(playerName);
        }

        ZNet before = instance;
        try
        {
            instance = this;
            OnNewConnection(clientPeer);
            instance = client;
            client.OnNewConnection(serverPeer);
        }
        finally
        {
            instance = before;
        }
        atServer.Invoke(HandshakeRpc, m_selfPeer.m_playerName);
        atClient.Invoke(HandshakeRpc, playerName);
        return client;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer) => peer.m_rpc.Register<string>(HandshakeRpc, RPC_PeerInfo);

    private void RPC_PeerInfo(ZRpc rpc, string otherName)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer != null)
        {
            peer.m_playerName = otherName;
            peer.m_ready = true;
        }
    }

    public static ZNet GetServer() => s_server;

    public bool IsServer() => m_isServer;
    public long GetUID() => m_uid;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    public ZNetPeer GetServerPeer() => m_peers.Find(p => p.m_server);

    // The server's peer for the host's own player (not in GetPeers).
    internal ZNetPeer GetSelfPeer() => m_selfPeer;

    public double GetTimeSeconds() => m_server != null ? m_server.GetTimeSeconds() : m_timeBase + (Time.time - m_timeStart);

    public long GetWorldUID() => m_server != null ? m_server.GetWorldUID() : m_worldUID;

    public int GetNrOfPlayers() => m_server != null ? m_server.GetNrOfPlayers() : 1 + m_peers.Count(p => p.IsReady());

    // Listed in <gameDir>/adminlist.txt or made admin by Connect.
    public bool IsAdmin(string hostName)
    {
        if (m_server != null)
        {
            return m_server.IsAdmin(hostName);
        }
        string name = hostName?.Trim() ?? "";
        string path = Path.Combine(m_gameDir, "adminlist.txt");
        return name != "" && (m_addedAdmins.Contains(name) ||
            File.Exists(path) && File.ReadAllLines(path).Any(l => string.Equals(l.Trim(), name, StringComparison.OrdinalIgnoreCase)));
    }

    // The host player's position, also on its clients' peers for the server.
    public void SetReferencePosition(Vector3 pos)
    {
        m_selfPeer.m_refPos = pos;
        foreach (ZNetPeer p in m_peers)
        {
            p.m_rpc.m_remote.GetNet().GetServerPeer().m_refPos = pos;
        }
    }

    internal ZNetPeer GetPlayerPeer(long uid) =>
        m_selfPeer.m_uid == uid ? m_selfPeer : m_peers.Find(p => p.m_uid == uid && p.IsReady());

    // The first player (host first, then ready peers) other than exceptUid with pos in range.
    internal ZNetPeer FindPeerInRange(Vector3 pos, long exceptUid) =>
        new[] { m_selfPeer }.Concat(m_peers).FirstOrDefault(p => p.m_uid != exceptUid && p.IsReady() && ZNetScene.InActiveArea(pos, p.GetRefPos()));

    internal void SetWorldData(long worldUID, double netTime)
    {
        m_worldUID = worldUID;
        m_timeBase = netTime;
        m_timeStart = Time.time;
    }

    public void SaveWorld() => WorldSave.Save(m_gameDir, m_worldName);
}
