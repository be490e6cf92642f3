/*
 * Sends food settings between server and clients over two named RPCs, both registered on every new
 * connection. The server sends its Local settings, with an admin flag per receiver, when a peer's
 * info arrives and from BroadcastIfServer; clients store them as Server and call Changed. Admin
 * clients send edits with RPC_SET, and the server checks admin rights before saving. Every package
 * starts with ProtocolVersion, and on a mismatch the package is not applied.
 */
using BepInEx.Logging;
using HarmonyLib;
using ModHub;
using UnityEngine;

namespace FoodTweaks
{
    internal static class FoodSync
    {
        public const string RPC = "FoodTweaks_Sync";
        public const string RPC_SET = "FoodTweaks_Set";

        private const int ProtocolVersion = 1;

        /// <summary>
        /// Package layout is version int, receiver admin bool, serialized settings string; Receive
        /// reads them in the same order.
        /// </summary>
        internal static ZPackage Build(bool receiverIsAdmin)
        {
            var p = new ZPackage();
            p.Write(ProtocolVersion);
            p.Write(receiverIsAdmin);
            p.Write(FoodTweaksPlugin.Local.Serialize());
            return p;
        }

        public static void Receive(ZRpc rpc, ZPackage p)
        {
            // Only clients apply synced settings; on the server this RPC is ignored.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;

            int protocol = p.ReadInt();
            if (protocol != ProtocolVersion)
            {
                FoodTweaksPlugin.Log.LogWarning($"Server FoodTweaks protocol {protocol} != {ProtocolVersion}. Update the mod on both sides.");
                return;
            }

            FoodTweaksPlugin.IsAdminOnServer = p.ReadBool();
            FoodTweaksPlugin.Server = FoodData.Parse(p.ReadString());
            FoodTweaksPlugin.Log.LogInfo("Received FoodTweaks settings from server");
            FoodTweaksPlugin.Changed();
        }

        public static void BroadcastIfServer()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer == null) continue;
                // Each peer gets its own admin flag; peers without an RPC object are skipped.
                peer.m_rpc?.Invoke(RPC, Build(HubNet.IsAdmin(peer)));
            }
        }

        /// <summary>
        /// Returns false only when no server RPC is available; true means the package was sent, not
        /// that the server accepted it.
        /// </summary>
        public static bool SendToServer(FoodData data)
        {
            var rpc = HubNet.ServerRpc();
            if (rpc == null) return false;

            var p = new ZPackage();
            p.Write(ProtocolVersion);
            p.Write(data.Serialize());
            rpc.Invoke(RPC_SET, p);
            return true;
        }

        public static void ReceiveSet(ZRpc rpc, ZPackage p)
        {
            if (!HubNet.IsServer) return;

            var peer = HubNet.FindPeer(rpc);
            // Non-admin senders are rejected before the package is read.
            if (!HubNet.IsAdmin(peer))
            {
                FoodTweaksPlugin.Log.LogWarning($"Ignored FoodTweaks settings from non-admin {peer?.m_playerName ?? "?"}");
                return;
            }

            if (p.ReadInt() != ProtocolVersion) return;

            FoodTweaksPlugin.SaveLocal(FoodData.Parse(p.ReadString()));
            FoodTweaksPlugin.Log.LogInfo("FoodTweaks settings changed by admin " + peer.m_playerName);
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class Patch_ZNet_OnNewConnection
    {
        private static void Postfix(ZNetPeer peer)
        {
            if (peer == null) return;
            peer.m_rpc?.Register<ZPackage>(FoodSync.RPC, FoodSync.Receive);
            peer.m_rpc?.Register<ZPackage>(FoodSync.RPC_SET, FoodSync.ReceiveSet);
        }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class Patch_ZNet_RPC_PeerInfo
    {
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            if (!__instance.IsServer() || rpc == null) return;
            // Sends the current settings to a peer as soon as its info arrives, tagged with that
            // peer's admin status.
            rpc.Invoke(FoodSync.RPC, FoodSync.Build(HubNet.IsAdmin(HubNet.FindPeer(rpc))));
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class Patch_ZNet_OnDestroy
    {
        private static void Postfix()
        {
            // Changed fires only if server data existed, so leaving a world that had none triggers
            // no reload.
            bool had = FoodTweaksPlugin.Server != null;
            FoodTweaksPlugin.Server = null;
            FoodTweaksPlugin.IsAdminOnServer = false;
            if (had) FoodTweaksPlugin.Changed();
        }
    }
}
