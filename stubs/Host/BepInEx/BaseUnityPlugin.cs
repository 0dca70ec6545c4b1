// Stand-in for BepInEx's plug-in base and attributes: BaseUnityPlugin builds its Logger and Config
// from the [BepInPlugin] attribute, as the chainloader does when it adds the plug-in component.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version == null ? null : new Version(Version);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    // BepInEx's folders. Stand-in: settable, so a host or test can move them; relative to the current directory by default.
    public static class Paths
    {
        private static string _configPath;
        public static string BepInExRootPath { get; set; } = "BepInEx";
        public static string ConfigPath
        {
            get => _configPath ?? Path.Combine(BepInExRootPath, "config");
            set => _configPath = value;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("BepInPlugin attribute missing on " + GetType().FullName);
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
