// Crucible replacement: what a client learns from its server (whether it runs Crucible, which
// products, the server-authoritative values, whether this player is an admin), and the requests
// it sends there.
using System.Collections.Generic;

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
        public static ServerInfo ServerInfo;

        public static void Tick()
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) ServerInfo = null;
        }

        public static void SendRequest(int ticket, string id, byte[] request) =>
            Plugin.RequestClient.Reply(ticket, OperationState.Failed, "NoServer", null);
    }
}
