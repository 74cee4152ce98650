// Stand-in for Jotunn.Utils (modding library): the network compatibility attribute and the query of prefabs added by mods.
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced
    }

    public enum VersionStrictness
    {
        None
    }

    /// Declares how strictly clients and server must match; the network handshake isn't rebuilt, so nothing reads it.
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }

    /// Which mod added which prefab. The game records a prefab here when a mod (not the game's own content) adds it.
    public static class ModQuery
    {
        private static readonly Dictionary<string, ModPrefab> Prefabs = new Dictionary<string, ModPrefab>();
        private static bool _enabled;

        public static void Enable() { _enabled = true; }

        public static void Add(GameObject prefab, BepInPlugin sourceMod)
        {
            Prefabs[prefab.name] = new ModPrefab(prefab, sourceMod);
        }

        /// The mod prefab of that name, or null for the game's own prefabs (and before Enable).
        public static ModPrefab GetPrefab(string name)
        {
            return _enabled && name != null && Prefabs.TryGetValue(name, out var p) && p.Prefab != null ? p : null;
        }
    }
}
