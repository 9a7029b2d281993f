/*
 * Writes a warning to the Unity log before ZNet's Awake runs, but only when the instance reports a
 * dedicated server.
 */
namespace ZalleVan;

using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(ZNet), "Awake")]
public abstract class EnableOnDedicatedServer
{
    static void Prefix(ref ZNet __instance)
    {
        if (!__instance.IsDedicated()) return;
        Debug.LogWarning("Running on a dedicated server");
    }
}
