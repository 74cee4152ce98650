// Stand-in for BepInEx.Bootstrap (mod loader): the loaded plugins and the entry the host calls to load one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject _manager;

        /// GUID -> info of every plugin loaded so far.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        internal static BepInPlugin GetMetadata(Type pluginType) => pluginType.GetCustomAttribute<BepInPlugin>(false);

        /// Loads a plugin as the mod loader does: its hard dependencies first (found among the loaded
        /// assemblies by GUID), then the component on the manager object, so its Awake runs. Returns the
        /// instance, or null when a dependency is missing.
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var metadata = GetMetadata(pluginType);
            if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(pluginType))
                throw new ArgumentException(pluginType + " is not a BepInEx plugin");
            if (PluginInfos.TryGetValue(metadata.GUID, out var loaded) && loaded.Instance != null) return loaded.Instance;
            foreach (var dependency in pluginType.GetCustomAttributes<BepInDependency>(true))
            {
                if (PluginInfos.TryGetValue(dependency.DependencyGUID, out var info) && info.Instance != null) continue;
                var type = FindPluginType(dependency.DependencyGUID);
                if (type == null || LoadPlugin(type) == null)
                {
                    Jotunn.Logger.LogError("Could not load [" + metadata.Name + " " + metadata.Version + "] because it has a missing dependency: " + dependency.DependencyGUID);
                    return null;
                }
            }
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            System.Console.WriteLine("[Info   :   BepInEx] Loading [" + metadata.Name + " " + metadata.Version + "]");
            return (BaseUnityPlugin)_manager.AddComponent(pluginType);
        }

        private static Type FindPluginType(string guid)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && GetMetadata(t)?.GUID == guid) return t;
            }
            return null;
        }
    }
}
