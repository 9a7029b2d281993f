/*
 * Handles the version exchange between peers and keeps the server's list of peer connections whose
 * version matched, which other patches read or remove entries from.
 */
namespace ZalleVan;

using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Patches;

public abstract class RpcHandlers
{
    /// <summary>
    /// The server adds to this list and nothing here checks for duplicates, so a connection that
    /// sends its version twice is added twice.
    /// </summary>
    public static List<ZRpc> _validatedPeers;
    static RpcHandlers()
    {
        _validatedPeers = new List<ZRpc>();
    }
    
    public static void RPC_Renberex_AntiCheat_Version(ZRpc rpc, ZPackage pkg)
    {
        string peerModVersion = pkg.ReadString();
        Debug.LogWarning($"Received version from peer: ({peerModVersion})");
        // Plain exact string comparison, so "1.0" and "1.0.0" count as different versions.
        var versionCheck = peerModVersion == ZalleVan.MOD_VERSION;
        if (!versionCheck)
        {
            if (ZNet.instance.IsServer())
            {
                Debug.LogError("Peer sent an invalid version, rejecting connection.");
                // Sends the game's Error RPC with code 3 to the peer; a client that sees a
                // mismatch only logs nothing and returns.
                rpc.Invoke("Error", 3);
            }
            return;
        }

        var isServer = ZNet.instance.IsServer(); // This is a check to see if the game is running in server mode.
        if (!isServer)
        {
            Debug.LogWarning("Server's version is the same as client's, connection approved.");
        }
        else
        {
            Debug.LogWarning("Client's version is the same as server's, peer validated.");
            _validatedPeers.Add(rpc);
        }
    }
}
