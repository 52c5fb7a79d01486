// Stand-in for the game's network: a server and its clients over TCP on this machine (127.0.0.1,
// the port from the command line). Carries what the plugin reads across machines: peers with
// their ids, names and positions, routed RPC both ways, the server's time and global keys, and
// named channels for other traffic (Crucible's). One line a message, its fields base64.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

public static class GameNetwork
{
    sealed class Link
    {
        public TcpClient Client;
        public StreamWriter Writer;
        public ZNetPeer Peer;
        public void Send(params string[] fields)
        {
            try { lock (this) { Writer.Write(string.Join("\t", fields.Select(f => Convert.ToBase64String(Encoding.UTF8.GetBytes(f ?? "")))) + "\n"); Writer.Flush(); } }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }

    static readonly ConcurrentQueue<(Link Link, string[] Fields)> Inbox = new ConcurrentQueue<(Link, string[])>();
    static readonly List<Link> Links = new List<Link>();
    static readonly Dictionary<string, Action<ZNetPeer, string>> Channels = new Dictionary<string, Action<ZNetPeer, string>>();
    static TcpListener listener;
    static Link server;
    static float sincePosition;

    /// <summary>Handlers of named messages, from a client (peer) or the server.</summary>
    public static void Handle(string channel, Action<ZNetPeer, string> handler)
    {
        if (handler == null) Channels.Remove(channel);
        else Channels[channel] = handler;
    }

    public static void Send(ZNetPeer peer, string channel, string text) => Links.FirstOrDefault(l => l.Peer == peer)?.Send("msg", channel, text);
    public static void SendToServer(string channel, string text) => server?.Send("msg", channel, text);

    /// <summary>Listens for clients on 127.0.0.1; port 0 takes a free one. Returns the port.</summary>
    public static int Listen(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        int bound = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(() =>
        {
            try
            {
                while (true) Read(new Link { Client = listener.AcceptTcpClient() });
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
        ZoneSystem.KeySet = (name, value) => { foreach (Link l in Links) l.Send(value == null ? "unkey" : "key", name, value ?? ""); };
        ZRoutedRpc.instance.Send = Route;
        GameOutput.Line("[net] listening on 127.0.0.1:" + bound);
        return bound;
    }

    /// <summary>Joins the server on 127.0.0.1:port; returns its world (name and UID) and time.</summary>
    public static World Connect(int port, long id, string playerName)
    {
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        server = new Link { Client = client, Writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) };
        server.Send("hello", id.ToString(CultureInfo.InvariantCulture), playerName);
        var reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
        string[] welcome = Decode(reader.ReadLine());
        if (welcome == null || welcome[0] != "welcome") throw new IOException("The server did not answer.");
        server.Peer = new ZNetPeer
        {
            m_uid = long.Parse(welcome[1], CultureInfo.InvariantCulture), m_server = true, m_playerName = "server",
            m_rpc = new ZRpc { m_uid = long.Parse(welcome[1], CultureInfo.InvariantCulture) },
        };
        var world = new World { m_name = welcome[2], m_uid = long.Parse(welcome[3], CultureInfo.InvariantCulture), m_time = double.Parse(welcome[4], CultureInfo.InvariantCulture) };
        Read(server, reader);
        GameOutput.Line("[net] joined " + world.m_name + " on 127.0.0.1:" + port);
        return world;
    }

    /// <summary>After the client's world is open: the server becomes its peer and RPC goes there.</summary>
    internal static void Joined()
    {
        ZNet.instance.m_peers.Add(server.Peer);
        // Only args[0] travels, cast to a string, so a routed call here carries exactly one string
        // argument. The game packs any number of parameters of several types into each routed
        // call.
        ZRoutedRpc.instance.Send = (target, method, args) => server.Send("rpc", target.ToString(CultureInfo.InvariantCulture), ZRoutedRpc.instance.m_id.ToString(CultureInfo.InvariantCulture), method, (string)args[0]);
    }

    static void Read(Link link, StreamReader reader = null)
    {
        link.Writer ??= new StreamWriter(link.Client.GetStream(), new UTF8Encoding(false));
        reader ??= new StreamReader(link.Client.GetStream(), new UTF8Encoding(false));
        new Thread(() =>
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null) Inbox.Enqueue((link, Decode(line)));
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            Inbox.Enqueue((link, new[] { "closed" }));
        }) { IsBackground = true }.Start();
    }

    static string[] Decode(string line) => line?.Split('\t').Select(f => Encoding.UTF8.GetString(Convert.FromBase64String(f))).ToArray();

    /// <summary>Each frame: what arrived, then the server's time to its clients, or the client's
    /// position to its server.</summary>
    internal static void Pump()
    {
        while (Inbox.TryDequeue(out var message)) Receive(message.Link, message.Fields);
        ZNet net = ZNet.instance;
        if (net == null) return;
        if (listener != null) foreach (Link l in Links) l.Send("time", net.m_netTime.ToString("R", CultureInfo.InvariantCulture));
        if (server != null && Player.m_localPlayer != null && (sincePosition += Time.deltaTime) >= 1f)
        {
            sincePosition = 0f;
            Vector3 p = Player.m_localPlayer.transform.position;
            server.Send("pos", F(p.x), F(p.y), F(p.z));
        }
    }

    static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);
    static float P(string v) => float.Parse(v, CultureInfo.InvariantCulture);

    static void Receive(Link link, string[] m)
    {
        ZNet net = ZNet.instance;
        switch (m[0])
        {
            case "hello":
                link.Peer = new ZNetPeer { m_uid = long.Parse(m[1], CultureInfo.InvariantCulture), m_playerName = m[2] };
                link.Peer.m_rpc = new ZRpc { m_uid = link.Peer.m_uid, m_admin = net != null && net.IsAdmin(m[2]) };
                Links.Add(link);
                net?.m_peers.Add(link.Peer);
                link.Send("welcome", ZRoutedRpc.instance.m_id.ToString(CultureInfo.InvariantCulture), ZNet.World.m_name,
                    ZNet.World.m_uid.ToString(CultureInfo.InvariantCulture), net.m_netTime.ToString("R", CultureInfo.InvariantCulture));
                foreach (var key in ZoneSystem.instance.m_globalKeys) link.Send("key", key.Key, key.Value);
                GameOutput.Line("[net] " + m[2] + " joined (" + m[1] + ")");
                break;
            case "closed":
                Links.Remove(link);
                if (link.Peer != null) { net?.m_peers.Remove(link.Peer); GameOutput.Line("[net] " + link.Peer.m_playerName + " left"); }
                if (link == server) { server = null; GameOutput.Line("[net] the server closed the connection"); }
                break;
            case "time":
                if (net != null) net.m_netTime = double.Parse(m[1], CultureInfo.InvariantCulture);
                break;
            case "key":
                ZoneSystem.instance?.m_globalKeys.Remove(m[1]);
                ZoneSystem.instance?.m_globalKeys.Add(m[1], m[2]);
                break;
            case "unkey":
                ZoneSystem.instance?.m_globalKeys.Remove(m[1]);
                break;
            case "pos":
                if (link.Peer != null) link.Peer.m_refPos = new Vector3(P(m[1]), P(m[2]), P(m[3]));
                break;
            case "rpc":
                long target = long.Parse(m[1], CultureInfo.InvariantCulture), sender = long.Parse(m[2], CultureInfo.InvariantCulture);
                if (listener != null && target != ZRoutedRpc.instance.m_id) Route(target, m[3], new object[] { m[4] }, link);
                if (target == ZRoutedRpc.instance.m_id || target == ZRoutedRpc.Everybody) ZRoutedRpc.instance.Receive(sender, m[3], new object[] { m[4] });
                break;
            case "msg":
                if (Channels.TryGetValue(m[1], out var handler)) handler(link.Peer, m[2]);
                break;
        }
    }

    /// <summary>On the server: a routed call goes to its peer, or to every peer but its sender.</summary>
    static void Route(long target, string method, object[] args) => Route(target, method, args, null);

    static void Route(long target, string method, object[] args, Link from)
    {
        string sender = from?.Peer != null ? from.Peer.m_uid.ToString(CultureInfo.InvariantCulture) : ZRoutedRpc.instance.m_id.ToString(CultureInfo.InvariantCulture);
        foreach (Link l in Links.Where(l => l != from && (target == ZRoutedRpc.Everybody || l.Peer?.m_uid == target)))
            l.Send("rpc", target.ToString(CultureInfo.InvariantCulture), sender, method, (string)args[0]);
    }

    /// <summary>Closes every connection.</summary>
    public static void Stop()
    {
        listener?.Stop();
        listener = null;
        foreach (Link l in Links.ToList()) l.Client.Close();
        Links.Clear();
        server?.Client.Close();
        server = null;
        ZoneSystem.KeySet = null;
        while (Inbox.TryDequeue(out _)) { }
    }
}
