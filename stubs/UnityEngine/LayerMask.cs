// Stand-in for UnityEngine (Unity engine): LayerMask with Valheim's layer names. Only what the mod, the host and the tests use.
using System;

namespace UnityEngine
{
    public struct LayerMask
    {
        private static readonly string[] s_Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_net", "character_ghost", "hitbox", "character_noenv", "smoke", "Default_small", "viewblock",
            "weapon", "blocker", "pathblocker", "", "vehicle", "WaterVolume", "", "",
        };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_Names, layerName);
    }
}
