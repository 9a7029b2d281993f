/*
 * Scans the BepInEx plugins folder at startup, then checks the running game at intervals for
 * cheats and quits the client when it finds one. Awake applies the Harmony patches and binds the
 * on/off setting. On a server it also creates default config files and reads the blocked-name list
 * and link. When the anti-cheat is on, Awake records each plugin DLL's relative path and the
 * GUID/name/version of its BepInPlugin types. LateUpdate runs the checks, reports each finding to
 * the server peer through MSG, and then schedules the quit. The static flag antiCheatEnabled gates
 * both the checks and the full-screen overlay drawn by OnGUI, and cheatDetected picks the overlay
 * text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Mono.Cecil;
using UnityEngine;

namespace ZalleVan
{
    /// <summary>
    /// BepInEx creates this class as a MonoBehaviour under the GUID, name and version given here,
    /// so Unity calls Awake, OnGUI and LateUpdate on it.
    /// </summary>
    [BepInPlugin("ZalleVan", "ZalleVan", "1.0.0")]
    public class ZalleVan : BaseUnityPlugin
    {
        public const string MOD_VERSION = "1.0.0";
        /// <summary>
        /// Filled in Awake with one "GUID/Name/Version" string for each BepInPlugin type found in
        /// the scanned DLLs.
        /// </summary>
        private static List<string> pluginIds = new List<string>();
        /// <summary>
        /// Copied from config in Awake. LateUpdate clears it after a detection, which stops further
        /// checks and lets OnGUI draw the blocking overlay.
        /// </summary>
        private static bool antiCheatEnabled = false;
        /// <summary>
        /// Set by the first detection; it chooses which message the overlay shows.
        /// </summary>
        private static bool cheatDetected = false;
        public static bool bannedDLL = false;
        /// <summary>
        /// adminbypassedUser makes LateUpdate skip every check. modbypassedUser only exempts the
        /// god mode, debug fly, free camera, ghost mode, flying and console-cheats checks.
        /// </summary>
        public static bool adminbypassedUser = false;
        public static bool modbypassedUser = false;
        public static string link;
        /// <summary>
        /// Overwritten for each plugin file, so after Awake it holds the last relative path found.
        /// </summary>
        public static string foundDLLs = "";
        public static string dllUsed = "none";
        /// <summary>
        /// On a server, the lowercased, trimmed lines of the blocked-names config file.
        /// </summary>
        public static List<string> listDLL = new List<string>();
        private static List<string> pluginFiles = new List<string>();
        /// <summary>
        /// Relative, lowercased path of every DLL under the plugins folder, in the order
        /// Directory.GetFiles returns them.
        /// </summary>
        public static List<string> clientFoundDLLs = new List<string>();
        private static Rect windowRect = new Rect(0f, 0f, Screen.width, Screen.height);
        private static string gameRootPath = "";
        public static string modbypassFileName = "modbypass.cfg";
        public static global::BepInEx.Logging.ManualLogSource logger;
        /// <summary>
        /// The counter grows once per frame while a local player exists, and the checks run when it
        /// passes 1000. Starting at 500, the first pass comes after 501 player frames; after the
        /// reset to 0 each later pass needs 1001.
        /// </summary>
        private static int frameCounter = 500;
        /// <summary>
        /// Collects the custom attributes of type T on a Cecil type definition, and on its base
        /// types too when inherit is true, stopping at System.Object.
        /// </summary>
        internal static IEnumerable<CustomAttribute> GetCustomAttributes<T>(TypeDefinition td, bool inherit) where T : System.Attribute
        {
            Type type = typeof(T);
            List<CustomAttribute> list = new List<CustomAttribute>();
            TypeDefinition typeDefinition = td;
            do
            {
                // Attributes are matched by full name because Cecil exposes the attribute type as
                // a TypeReference, not as a runtime Type.
                list.AddRange(from ca in typeDefinition.CustomAttributes
                              where ca.AttributeType.FullName == type.FullName
                              select ca);
                // Resolve loads the base type's definition so the walk can read that type's
                // attributes.
                typeDefinition = typeDefinition.BaseType?.Resolve();
            }
            while (inherit && typeDefinition?.FullName != "System.Object");
            return list;
        }

        /// <summary>
        /// Performs a GET request with gzip decompression enabled and returns the whole response
        /// body as one string; a failed request throws out of this method.
        /// </summary>
        public static string Fetch()
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("{Your URL not included here because its private for me}");
            httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip;
            using HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using Stream stream = httpWebResponse.GetResponseStream();
            using StreamReader streamReader = new StreamReader(stream);
            return streamReader.ReadToEnd();
        }

        private void Awake()
        {
            // Applies every Harmony patch class declared in this assembly before any other setup.
            new Harmony("ZalleVan").PatchAll(Assembly.GetExecutingAssembly());
            logger = Logger;
            // Creates the entry with a default of true in the plugin's config file if it is
            // absent, or reads the stored value.
            AntiCheatConfig.AntiCheatENABLED = Config.Bind("General", "AntiCheatENABLED", true, "Turns the anti-cheat on or off.");
            antiCheatEnabled = AntiCheatConfig.AntiCheatENABLED.Value;
            gameRootPath = Paths.GameRootPath;
            // The default files are written only when missing, so an existing file's content
            // survives restarts.
            if (ZNet.m_isServer)
            {
                if (!File.Exists(Paths.GameRootPath + "\\BepInEx\\" + modbypassFileName))
                {
                    File.WriteAllText(Paths.GameRootPath + "\\BepInEx\\" + modbypassFileName, "[BypassUsernames]");
                }
                if (!File.Exists(Paths.GameRootPath + "\\BepInEx\\config\\Renberex.ZalleVan.cfg"))
                {
                    File.WriteAllText(Paths.GameRootPath + "\\BepInEx\\config\\Renberex.ZalleVan.cfg", "## Blocked plugin file names, one per line");
                }
                if (!File.Exists(Paths.GameRootPath + "\\BepInEx\\config\\Sinai.DisableCheats.cfg"))
                {
                    File.WriteAllText(Paths.GameRootPath + "\\BepInEx\\config\\Sinai.DisableCheats.cfg", "https://server.example/rules");
                }
                // Each line is lowercased and trimmed so that later comparisons against lowercased,
                // trimmed file names ignore case and surrounding spaces.
                listDLL = File.ReadAllLines(Paths.GameRootPath + "\\BepInEx\\config\\Renberex.ZalleVan.cfg").Select((string l) => l.ToLower().Trim()).ToList();
                // The whole file text is kept as one string, line breaks included.
                link = File.ReadAllText(Paths.GameRootPath + "\\BepInEx\\config\\Sinai.DisableCheats.cfg");
            }
            if (antiCheatEnabled)
            {
                // The search is recursive, so DLLs in subfolders are listed as well, with their
                // subfolder in the stored name.
                pluginFiles = Directory.GetFiles(Paths.GameRootPath + "\\BepInEx\\plugins", "*.dll", SearchOption.AllDirectories).ToList();
                foreach (string pluginFile in pluginFiles)
                {
                    string lowerPath = pluginFile.ToLower();
                    // The stored name is the path below the plugins folder: for
                    // "c:\\g\\bepinex\\plugins\\a.dll" the result is "a.dll".
                    int pluginsPathLength = (Paths.GameRootPath + "\\BepInEx\\plugins\\").Length;
                    foundDLLs = lowerPath.Substring(pluginsPathLength);
                    clientFoundDLLs.Add(foundDLLs);
                    // Each plugin file is read with Mono.Cecil as metadata only, so its types can
                    // be inspected without loading the assembly.
                    // A file that is not a managed assembly, such as a native DLL, has no types
                    // to read and is passed over.
                    AssemblyDefinition assemblyDefinition;
                    try
                    {
                        assemblyDefinition = AssemblyDefinition.ReadAssembly(pluginFile, TypeLoader.ReaderParameters);
                    }
                    catch (BadImageFormatException)
                    {
                        continue;
                    }
                    foreach (TypeDefinition tD in assemblyDefinition.MainModule.Types)
                    {
                        // With inherit false only attributes on the type itself count. Only
                        // top-level types of the main module are visited, since nested types are
                        // not in this collection.
                        CustomAttribute bepInPlugin = GetCustomAttributes<BepInPlugin>(tD, false).FirstOrDefault();
                        if (bepInPlugin == null)
                        {
                            continue;
                        }
                        try
                        {
                            // For this plugin's own attribute the three constructor arguments give
                            // "ZalleVan/ZalleVan/1.0.0".
                            string pluginId = string.Format("{0}/{1}/{2}", bepInPlugin.ConstructorArguments[0].Value, bepInPlugin.ConstructorArguments[1].Value, bepInPlugin.ConstructorArguments[2].Value);
                            pluginIds.Add(pluginId);
                        }
                        catch
                        {
                            // Reached when the attribute has fewer than three constructor
                            // arguments; the type is logged and skipped, and the scan goes on.
                            logger.LogError("Error while getting BepInEx plugin attributes.");
                        }
                    }
                    // Releases the file the definition was read from once its types have been
                    // inspected.
                    assemblyDefinition.Dispose();
                }
            }
        }

        public static void LogInfo(string s)
        {
            logger.LogInfo(s);
        }

        /// <summary>
        /// Writes to the in-game console; this static method hides the MonoBehaviour print of the
        /// same name inside this class.
        /// </summary>
        private static void print(string s)
        {
            Console.instance.Print(s);
        }

        private void OnGUI()
        {
            // The overlay is drawn only while antiCheatEnabled is false.
            if (antiCheatEnabled)
            {
                return;
            }
            GUI.backgroundColor = Color.black;
            // Recomputed on every call so the window keeps covering the screen after a resize.
            windowRect = new Rect(0f, 0f, Screen.width, Screen.height);
            // A fixed window ID lets Unity match this window across OnGUI calls.
            windowRect = GUI.Window(432712245, windowRect, GUIBUILDER, "");
        }

        private void GUIBUILDER(int windowId)
        {
            GUIStyle style = new GUIStyle(GUI.skin.window)
            {
                fontSize = 50,
                fontStyle = FontStyle.Bold
            };
            style.normal.textColor = Color.magenta;
            style.hover.textColor = Color.magenta;
            style.alignment = TextAnchor.MiddleCenter;
            // Without a detection the text is the general block notice; after one it is the
            // abnormal-data explanation.
            string text = !cheatDetected ? "YOU HAVE BEEN BLOCKED FROM PLAYING ON THIS SERVER.\n\nContact Server Admin for Help.\n\n\"We wish you the best, and hope you can resolve your issue.\"" : "Your client computer is sending abnormal data to the server. You will no longer be allowed to play in this server from the console. Please turn off your menu mod or remove the mods. This has happened possible due to having too many mods installed on your client. Please find out which mod isn't being allowed by the server. This is extremely server specific. If this issue is a false positive, please report this to Weltera.";
            // The button covers the whole screen, so any click on it quits the game.
            if (GUI.Button(new Rect(0f, 0f, Screen.width, Screen.height), text, style))
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = false;
                Application.Quit();
            }
        }

        /// <summary>
        /// Called by name through Invoke from LateUpdate after a detection.
        /// </summary>
        private void EXITCLIENT()
        {
            Application.Quit();
        }

        private void MSG(string s)
        {
            // Without a local player nothing is sent, since the report is built from that player's
            // name and ID.
            if (Player.m_localPlayer == null)
            {
                return;
            }
            ZPackage zPackage = new ZPackage();
            string playerName = Player.m_localPlayer.GetPlayerName();
            long playerID = Player.m_localPlayer.GetPlayerID();
            string worldName = ZNet.m_world.m_name;
            // The parts follow each other with no separator: player name, ID, explanation, world
            // name, then the caller's detail text.
            string message = string.Concat(playerName, " with an ID of: " + playerID, " has possibly logged onto your server and possibly used a hack or cheat. Their local-client added a line to the console which could possibly be text which is invisible when calling them out. This line is unmodified and is below this line. Keep in mind the text is either extremely small or is invisible text. Investigate them to see if they are likely to be using noclip/debugflight/ghostmode/god/freecam or another cheat to edit menu parameters, or it could be a false positive. Are they dead/avoiding you/suspicious from behind a wall and won't fight you to find if there may be a hack? Are they not using the console command \"Tell\"? Are they showing invisible text in a tell message? Take their name and submit them to the Valheim Community website for review if you so chose. The text they added to your console in red is as follows: ", worldName, s);
            zPackage.Write(message);
            // The message is routed to the server peer, which posts it to its webhook.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "RPC_SendMessage", zPackage);
        }

        private void LateUpdate()
        {
            // Frames before a player exists do not count toward the next check.
            if (Player.m_localPlayer != null)
            {
                frameCounter++;
            }
            bool detected = false;
            // Returns before any check when the anti-cheat is off or has already fired, when the
            // user is admin-bypassed, or while the counter is still 1000 or below.
            if (!antiCheatEnabled || adminbypassedUser || frameCounter <= 1000)
            {
                return;
            }
            // The reset happens before the checks, so the next pass waits another 1001 player
            // frames whatever this one finds.
            frameCounter = 0;

            List<Assembly> assemblies = AppDomain.CurrentDomain.GetAssemblies().ToList();
            foreach (Assembly assembly in assemblies)
            {
                // A substring match on the lowercased full name, so the name's case and version
                // text do not matter.
                if (assembly.FullName.ToLower().Contains("blockedasm"))
                {
                    detected = true;
                    MSG("Blocked assembly loaded: " + assembly.FullName);
                }
                // Only the first module of each assembly has its types loaded. GetTypes throws if
                // any type in that module cannot be loaded, as when a dependency is missing; the
                // pass then goes on to the next assembly.
                Module module = assembly.Modules.ToArray()[0];
                try
                {
                    module.GetTypes();
                }
                catch (Exception)
                {
                }
            }

            // Every running process on the machine is compared by lowercased name against fixed
            // substrings.
            foreach (Process process in Process.GetProcesses())
            {
                string processName = process.ProcessName.ToLower();
                if (processName.Contains("blockedprocess1") || processName.Contains("blockedprocess2") || processName.Contains("blockedprocess3") || processName.Contains("blockedprocess4") || processName.Contains("blockedprocess5"))
                {
                    MSG("Blocked process running: " + process.ProcessName);
                    detected = true;
                }
            }

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null && !adminbypassedUser)
            {
                if (bannedDLL)
                {
                    MSG("Blocked plugin file in use: " + dllUsed);
                    detected = true;
                }
                if (localPlayer.InGodMode() && !modbypassedUser)
                {
                    MSG("God mode detected.");
                    detected = true;
                }
                if (localPlayer.m_debugFly && !modbypassedUser)
                {
                    MSG("Debug fly detected.");
                    detected = true;
                }
                if (localPlayer.NoCostCheat())
                {
                    MSG("No cost building detected.");
                    detected = true;
                }
                if (GameCamera.instance.m_freeFly && !modbypassedUser)
                {
                    MSG("Free camera detected.");
                    detected = true;
                }
                if (localPlayer.m_ghostMode && !modbypassedUser)
                {
                    MSG("Ghost mode detected.");
                    detected = true;
                }
                // Either the computed limit or the base field above 5000 counts.
                if (localPlayer.GetMaxCarryWeight() > 5000f || localPlayer.m_maxCarryWeight > 5000f)
                {
                    MSG("Carry weight above the allowed limit.");
                    detected = true;
                }
                if (localPlayer.GetMaxHealth() > 500f)
                {
                    MSG("Maximum health above the allowed limit.");
                    detected = true;
                }
                if (localPlayer.GetMaxStamina() > 600f)
                {
                    MSG("Maximum stamina above the allowed limit.");
                    detected = true;
                }
                if (localPlayer.IsFlying() && !modbypassedUser)
                {
                    MSG("Flying detected.");
                    detected = true;
                }
                // Only reported when cheats and the console are both enabled.
                if (Console.m_instance.IsCheatsEnabled() && Console.m_instance.IsConsoleEnabled() && !modbypassedUser)
                {
                    MSG("Console cheats enabled.");
                    detected = true;
                }
                // Looks at the text currently typed into the console and chat input fields; this
                // comparison is case-sensitive.
                if (Console.m_instance.m_input.text.Contains("blockedcmd1") || Chat.m_instance.m_input.text.Contains("blockedcmd1") || Console.m_instance.m_input.text.Contains("blockedcmd2") || Chat.m_instance.m_input.text.Contains("blockedcmd2"))
                {
                    MSG("Blocked command typed into chat or console.");
                    detected = true;
                }
            }

            if (localPlayer != null && detected)
            {
                // The quit is delayed by two seconds, which leaves time for the routed report
                // messages to be sent.
                Invoke(nameof(EXITCLIENT), 2f);
                // Clearing this flag ends all later check passes and switches on the overlay in
                // OnGUI.
                antiCheatEnabled = false;
                cheatDetected = true;
                PlayerController playerController = localPlayer.GetComponent<PlayerController>();
                // Disabling the controller stops the player from acting until the game quits.
                playerController.enabled = false;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = false;
            }

            // Same response as above for the case without a player, where there is no controller
            // to disable.
            if (localPlayer == null && detected)
            {
                Invoke(nameof(EXITCLIENT), 2f);
                antiCheatEnabled = false;
                cheatDetected = true;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = false;
            }
        }

    }
}
