namespace ZalleVan;

using BepInEx.Configuration;

public abstract class AntiCheatConfig
{
    // Bound in ZalleVan.Awake from the plug-in's own config file; true turns the anti-cheat on.
    public static ConfigEntry<bool> AntiCheatENABLED;
}
