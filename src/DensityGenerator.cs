using UnityEngine;

namespace UltimateDestructibleLandscape
{
    /// <summary>
    /// A source of the landscape's density field. The mesh generator calls Generate for each
    /// chunk to fill its points buffer (float4: density-space position xyz, density w) before
    /// marching it; ground is where the density is above the iso level.
    /// </summary>
    public abstract class DensityGenerator : MonoBehaviour
    {
        [Tooltip("The compute shader that fills each chunk's points with densities. Wired automatically; use Repair References if it is missing.")]
        public ComputeShader densityShader;

        /// <summary>
        /// Fills numPointsPerAxis³ points (index x + y·n + z·n²) spaced by spacing and centred on
        /// centre, so they span the chunk's boundsSize; worldBounds is the size of the whole grid.
        /// </summary>
        public abstract void Generate(ComputeBuffer points, int numPointsPerAxis, float boundsSize, Vector3 worldBounds, Vector3 centre, Vector3 offset, float spacing);
    }
}
