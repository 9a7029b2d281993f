namespace ZalleVan;

using HarmonyLib;
using UnityEngine;

[HarmonyPatch]
public class RPC
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    public static void Start_Prefix()
    {
        // Only clients register here. The server registers its own handlers under several of the
        // same names in ServerPatch.
        var isServer = ZNet.m_isServer; // This is a check to see if the game is running in server mode.
        if (isServer) // If true, we know the game is running in server mode so we don't need to run the client code.
            return;

        Debug.Log("Registering client RPCs");
        // If the routed RPC instance is not yet created at Game.Start, no client handler is
        // registered at all.
        if (ZRoutedRpc.instance != null) // This is a server and client rpc at the same time.
        {
            ZRoutedRpc.instance.Register<ZPackage>("RPC_ReqWebhookData", ClientBypassCheck.RPC_RequestTestConnectionAntiCheat);
            ZRoutedRpc.instance.Register<ZPackage>("RPC_RespWebhookData", ClientBypassCheck.RPC_EventTestConnectionAntiCheat);

            ZRoutedRpc.instance.Register<ZPackage>("RPC_ReqBypassCheck", ClientBypassCheck.RPC_RequestAntiCheatBypass);
            
            ZRoutedRpc.instance.Register<ZPackage>("RPC_AdminReqBypassCheck", ClientBypassCheck.RPC_AdminRequestAntiCheatBypass);
            ZRoutedRpc.instance.Register<ZPackage>("RPC_AdminRespBypassCheck", ClientBypassCheck.RPC_AdminEventAntiCheatBypass);
            
            ZRoutedRpc.instance.Register<ZPackage>("RPC_ModReqBypassCheck", ClientBypassCheck.RPC_ModRequestAntiCheatBypass);
            ZRoutedRpc.instance.Register<ZPackage>("RPC_ModRespBypassCheck", ClientBypassCheck.RPC_ModEventAntiCheatBypass);

            ZRoutedRpc.instance.Register<ZPackage>("RPC_ReqLoadedDLLs", ClientBypassCheck.RPC_RequestLoadedDLLS);
            ZRoutedRpc.instance.Register<ZPackage>("RPC_RespLoadedDLLs", ClientBypassCheck.RPC_EventLoadedDLLS);

            ZRoutedRpc.instance.Register<ZPackage>("RPC_ReqBadRequestMsg", ClientBypassCheck.RPC_RequestBadRequestMsgAntiCheat);
            ZRoutedRpc.instance.Register<ZPackage>("RPC_RespBadRequestMsg", ClientBypassCheck.RPC_EventBadRequestMsgAntiCheat);
        }
    }

    /// <summary>
    /// Runs on every Player.Awake, so each spawn sends all three requests to the server again.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    public static void Awake_Postfix()
    {
        
        if (ZRoutedRpc.instance != null)
        {
            // Only this package carries data. The sync and bypass requests are sent with empty
            // packages.
            ZPackage pkg = new ZPackage();
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "RPC_ReqSyncBypassCheck", new ZPackage());
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "RPC_ReqBypassCheck", new ZPackage()); // Invoke the RPC to request the anti-cheat bypass check.
            Debug.LogWarning("[Client]");
            string clientString = "";

            // Names are joined with a leading colon, e.g. "a.dll" and "b.dll" give ":a.dll:b.dll".
            // The server splits on ':', so a name containing ':' would be split apart.
            foreach (string clientvalues in ZalleVan.clientFoundDLLs)
            {
                Debug.LogWarning(clientvalues.Trim());
                clientString = clientString + ":" + clientvalues.Trim();
            }
            pkg.Write(clientString);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "RPC_ReqLoadedDLLs", pkg); // Invoke the RPC to request the list of loaded DLLs.
        }
    }
}
