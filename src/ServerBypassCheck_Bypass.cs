namespace ZalleVan;

using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

public partial class ServerBypassCheck
{
    /// <summary>
    /// An admin (the peer's host name is on the game's admin list) is answered with
    /// RPC_AdminRespBypassCheck, a player named in modbypass.cfg with RPC_ModRespBypassCheck.
    /// An unknown sender and anyone else get no answer.
    /// </summary>
    public static void RPC_RequestAntiCheatBypass(long sender, ZPackage pkg)
    {
        Debug.Log("Received bypass request");
        ZNetPeer zNetPeer = ZNet.instance.GetPeer(sender);
        if (zNetPeer == null)
            return;

        if (ZNet.instance.IsAdmin(zNetPeer.m_socket.GetHostName()))
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RPC_AdminRespBypassCheck", new ZPackage());
            return;
        }
        if (File.ReadAllLines(Paths.GameRootPath + "\\BepInEx\\" + ZalleVan.modbypassFileName).Contains(zNetPeer.m_playerName))
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RPC_ModRespBypassCheck", new ZPackage());
        }
    }
}
