// Replacement for BepInEx's plug-in base and attributes.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public Type Type { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource logger;
        private ConfigFile config;

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location, Type = GetType() };
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get { return logger ?? (logger = BepInEx.Logging.Logger.CreateLogSource(Info.Metadata?.Name ?? GetType().Name)); } }
        public ConfigFile Config { get { return config ?? (config = new ConfigFile(Path.Combine(Paths.ConfigPath, (Info.Metadata?.GUID ?? GetType().Name) + ".cfg"), true)); } }
    }

    public static class Paths
    {
        /// <summary>
        /// Paths here start from this assembly's own folder: config sits beneath it and the game
        /// root equals it. In BepInEx they start from the game's folder, with plugins and config
        /// inside its BepInEx folder.
        /// </summary>
        public static string PluginPath { get { return Path.GetDirectoryName(typeof(Paths).Assembly.Location); } }
        public static string ConfigPath { get { return Path.Combine(PluginPath, "config"); } }
        public static string GameRootPath { get { return PluginPath; } }
    }
}
