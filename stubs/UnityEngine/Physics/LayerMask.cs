// Stand-in for UnityEngine.LayerMask (Unity engine layers and layer masks), written from the plug-in's calls.
using System;

namespace UnityEngine
{
    /// <summary>A bit mask of layers (bit n = layer n), convertible to and from int.</summary>
    public struct LayerMask
    {
        [SerializeField] private int m_Mask;

        /// <summary>The project's named layers: Unity's built-in ones and the game's, at fixed indices.</summary>
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject", "Player", "Enemy", "Triggers", "",
            "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
        };

        public int value
        {
            get { return m_Mask; }
            set { m_Mask = value; }
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        /// <summary>The layer's index, or -1 for a name that isn't a layer.</summary>
        public static int NameToLayer(string layerName) =>
            string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);

        /// <summary>The layer's name, "" for an unnamed or out-of-range layer.</summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";

        /// <summary>The mask of the named layers; unknown names are skipped.</summary>
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames ?? Array.Empty<string>())
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
