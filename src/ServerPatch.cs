/*
 * Before Game.Start, and only when ZNet.m_isServer is set, registers the server's handlers for the
 * bypass, sync, loaded-DLL and bad-request routed RPCs.
 */
namespace ZalleVan;

using HarmonyLib;
[HarmonyPatch]
public class ServerPatch
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    public static void Prefix()
    {
        bool isServer = ZNet.m_isServer;
        if (isServer)
        {
            // If no routed-RPC instance exists yet, nothing is registered and this method does not
            // try again.
            if (ZRoutedRpc.instance != null)
            {
                // These names must match the strings clients invoke; Player.Awake in RPC sends
                // RPC_ReqSyncBypassCheck, RPC_ReqBypassCheck and RPC_ReqLoadedDLLs.
                ZRoutedRpc.instance.Register<ZPackage>("RPC_ReqBypassCheck", ServerBypassCheck.RPC_RequestAntiCheatBypass);
                ZRoutedRpc.instance.Register<ZPackage>("RPC_RespBypassCheck", ServerBypassCheck.RPC_EventAntiCheatBypass);

                ZRoutedRpc.instance.Register<ZPackage>("RPC_ReqSyncBypassCheck", ServerBypassCheck.RPC_RequestSyncAntiCheat);
                ZRoutedRpc.instance.Register<ZPackage>("RPC_RespSyncBypassCheck", ServerBypassCheck.RPC_EventSyncAntiCheat);

                ZRoutedRpc.instance.Register<ZPackage>("RPC_ReqLoadedDLLs", ServerBypassCheck.RPC_RequestLoadedDLLS);
                ZRoutedRpc.instance.Register<ZPackage>("RPC_RespLoadedDLLs", ServerBypassCheck.RPC_EventLoadedDLLS);

                // Only the request side is registered here; RPC_RespBadRequestMsg is a name the
                // server sends to clients.
                ZRoutedRpc.instance.Register<ZPackage>("RPC_ReqBadRequestMsg", ServerBypassCheck.RPC_RequestBadRequestMsgAntiCheat);
            }
        }
    }
    
}
