// Stand-in for the BepInEx loader: the plug-in attribute and base class, the paths, the Cecil
// reader settings, the log source and the .cfg settings file. Only the members the plug-in and
// the example call.
namespace BepInEx
{
    using System;
    using System.IO;
    using BepInEx.Configuration;
    using BepInEx.Logging;
    using UnityEngine;

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Name and version are dropped; BepInEx's attribute keeps them as Name and Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
        }

        public string GUID { get; }
    }

    public static class Paths
    {
        public static string GameRootPath = "";
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.GUID);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    using Mono.Cecil;

    public static class TypeLoader
    {
        public static ReaderParameters ReaderParameters = new ReaderParameters();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => System.Console.WriteLine($"[Info   :{sourceName}] {data}");

        public void LogError(object data) => System.Console.WriteLine($"[Error  :{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    using System;
    using System.IO;
    using System.Linq;

    public class ConfigEntry<T>
    {
        public ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    // A .cfg file of "key = value" lines under [section] headers.
    public class ConfigFile
    {
        private readonly string path;

        public ConfigFile(string path)
        {
            this.path = path;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Takes the first line in the whole file whose text before '=' is the key, whatever
            // its section; BepInEx looks the key up within the given section.
            string line = File.Exists(path) ? File.ReadAllLines(path).FirstOrDefault(l => l.Split('=')[0].Trim() == key) : null;
            if (line != null)
                return new ConfigEntry<T>((T)Convert.ChangeType(line.Split('=')[1].Trim(), typeof(T)));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, $"[{section}]\n## {description}\n{key} = {defaultValue}\n\n");
            return new ConfigEntry<T>(defaultValue);
        }
    }
}
