// Plain stand-in for BepInEx's chainloader: creates each [BepInPlugin] class of a plug-in assembly on the manager object.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        public static List<BaseUnityPlugin> LoadPlugins(string path) => LoadPlugins(Assembly.LoadFrom(path));

        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            var loaded = new List<BaseUnityPlugin>();
            // Plug-ins are created in the order the assembly lists them, and their BepInDependency
            // attributes are ignored; BepInEx sorts plug-ins by their dependencies and skips any
            // plug-in that lacks a hard dependency.
            foreach (var type in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                         && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                Debug.Log($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
                loaded.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
            }
            Plugins.AddRange(loaded);
            return loaded;
        }
    }
}
