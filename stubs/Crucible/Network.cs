// Crucible replacement: Crucible's own traffic between a server and its clients, over the game's
// network. A client says hello; a server running Crucible answers with what the client needs
// (its products, the values of its server-authoritative settings, whether this player is an
// admin) and again when that changes; requests of operations go to the server and their replies
// come back. A client whose server never answers learns that the server runs no Crucible.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class ServerInfo
    {
        public bool HasCrucible;
        public bool Admin;
        public HashSet<string> Products = new HashSet<string>();
        public Dictionary<string, string> Values = new Dictionary<string, string>();
    }

    internal static class CrucibleNetwork
    {
        const float AnswerSeconds = 5f;
        public static ServerInfo ServerInfo;
        static readonly Dictionary<ZNetPeer, string> Sent = new Dictionary<ZNetPeer, string>();
        static ZNet helloSent;
        static float helloAt, sinceInfo;

        public static void Start()
        {
            GameNetwork.Handle("crucible.hello", (peer, _) => { Sent.Remove(peer); SendInfo(peer); });
            GameNetwork.Handle("crucible.info", (_, text) =>
            {
                ServerInfo last = ServerInfo;
                ServerInfo = Parse(text);
                // Products learn of new server values as of any settings change: their files
                // are reloaded, which raises ConfigReloaded.
                if (last == null || !last.Values.OrderBy(v => v.Key).SequenceEqual(ServerInfo.Values.OrderBy(v => v.Key)))
                    foreach (ConfigFile file in CyribexConfig.Scopes.Where(e => e.Value == ConfigScope.ServerAuthoritative).Select(e => e.Key.ConfigFile).Distinct().ToList())
                        file.Reload();
            });
            GameNetwork.Handle("crucible.request", OnRequest);
            GameNetwork.Handle("crucible.reply", (_, text) =>
            {
                string[] f = text.Split('\t');
                Plugin.RequestClient.Reply(int.Parse(f[0], CultureInfo.InvariantCulture), (OperationState)Enum.Parse(typeof(OperationState), f[1]),
                    f[2].Length == 0 ? null : f[2], f[3].Length == 0 ? null : Convert.FromBase64String(f[3]));
            });
        }

        public static void Stop()
        {
            foreach (string channel in new[] { "crucible.hello", "crucible.info", "crucible.request", "crucible.reply" }) GameNetwork.Handle(channel, null);
            ServerInfo = null;
        }

        public static void Tick()
        {
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer()) ServerInfo = null;
            if (net == null) { helloSent = null; return; }
            if (net.IsServer())
            {
                if ((sinceInfo += Time.deltaTime) < 1f) return;
                sinceInfo = 0f;
                foreach (ZNetPeer peer in Sent.Keys.Where(p => !net.GetPeers().Contains(p)).ToList()) Sent.Remove(peer);
                foreach (ZNetPeer peer in Sent.Keys.ToList()) SendInfo(peer);
                return;
            }
            if (helloSent != net)
            {
                helloSent = net;
                helloAt = Time.time;
                GameNetwork.SendToServer("crucible.hello", "");
            }
            else if (ServerInfo == null && Time.time - helloAt > AnswerSeconds)
            {
                ServerInfo = new ServerInfo { HasCrucible = false };
                Plugin.Log.LogInfo("The server runs no Crucible.");
            }
        }

        /// <summary>What a client needs to know, sent when it differs from what it has.</summary>
        static void SendInfo(ZNetPeer peer)
        {
            var lines = new List<string> { "admin\t" + (ZNet.instance.IsAdmin(peer.m_playerName) ? "1" : "0") };
            lines.AddRange(Plugin.Services.Products.Keys.Select(p => "product\t" + p));
            lines.AddRange(CyribexConfig.Scopes.Where(s => s.Value == ConfigScope.ServerAuthoritative)
                .Select(s => "value\t" + CyribexConfig.ValueKey(s.Key.ConfigFile, s.Key.Definition) + "\t" + s.Key.GetSerializedValue()));
            string text = string.Join("\n", lines);
            if (Sent.TryGetValue(peer, out string last) && last == text) return;
            Sent[peer] = text;
            GameNetwork.Send(peer, "crucible.info", text);
        }

        static ServerInfo Parse(string text)
        {
            var info = new ServerInfo { HasCrucible = true };
            foreach (string[] f in text.Split('\n').Select(l => l.Split('\t')))
            {
                if (f[0] == "admin") info.Admin = f[1] == "1";
                else if (f[0] == "product") info.Products.Add(f[1]);
                else if (f[0] == "value") info.Values[f[1]] = f[2];
            }
            return info;
        }

        public static void SendRequest(int ticket, string id, byte[] request) =>
            GameNetwork.SendToServer("crucible.request", ticket.ToString(CultureInfo.InvariantCulture) + "\t" + id + "\t" + Convert.ToBase64String(request));

        /// <summary>On the server: a client's request, run with the client as its sender.</summary>
        static void OnRequest(ZNetPeer peer, string text)
        {
            if (peer == null || Plugin.Services == null) return;
            string[] f = text.Split('\t');
            var context = new AuthorityContext(false, peer.m_uid.ToString(CultureInfo.InvariantCulture), ZNet.instance.IsAdmin(peer.m_playerName));
            var (state, code, reply) = Plugin.Services.Operations.Execute(f[1], context, Convert.FromBase64String(f[2]));
            GameNetwork.Send(peer, "crucible.reply", f[0] + "\t" + state + "\t" + (code ?? "") + "\t" + (reply == null ? "" : Convert.ToBase64String(reply)));
        }
    }
}
