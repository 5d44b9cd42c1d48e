// Stands in for BepInEx 5's plug-in base (BaseUnityPlugin, its attributes, PluginInfo, Paths) and
// its logging (ManualLogSource), with what the Chainloader sets up for a plug-in it creates.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is ignored here; BepInEx parses it into the attribute's Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string ConfigPath { get; private set; }

        /// <summary>Lays out the folders under a game root, as BepInEx's preloader does.</summary>
        public static void SetRoot(string gameRoot)
        {
            BepInExRootPath = Path.Combine(gameRoot, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            Directory.CreateDirectory(PluginPath);
            Directory.CreateDirectory(ConfigPath);
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("a plug-in needs [BepInPlugin]");
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Where every log line goes; by default the console, as BepInEx's console listener.</summary>
        public static Action<string> Listener = Console.WriteLine;

        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Listener($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Listener($"[Warning:{SourceName}] {data}");
        public void LogError(object data) => Listener($"[Error  :{SourceName}] {data}");
    }
}
