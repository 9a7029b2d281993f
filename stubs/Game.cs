// Stand-in for Valheim's game objects (global namespace): the game and zone start, the player and
// its controller, chat, console, camera and environment. Only the members the plug-in and the
// example call; the methods the plug-in patches are not inlined. Chat and console lines go to
// standard output.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => Debug.Log("Game started");
}

public class ZoneSystem
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => Debug.Log("Zone system started");
}

public class PlayerController : MonoBehaviour
{
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public string m_name = "";
    public long m_playerID = System.Environment.TickCount;
    public bool m_godMode;
    public bool m_noPlacementCost;
    public bool m_debugFly;
    public bool m_ghostMode;
    public float m_maxCarryWeight = 300f;
    public float m_maxHealth = 25f;
    public float m_maxStamina = 50f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => Debug.Log("Player spawned");

    public string GetPlayerName() => m_name;
    public long GetPlayerID() => m_playerID;
    public bool InGodMode() => m_godMode;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool IsFlying() => m_debugFly;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public float GetMaxHealth() => m_maxHealth;
    public float GetMaxStamina() => m_maxStamina;
}

public class GuiInputField
{
    public string text = "";
}

public class Talker
{
    public enum Type
    {
        Normal
    }
}

public class Chat
{
    public static Chat m_instance = new Chat();

    public GuiInputField m_input = new GuiInputField();

    public void AddString(string user, string text, Talker.Type type) => Debug.Log($"[Chat] {user}: {text}");
}

public class Console
{
    public static Console m_instance = new Console();

    public GuiInputField m_input = new GuiInputField();
    public bool m_cheat;

    public static Console instance => m_instance;

    public void Print(string text) => Debug.Log("[Console] " + text);
    public bool IsCheatsEnabled() => m_cheat;
    public bool IsConsoleEnabled() => true;
}

public class EnvMan
{
    public static EnvMan instance = new EnvMan();

    public float m_debugTime;
    public string m_debugEnv = "";
}

public class GameCamera
{
    public static GameCamera instance = new GameCamera();

    public bool m_freeFly;
}
