namespace Example;

using System.Threading;
using BepInEx;
using UnityEngine;

// The host's part: loads the plug-in as BepInEx does and drives the stand-in game.
//   Example.exe server GAMEROOT PORT                     a dedicated server on 127.0.0.1:PORT
//   Example.exe client GAMEROOT PORT PLAYERNAME [CHEAT]  a client of it; CHEAT turns on one cheat
public static class Program
{
    private const int ClientFrames = 5000;
    private static volatile bool quitting;

    public static int Main(string[] args)
    {
        Application.quitting += () => quitting = true;
        int port = int.Parse(args[2]);
        ZalleVan.ZalleVan plugin = args[0] == "server"
            ? StartServer(args[1], port)
            : StartClient(args[1], port, args[3], args.Length > 4 ? args[4] : "");
        for (int frame = 0; !quitting && (args[0] == "server" || frame < ClientFrames); frame++)
            Frame(plugin);
        return 0;
    }

    // BepInEx creates the plug-in (Awake patches the game), then the game creates its ZNet.
    public static ZalleVan.ZalleVan Load(string gameRoot, bool server)
    {
        Paths.GameRootPath = gameRoot;
        ZNet.m_isServer = ZNet.m_isDedicated = server;
        ZalleVan.ZalleVan plugin = new GameObject().AddComponent<ZalleVan.ZalleVan>();
        new GameObject().AddComponent<ZNet>();
        return plugin;
    }

    public static ZalleVan.ZalleVan StartServer(string gameRoot, int port)
    {
        ZalleVan.ZalleVan plugin = Load(gameRoot, true);
        ZNet.m_world = new World { m_name = "Dedicated" };
        ZNet.instance.StartServer(port);
        new Game().Start();
        new ZoneSystem().Start();
        DiscordWebhookServer.Start(port + 1);
        return plugin;
    }

    // Joins the server, waits for its PeerInfo, then spawns the local player.
    public static ZalleVan.ZalleVan StartClient(string gameRoot, int port, string playerName, string cheat)
    {
        ZalleVan.ZalleVan plugin = Load(gameRoot, false);
        ZNet.instance.m_playerName = playerName;
        ZNet.instance.Connect("127.0.0.1", port);
        new Game().Start();
        while (ZRoutedRpc.instance.GetServerPeerID() == 0)
            Frame(plugin);
        var gameObject = new GameObject();
        gameObject.AddComponent<PlayerController>();
        Player.m_localPlayer = gameObject.AddComponent<Player>();
        Player.m_localPlayer.m_name = playerName;
        Cheat(Player.m_localPlayer, cheat);
        return plugin;
    }

    private static void Cheat(Player player, string cheat)
    {
        switch (cheat)
        {
            case "god": player.m_godMode = true; break;
            case "fly": player.m_debugFly = true; break;
            case "ghost": player.m_ghostMode = true; break;
            case "nocost": player.m_noPlacementCost = true; break;
            case "freefly": GameCamera.instance.m_freeFly = true; break;
            case "carry": player.m_maxCarryWeight = 9999f; break;
            case "health": player.m_maxHealth = 9999f; break;
            case "stamina": player.m_maxStamina = 9999f; break;
            case "devcommands": Console.m_instance.m_cheat = true; break;
            case "command": Chat.m_instance.m_input.text = "blockedcmd1"; break;
        }
    }

    // One frame: the network, then the plug-in's LateUpdate and OnGUI, as Unity calls them.
    public static void Frame(ZalleVan.ZalleVan plugin)
    {
        ZNet.instance.Update();
        plugin.SendMessage("LateUpdate");
        plugin.SendMessage("OnGUI");
        Thread.Sleep(1);
    }
}
