namespace ZalleVan;

using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(ZNet), "Disconnect")]
public abstract class RemoveDisconnectedPeerFromVerified
{
    /// <summary>
    /// Only the server tracks validated peers, so clients skip this.
    /// </summary>
    static void Prefix(ZNetPeer peer, ref ZNet __instance)
    {
        var isServer = __instance.IsServer(); // This is a check to see if the game is running in server mode.
        if (!isServer)
            return;
        
        Debug.LogWarning($"Removing DC'd peer index from list");
        // Drops the entry so a stale connection is not treated as validated.
        RpcHandlers._validatedPeers.Remove(peer.m_rpc);
    }
}
