/*
 * Tests what plugin start-up does on a server and on a client. It covers which default files are
 * written or kept, how found plugin files are listed, what happens when the anti-cheat is switched
 * off, and a registry write. Reset is called between two loads in one test, so the second load
 * starts from a clean state.
 */
namespace ZalleVan.Tests;

using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using UnityEngine;
using Xunit;

public class StartTests : GameTest
{
    [Fact]
    public void ServerWritesMissingDefaultsAndKeepsAnAdminsFiles()
    {
        string fresh = GameRoot();
        Program.Load(fresh, true);
        Assert.Equal("[BypassUsernames]", File.ReadAllText(Path.Combine(fresh, "BepInEx", "modbypass.cfg")));
        Assert.True(File.Exists(Path.Combine(fresh, "BepInEx", "config", "Renberex.ZalleVan.cfg")));
        // The cheat-disabling config the server writes must hold the same text as ZalleVan.link.
        Assert.Equal(File.ReadAllText(Path.Combine(fresh, "BepInEx", "config", "Sinai.DisableCheats.cfg")), ZalleVan.link);

        Reset();
        // The arguments are relative paths, each followed by its file contents, so an existing
        // bypass list and blocked list are kept and not overwritten.
        string kept = GameRoot("BepInEx/modbypass.cfg", "[BypassUsernames]\nBob", "BepInEx/config/Renberex.ZalleVan.cfg", "Cheat.DLL");
        Program.Load(kept, true);
        Assert.Equal("[BypassUsernames]\nBob", File.ReadAllText(Path.Combine(kept, "BepInEx", "modbypass.cfg")));
        // Blocked names are read in lowercase, so "Cheat.DLL" is stored as "cheat.dll".
        Assert.Equal(new[] { "cheat.dll" }, ZalleVan.listDLL);
    }

    [Fact]
    public void ClientListsNestedPluginsByTheirNameBelowPluginsAndReadsTheirIds()
    {
        // The empty placeholder gives plugins a sub folder for the nested plugin.
        string root = GameRoot("BepInEx/plugins/sub/placeholder", "");
        AddPlugin(root, "A.dll");
        AddPlugin(root, Path.Combine("sub", "B.dll"));
        Program.Load(root, false);
        // Names are lowercased and given relative to the plugins folder. They are sorted here
        // because the order they are found in is not fixed.
        Assert.Equal(new[] { "a.dll", Path.Combine("sub", "b.dll") }, ZalleVan.clientFoundDLLs.OrderBy(n => n));
        // pluginIds is private and static, so it is read through reflection.
        var pluginIds = (System.Collections.Generic.List<string>)typeof(ZalleVan).GetField("pluginIds", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.Contains("ZalleVan/ZalleVan/1.0.0", pluginIds);
    }

    [Fact]
    public void AntiCheatSwitchedOffScansNothingAndShowsTheBlockedWindow()
    {
        // This switch lives in ZalleVan.cfg, not in Renberex.ZalleVan.cfg.
        string root = GameRoot("BepInEx/config/ZalleVan.cfg", "[General]\nAntiCheatENABLED = false\n");
        AddPlugin(root, "A.dll");
        ZalleVan plugin = Program.Load(root, false);
        // SendMessage calls the OnGUI callback by name, so the blocked window gets drawn.
        plugin.SendMessage("OnGUI");
        Assert.Empty(ZalleVan.clientFoundDLLs);
        Assert.Contains("YOU HAVE BEEN BLOCKED FROM PLAYING ON THIS SERVER.", Output);
    }

    [Fact]
    public void DedicatedServerNoticeIsLoggedOnADedicatedServerOnly()
    {
        Program.Load(GameRoot(), true);
        Assert.Contains("Running on a dedicated server", Output);

        Reset();
        Program.Load(GameRoot(), false);
        Assert.DoesNotContain("Running on a dedicated server", Output);
    }

    [Fact]
    public void RegistryKeyCanBeWritten()
    {
        Assert.True(RegTest.TESTREG());
    }
}
