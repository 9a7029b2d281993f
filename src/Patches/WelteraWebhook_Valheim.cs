namespace Patches;

using Discord;
using HarmonyLib;

[HarmonyPatch]
public abstract partial class WelteraWebhook
{
    /// <summary>
    /// Registers RPC_SendMessage before ZoneSystem.Start, and only when running as server.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "Start")]
    static void Prefix()
    {
        var isServer = ZNet.m_isServer; // This is a check to see if the game is running in server mode.
        if (isServer) // If true, we know the game is running in server mode so we don't need to run the client code.
        {
            ZRoutedRpc.instance.Register<ZPackage>("RPC_SendMessage", RPC_SendMessage);
        }
    }
}
