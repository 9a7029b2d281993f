/*
 * Server-side handlers for routed RPCs that ServerPatch registers. A sync request from a known
 * peer gets an empty package back on RPC_RespWebhookData, and an unknown sender gets a "Bad
 * request" text instead. The DLL handler splits the client's colon-joined list, compares each name
 * with ZalleVan.listDLL and reports the first match back to the sender.
 */
namespace ZalleVan;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch]
public partial class ServerBypassCheck
{
    public static void RPC_RequestSyncAntiCheat(long sender, ZPackage pkg)
    {
        Debug.Log("Received sync request");
        // A sender with no peer found takes the bad-request branch below.
        if (ZNet.instance.GetPeer(sender) != null)
        {
            ZPackage zpackage = new ZPackage();
            string text = EnvMan.instance.m_debugTime.ToString();
            zpackage.Write(text);
            ZPackage zpackage2 = new ZPackage();
            string text2 = EnvMan.instance.m_debugEnv;
            zpackage2.Write(text2);
            Debug.Log("Sending sync response");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RPC_RespWebhookData", new object[]
            {
                new ZPackage()
            });
        }
        else
        {
            ZPackage zpackage3 = new ZPackage();
            zpackage3.Write("Bad request");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RPC_RespBadRequestMsg", new object[]
            {
                zpackage3
            });
        }
    }

    public static void RPC_RequestLoadedDLLS(long sender, ZPackage pkg)
    {
        Debug.Log("Received loaded DLL list");
        ZNetPeer zNetPeer = ZNet.instance.GetPeer(sender);
        if (zNetPeer != null)
        {
            ZPackage zpackage = new ZPackage();
            // The client joins names with a leading ':', so ":a.dll:b.dll" splits into "", "a.dll"
            // and "b.dll", all lowered.
            string text = pkg.ReadString().ToLower();
            string[] array = text.ToLower().Split(new char[] { ':' });
            List<string> anticheatEngineDLLS = ZalleVan.listDLL;
            for (int i = 0; i < array.Length; i++)
            {
                string a = array[i];
                // Comparison is exact after lowering, so listDLL entries must be stored in lower
                // case to ever match.
                bool flag2 = anticheatEngineDLLS.Contains(a.ToLower());
                if (flag2)
                {
                    Debug.Log("Found anticheat engine DLL: " + a.ToLower().Trim());
                    // The reply carries a true flag followed by the matched name, written in that
                    // order.
                    zpackage.Write(true);
                    zpackage.Write(a.ToLower());
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RPC_RespLoadedDLLs", new object[]
                    {
                        zpackage
                    });
                    // Only the first match is reported; if nothing matches, or the sender is
                    // unknown, no reply is sent at all.
                    return;
                }
            }
        }
    }
    
    /// <summary>
    /// Replies to a known peer with a fixed text on RPC_RespBadRequestMsg; senders without a peer
    /// get nothing.
    /// </summary>
    public static void RPC_RequestBadRequestMsgAntiCheat(long sender, ZPackage pkg)
    {
        if (ZNet.instance.GetPeer(sender) != null)
        {
            ZPackage zpackage = new ZPackage();
            zpackage.Write("Oh no..");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RPC_RespBadRequestMsg", new object[]
            {
                zpackage
            });
        }
    }

    public static void RPC_EventAntiCheatBypass(long sender, ZPackage pkg)
    {
    }

    public static void RPC_EventSyncAntiCheat(long sender, ZPackage pkg)
    {
    }

    public static void RPC_EventLoadedDLLS(long sender, ZPackage pkg)
    {
    }

    public static void RPC_EventBadRequestMsgAntiCheat(long sender, ZPackage pkg)
    {
    }
}
