using UnityEngine;

namespace UltimateDestructibleLandscape
{
    /// <summary>
    /// A regular grid of ground heights sampled once, so the surface height anywhere over the world is
    /// a cheap lookup. Columns where no ground was found hold NaN.
    /// </summary>
    public sealed class SurfaceHeightField
    {
        private readonly float _minX;
        private readonly float _minZ;
        private readonly float _spacing;
        private readonly int _width;
        private readonly int _height;
        private readonly float[] _heights;

        /// <summary>Heights are row-major: sample (x, z) sits at index z * width + x.</summary>
        public SurfaceHeightField(float minX, float minZ, float spacing, int width, int height, float[] heights)
        {
            _minX = minX;
            _minZ = minZ;
            _spacing = spacing;
            _width = width;
            _height = height;
            _heights = heights;
        }

        /// <summary>
        /// The surface height at a world x, z, interpolated between the 4 surrounding samples. NaN
        /// samples are left out and the rest re-weighted; false outside the grid or when all 4 are NaN.
        /// </summary>
        public bool TryGetHeight(float x, float z, out float y)
        {
            y = 0f;
            float fx = (x - _minX) / _spacing;
            float fz = (z - _minZ) / _spacing;
            if (!(fx >= 0f && fz >= 0f && fx <= _width - 1 && fz <= _height - 1)) return false;

            int ix = Mathf.Min((int)fx, _width - 2);
            int iz = Mathf.Min((int)fz, _height - 2);
            float tx = fx - ix;
            float tz = fz - iz;
            float sum = 0f;
            float weight = 0f;
            for (int k = 0; k < 4; k++)
            {
                int dx = k & 1;
                int dz = k >> 1;
                float h = _heights[(iz + dz) * _width + ix + dx];
                if (float.IsNaN(h)) continue;
                // The small floor keeps a valid sample usable when its bilinear weight is exactly 0
                // and the samples that carry the weight are NaN.
                float w = Mathf.Max((dx == 1 ? tx : 1f - tx) * (dz == 1 ? tz : 1f - tz), 1e-5f);
                sum += h * w;
                weight += w;
            }
            if (weight <= 0f) return false;
            y = sum / weight;
            return true;
        }
    }
}
