using UnityEngine;

namespace UltimateDestructibleLandscape
{
    /// <summary>
    /// The limits every cave digger of one generate shares: where the ground surface is, and the
    /// vertical band its operations must stay in.
    /// </summary>
    public sealed class CaveDigConstraints
    {
        /// <summary>Sampled surface heights; null makes the digger scan the surface live with rays.</summary>
        public SurfaceHeightField surfaceField;
        /// <summary>Layers the live surface rays hit; 0 means all layers. Only chunk colliders count.</summary>
        public LayerMask terrainMask;
        /// <summary>World height the live surface rays start from, above the whole world.</summary>
        public float surfaceRayTopY;
        /// <summary>How far down the live surface rays reach.</summary>
        public float surfaceRayMaxDist;
        /// <summary>Lowest centre height an operation may have.</summary>
        public float minEmitY;
        /// <summary>Highest centre height an operation may have.</summary>
        public float maxEmitY;
    }
}
