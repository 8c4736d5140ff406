/*
 * Carries an admin's request to remove Lyngbakr portals by name from any client to the server, and
 * sends a summary back. Request checks the name first. When this instance is the server it removes
 * the portals at once; otherwise it sends the request RPC to the server peer. Handle runs on the
 * server, checks the sending connection against the game's admin list, calls
 * WorldRunner.RemovePortals and answers on the result RPC. Both RPCs are registered on every new
 * connection.
 */
using System;
using HarmonyLib;

namespace Lyngbakr
{
    /// <summary>
    /// Lets a server admin remove portals on Lyngbakr by name.
    /// </summary>
    internal static class PortalRemoval
    {
        internal const string RequestRpc = "Lyngbakr_AdminRemovePortal";
        internal const string ResultRpc = "Lyngbakr_PortalRemovalResult";

        /// <summary>
        /// Both the requester and the server apply this test, so a 129-character name or one
        /// holding a tab or newline is refused.
        /// </summary>
        internal static bool ValidTag(string tag) =>
            !string.IsNullOrWhiteSpace(tag) && tag.Length <= 128
            && Array.TrueForAll(tag.ToCharArray(), c => !char.IsControl(c));

        internal static void Handle(ZRpc rpc, string tag)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || rpc == null) return;
            // The sender is found by matching the RPC object the call arrived on. An unknown or
            // unready connection yields no host name and is refused below.
            ZNetPeer peer = net.GetPeers().Find(p => p.m_rpc == rpc && p.IsReady());
            string host = peer?.m_rpc.GetSocket()?.GetHostName();
            // IsAdmin is the game's own server-authorised admin list.
            if (string.IsNullOrEmpty(host) || !net.IsAdmin(host)) { LyngbakrPlugin.Log.LogWarning("Rejected portal removal: connection is not a server admin."); return; }
            // The name is checked again here because the request can come from any client.
            if (!ValidTag(tag)) return;
            int n = WorldRunner.RemovePortals(tag);
            string result = $"Admin removed {n} portal(s) named '{tag}' from Lyngbakr.";
            LyngbakrPlugin.Log.LogInfo(result);
            rpc.Invoke(ResultRpc, result);
        }

        internal static string Request(string tag)
        {
            if (!ValidTag(tag)) return "Use a non-empty portal name of at most 128 characters, without control characters.";
            ZNet net = ZNet.instance;
            if (net == null) return "No world is loaded.";
            // When this instance is the server, no RPC is needed and the count is reported
            // directly.
            if (net.IsServer()) return $"Removed {WorldRunner.RemovePortals(tag)} portal(s) named '{tag}' from Lyngbakr.";
            ZNetPeer server = net.GetServerPeer();
            if (server == null) return "No server connection is available.";
            server.m_rpc.Invoke(RequestRpc, tag);
            return "Asked the server to remove matching portals on Lyngbakr. Server admin permission is required; results are recorded in the log.";
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class RegisterConnection
        {
            private static void Postfix(ZNetPeer peer)
            {
                // Registered on both sides of every connection; Handle returns at once when this
                // instance isn't the server.
                peer.m_rpc.Register<string>(RequestRpc, Handle);
                peer.m_rpc.Register<string>(ResultRpc, (rpc, message) =>
                {
                    ZNet net = ZNet.instance;
                    // The message is logged only on a client, and only when it arrived over the
                    // server's own connection.
                    if (net != null && !net.IsServer() && net.GetServerPeer()?.m_rpc == rpc) LyngbakrPlugin.Log.LogInfo(message);
                });
            }
        }
    }
}
