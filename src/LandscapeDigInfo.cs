using System.Collections.Generic;
using UnityEngine;

namespace UltimateDestructibleLandscape
{
    /// <summary>
    /// Holds the digging record for one landscape, as an asset stored in the project.
    ///
    /// <para>The operations are kept in the order they were applied and are replayed onto the terrain on load.
    /// Keep a separate asset per landscape rather than sharing one.</para>
    ///
    /// <para>A pure data container.</para>
    /// </summary>
    [CreateAssetMenu(menuName = "Ultimate Destructible Landscape/Landscape Dig Info", fileName = "LandscapeDigInfo")]
    public sealed class LandscapeDigInfo : ScriptableObject
    {
        [Tooltip("Every digging operation, in the order it was applied. Replayed onto the terrain on load.")]
        public List<LandscapeDeformOperation> operations = new List<LandscapeDeformOperation>();

        public int Count => operations == null ? 0 : operations.Count;

        /// <summary>Replaces the stored record (used to reset the dig back to pristine).</summary>
        public void SetOperations(IReadOnlyList<LandscapeDeformOperation> ops)
        {
            if (operations == null) operations = new List<LandscapeDeformOperation>();
            operations.Clear();
            if (ops == null) return;
            for (int i = 0; i < ops.Count; i++)
                operations.Add(ops[i]);
        }

        public void Clear()
        {
            operations?.Clear();
        }
    }
}
