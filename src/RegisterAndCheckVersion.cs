/*
 * On every new connection, before ZNet handles it, registers the version-check handler on that
 * peer's RPC and sends this mod's MOD_VERSION, so each side can compare the other's version.
 */
namespace ZalleVan;

using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
public abstract class RegisterAndCheckVersion
{
    static void Prefix(ZNetPeer peer, ref ZNet __instance)
    {
        var pkg = new ZPackage();
        Debug.LogWarning("Registering version check RPC");

        peer.m_rpc.Register<ZPackage>("Renberex_AntiCheat_Version", RpcHandlers.RPC_Renberex_AntiCheat_Version);
        Debug.LogWarning("Sending version check");
        pkg.Write(ZalleVan.MOD_VERSION);
        peer.m_rpc.Invoke("Renberex_AntiCheat_Version", new[] { pkg });
    }
}
