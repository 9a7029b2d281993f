/*
 * Handles the client side of anti-cheat routed RPCs: request handlers that do nothing here, and
 * event handlers that record what the server sent back. The event handlers, apart from the
 * connection test, return early unless the sender is the server peer. Admin and mod bypass events
 * post a chat line and set a flag on ZalleVan. The loaded-DLL event records a blocked DLL name,
 * and the bad-request event shows the server's message in chat.
 */
using HarmonyLib;

namespace ZalleVan;

[HarmonyPatch]
public class ClientBypassCheck
{
    /// <summary>
    /// The request handlers have empty bodies, so receiving any of these RPCs has no effect on this
    /// side.
    /// </summary>
    public static void RPC_AdminRequestAntiCheatBypass(long sender, ZPackage pkg)
    {
    }

    public static void RPC_RequestTestConnectionAntiCheat(long sender, ZPackage pkg)
    {
    }

    public static void RPC_ModRequestAntiCheatBypass(long sender, ZPackage pkg)
    {
    }

    public static void RPC_RequestLoadedDLLS(long sender, ZPackage pkg)
    {
    }

    public static void RPC_RequestAntiCheatBypass(long sender, ZPackage pkg)
    {
    }

    public static void RPC_RequestBadRequestMsgAntiCheat(long sender, ZPackage pkg)
    {
    }

    public static void RPC_AdminEventAntiCheatBypass(long sender, ZPackage pkg)
    {
        ZalleVan.LogInfo(_7._2("ʷ"));
        // Only the server peer can grant the bypass; an event from any other peer is logged and
        // then ignored.
        if (sender != ZRoutedRpc.instance.GetServerPeerID())
            return;

        Chat.m_instance.AddString(_7._2("ɮ"), _7._2("ʎ"), Talker.Type.Normal);
        ZalleVan.adminbypassedUser = true;
    }

    public static void RPC_EventTestConnectionAntiCheat(long sender, ZPackage pkg)
    {
        // This handler only logs, and it checks no sender because it changes no state.
        ZalleVan.LogInfo(_7._2("ˤ"));
    }

    public static void RPC_ModEventAntiCheatBypass(long sender, ZPackage pkg)
    {
        ZalleVan.LogInfo(_7._2("̌"));
        if (sender != ZRoutedRpc.instance.GetServerPeerID())
            return;

        Chat.m_instance.AddString(_7._2("ɮ"), _7._2("̰"), Talker.Type.Normal);
        ZalleVan.modbypassedUser = true;
    }

    public static void RPC_EventLoadedDLLS(long sender, ZPackage pkg)
    {
        ZalleVan.LogInfo(_7._2("ˑ"));
        // The Size() check turns away an empty package before any read is attempted.
        if (sender != ZRoutedRpc.instance.GetServerPeerID() || pkg == null || pkg.Size() <= 0)
            return;

        // Both values must be read in this order even when isBlocked is false, since they follow
        // the package's field order.
        bool isBlocked = pkg.ReadBool();
        string dllUsed = pkg.ReadString();
        // A false flag leaves bannedDLL and dllUsed as they were, so a block recorded earlier is
        // not cleared.
        if (!isBlocked)
            return;

        ZalleVan.bannedDLL = true;
        ZalleVan.dllUsed = dllUsed;
    }

    public static void RPC_EventBadRequestMsgAntiCheat(long sender, ZPackage pkg)
    {
        if (sender != ZRoutedRpc.instance.GetServerPeerID() || pkg == null || pkg.Size() <= 0)
            return;

        string message = pkg.ReadString();
        // An empty message shows no chat line.
        if (message != "")
        {
            // The server's text sits between two fixed strings, so only the middle part of the
            // chat line comes from the package.
            Chat.m_instance.AddString(
                _7._2("Ͷ"),
                _7._2("Ν") + message + _7._2("Σ"), Talker.Type.Normal);
        }
    }
}
