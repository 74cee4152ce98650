// Stand-in for Jotunn.Entities (modding library): a prefab added by a mod, as ModQuery returns it.
using BepInEx;
using UnityEngine;

namespace Jotunn.Entities
{
    public class ModPrefab
    {
        public ModPrefab(GameObject prefab, BepInPlugin sourceMod)
        {
            Prefab = prefab;
            SourceMod = sourceMod;
        }

        public GameObject Prefab { get; }
        public BepInPlugin SourceMod { get; }
    }
}
