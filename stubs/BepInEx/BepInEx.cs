// Plain stand-in for BepInEx's plug-in attributes, base class and logging, written from Hearthfolk's calls.
using System;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;
        /// <summary>The plug-in's settings; kept in memory, as BepInEx would keep them in its .cfg file.</summary>
        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().Name + ".cfg"), true);
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }
}
