/*
 * Fills a points buffer with density samples on the GPU. Generate copies the grid layout, the
 * world height, the seed and every noise and ground setting into the Density kernel of the
 * inherited compute shader. It then dispatches enough thread groups to cover numPointsPerAxis
 * points along each of the three axes. Every value is set before the dispatch because the kernel
 * reads whatever the shader holds when it runs.
 */
using UnityEngine;

namespace UltimateDestructibleLandscape
{
    /// <summary>
    /// Rolling ground from seeded fractal gradient noise: the density falls with height through a
    /// ground level set as a fraction of the world's height, and the noise (sampled at position +
    /// offset) raises and lowers it into hills and dips.
    /// </summary>
    [AddComponentMenu("Ultimate Destructible Landscape/Noise Density Generator")]
    public sealed class NoiseDensityGenerator : DensityGenerator
    {
        /// <summary>
        /// Number of points each thread group covers along one axis; the group count in Generate is
        /// worked out from it.
        /// </summary>
        private const int ThreadGroupSize = 8;

        [Tooltip("Picks the noise pattern. The same seed always gives the same landscape; change it for a different one.")]
        [SerializeField]
        private int seed;

        [Tooltip("Size of the largest hills, in metres.\nHigher = broad, gentle hills far apart.\nLower = small, tightly packed bumps.")]
        [SerializeField, Min(0.01f)]
        private float noiseScale = 40f;

        [Tooltip("Layers of noise stacked at ever finer sizes.\nHigher = more small detail on the hills (slower to build).\nLower = smoother, simpler shapes.")]
        [SerializeField, Range(1, 8)]
        private int octaves = 4;

        [Tooltip("How much each finer layer counts compared with the one before.\nHigher = rougher, bumpier ground.\nLower = smoother ground dominated by the big shapes.")]
        [SerializeField, Range(0f, 1f)]
        private float persistence = 0.5f;

        [Tooltip("How much finer each layer is than the one before.\nHigher = the detail layers get small quickly.\nLower = the layers stay close in size.")]
        [SerializeField, Min(1f)]
        private float lacunarity = 2f;

        [Tooltip("Where the ground surface sits, as a fraction of the world's height (0 = bottom, 1 = top).\nHigher = a higher ground, less sky.\nLower = a lower ground, more sky.")]
        [SerializeField, Range(0f, 1f)]
        private float groundHeight = 0.4f;

        [Tooltip("How fast the ground turns solid below its surface.\nHigher = flatter ground that the noise barely bends.\nLower = the noise dominates: taller hills, overhangs and loose blobs.")]
        [SerializeField, Min(0.01f)]
        private float groundWeight = 1f;

        [Tooltip("Height of the hills, in metres (about the most the noise lifts or lowers the ground).\nHigher = taller hills and deeper dips.\nLower = flatter ground.")]
        [SerializeField, Min(0f)]
        private float noiseAmplitude = 8f;

        public override void Generate(ComputeBuffer points, int numPointsPerAxis, float boundsSize, Vector3 worldBounds, Vector3 centre, Vector3 offset, float spacing)
        {
            // Buffer bindings belong to one kernel, so points is bound to this kernel index, while
            // the other settings go to the shader as a whole.
            int kernel = densityShader.FindKernel("Density");
            densityShader.SetBuffer(kernel, "points", points);
            densityShader.SetInt("numPointsPerAxis", numPointsPerAxis);
            densityShader.SetFloat("spacing", spacing);
            densityShader.SetVector("centre", centre);
            densityShader.SetVector("offset", offset);
            // Only the vertical extent of the world bounds reaches the shader, since groundHeight
            // is a fraction of this height: 0.4 of a 100 m tall world puts the surface near 40 m
            // before the noise moves it.
            densityShader.SetFloat("worldHeight", worldBounds.y);
            densityShader.SetInt("seed", seed);
            densityShader.SetFloat("noiseScale", noiseScale);
            densityShader.SetInt("octaves", octaves);
            densityShader.SetFloat("persistence", persistence);
            densityShader.SetFloat("lacunarity", lacunarity);
            densityShader.SetFloat("groundHeight", groundHeight);
            densityShader.SetFloat("groundWeight", groundWeight);
            densityShader.SetFloat("noiseAmplitude", noiseAmplitude);

            // Rounds up so a last, partial group is still dispatched: 30 points per axis gives 30
            // / 8 = 3.75, so 4 groups and 32 threads per axis, which is 2 more threads than there
            // are points.
            int groups = Mathf.CeilToInt(numPointsPerAxis / (float)ThreadGroupSize);
            densityShader.Dispatch(kernel, groups, groups, groups);
        }
    }
}
