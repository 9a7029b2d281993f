/*
 * Tests the player checks on join: who may skip them, which plugin files get a client reported,
 * and what happens when god mode is detected. Each test starts a server on a prepared game folder,
 * joins a client from its own folder, then steps frames until the expected static flags, server
 * log entries or chat output appear.
 */
namespace ZalleVan.Tests;

using System;
using System.IO;
using Example;
using Mono.Cecil;
using UnityEngine;
using Xunit;

public class PlayerCheckTests : GameTest
{
    /// <summary>
    /// Relative path of the bypass list, a section header followed by one username per line.
    /// </summary>
    private const string BypassFile = "BepInEx/modbypass.cfg";

    [Fact]
    public void BypassAnswersAnAdminAndAListedPlayerOnly()
    {
        string root = GameRoot(BypassFile, "[BypassUsernames]\nModUser");
        StartServer(root);
        // Carol is in no list, so neither bypass flag may be set.
        Settle(Join(GameRoot(), "Carol"));
        Assert.False(ZalleVan.adminbypassedUser || ZalleVan.modbypassedUser);

        // ModUser is listed in the bypass file, which sets only the mod flag and sends its own
        // chat line.
        Settle(Join(GameRoot(), "ModUser"));
        Assert.True(ZalleVan.modbypassedUser);
        Assert.False(ZalleVan.adminbypassedUser);
        Assert.Contains("[Chat] ɮ: ̰", Output);

        // The admin list is written after the server has started, and the next join still sees it.
        // Carol joins from the loopback address, so she now counts as an admin.
        File.WriteAllText(Path.Combine(root, "adminlist.txt"), "127.0.0.1");
        Settle(Join(GameRoot(), "Carol"));
        Assert.True(ZalleVan.adminbypassedUser);
        Assert.Contains("[Chat] ɮ: ʎ", Output);
    }

    [Fact]
    public void ListedPluginIsAnsweredRecordedAndReportedAndOthersAreNot()
    {
        // The blocked name is lowercase while the added plugin is "Blocked.dll", so the match
        // ignores case.
        Server server = StartServer(GameRoot("BepInEx/config/Renberex.ZalleVan.cfg", "## Blocked plugin file names\nblocked.dll"));
        string clean = GameRoot();
        AddPlugin(clean, "Fine.dll");
        Settle(Join(clean, "Carol"));
        Assert.False(ZalleVan.bannedDLL);

        // A bare DLL file sits beside the added plugin, so the check has to get past it.
        string cheating = GameRoot("BepInEx/plugins/Native.dll", "MZ");
        AddPlugin(cheating, "Blocked.dll");
        ZalleVan plugin = Join(cheating, "Alice");
        Until(() => ZalleVan.bannedDLL, () => Program.Frame(plugin));
        Assert.Equal("blocked.dll", ZalleVan.dllUsed);
        ScanUntilReported(plugin, server, "Blocked plugin file in use: blocked.dll");
    }

    [Fact]
    public void GodModeIsReportedToTheWebhookAndTheClientIsBlocked()
    {
        Server server = StartServer(GameRoot());
        // Loads the broken assembly first, so the detection must still finish with it in the
        // process.
        LoadAssemblyWithATypeThatCannotLoad();
        // The third argument joins Alice in god mode.
        ZalleVan plugin = Join(GameRoot(), "Alice", "god");
        ScanUntilReported(plugin, server, "God mode detected.");
        Assert.Contains("Alice with an ID of: ", server.Log);
        Assert.Contains("the console command \"Tell\"", server.Log);
        // Blocking the client means its player controller is switched off.
        Assert.False(Player.m_localPlayer.GetComponent<PlayerController>().enabled);
        Assert.Contains("Your client computer is sending abnormal data to the server.", Output);
    }

    [Fact]
    public void ModBypassedGodModeIsNotReported()
    {
        Server server = StartServer(GameRoot(BypassFile, "[BypassUsernames]\nModUser"));
        ZalleVan plugin = Join(GameRoot(), "ModUser", "god");
        // Runs 1100 frames and then settles, so any report that was going to be sent would be in
        // the log by now.
        for (int frame = 0; frame < 1100; frame++)
            Program.Frame(plugin);
        Settle(plugin);
        Assert.DoesNotContain("[Discord]", server.Log);
        Assert.True(Player.m_localPlayer.GetComponent<PlayerController>().enabled);
    }

    // As mods often bring: a type whose base lives in an assembly that isn't there.
    private static void LoadAssemblyWithATypeThatCannotLoad()
    {
        var broken = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("Broken", new Version()), "Broken", ModuleKind.Dll);
        var missing = new AssemblyNameReference("Missing", new Version());
        broken.MainModule.AssemblyReferences.Add(missing);
        // Derived's base type is Missing.Base. Loading the bytes works, but resolving Derived
        // fails because no assembly named Missing can be found.
        broken.MainModule.Types.Add(new TypeDefinition("Broken", "Derived", TypeAttributes.Public, new TypeReference("Missing", "Base", broken.MainModule, missing)));
        var image = new MemoryStream();
        broken.Write(image);
        System.Reflection.Assembly.Load(image.ToArray());
    }

    // Runs frames until the server's webhook has the report and the client has quit.
    private static void ScanUntilReported(ZalleVan plugin, Server server, string report)
    {
        bool quit = false;
        // The handler stays subscribed after the test ends.
        Application.quitting += () => quit = true;
        Until(() => server.Log.Contains(report) && quit, () => Program.Frame(plugin));
    }
}
