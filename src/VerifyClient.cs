namespace ZalleVan;

using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
public abstract class VerifyClient
{
    static bool Prefix(ZRpc rpc, ZPackage pkg, ref ZNet __instance)
    {
        // Clients always pass. The server runs RPC_PeerInfo only for peers whose version handshake
        // already succeeded, so the handshake must finish before peer info arrives.
        var isPeerValidated = !__instance.IsServer() || RpcHandlers._validatedPeers.Contains(rpc);
        if (isPeerValidated)
        {
            return true;
        }
        
        // If peer was not validated, return false, do not continue processing the original RPC_PeerInfo method, abort mission!
        Debug.LogError("Invalid peer, aborting");
        // Returning false skips the original RPC_PeerInfo for this peer.
        rpc.Invoke("Error", 3);
        return false;
    }
}
