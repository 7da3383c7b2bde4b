// Stand-in for Unity's GPU: CPU version of src/Shaders/LandscapeDeform.compute (kernel Deform), same
// buffers and values by the same names, same noise, falloff and blend.
using System;

namespace UnityEngine
{
    [ComputeFile("LandscapeDeform.compute")]
    internal static class LandscapeDeformKernels
    {
        private const float Clearance = 1f;

#pragma warning disable CS0649 // Filled from the operations buffer.
        private struct DeformOp
        {
            public Vector3 Centre;
            public float Radius;
            public float BlendMargin;
            public float NoiseAmplitude;
            public float NoiseFrequency;
            public float Strength;
            public float Sign;
        }
#pragma warning restore CS0649

        public static void Deform(KernelContext k, int x, int y, int z)
        {
            int n = k.GetInt("numPointsPerAxis");
            if (x >= n || y >= n || z >= n)
            {
                return;
            }

            Span<Vector4> points = k.Buffer<Vector4>("points");
            Span<DeformOp> operations = k.Buffer<DeformOp>("operations");
            int count = k.GetInt("numOperations");
            float isoLevel = k.GetFloat("isoLevel");
            int index = x + y * n + z * n * n;
            Vector4 p = points[index];
            var pos = new Vector3(p.x, p.y, p.z);
            for (int i = 0; i < count; i++)
            {
                DeformOp op = operations[i];
                float radius = op.Radius + op.NoiseAmplitude * ValueNoise(pos * op.NoiseFrequency);
                float t = Mathf.Clamp01((radius + op.BlendMargin - Vector3.Distance(pos, op.Centre)) / Math.Max(op.BlendMargin, 1e-4f));
                float weight = op.Strength * t * t * (3f - 2f * t);
                float target = isoLevel + op.Sign * (Math.Abs(p.w - isoLevel) + Clearance);
                p.w += (target - p.w) * weight;
            }
            points[index] = p;
        }

        private static float Hash(int cx, int cy, int cz)
        {
            uint h = unchecked((uint)cx * 0x8DA6B343u ^ (uint)cy * 0xD8163841u ^ (uint)cz * 0xCB1AB31Fu);
            h ^= h >> 16;
            h = unchecked(h * 0x7FEB352Du);
            h ^= h >> 15;
            h = unchecked(h * 0x846CA68Bu);
            h ^= h >> 16;
            return (h >> 8) * (2f / 16777215f) - 1f;
        }

        private static float ValueNoise(Vector3 p)
        {
            int ix = (int)Math.Floor(p.x), iy = (int)Math.Floor(p.y), iz = (int)Math.Floor(p.z);
            float fx = Ease(p.x - (float)Math.Floor(p.x));
            float fy = Ease(p.y - (float)Math.Floor(p.y));
            float fz = Ease(p.z - (float)Math.Floor(p.z));
            float x00 = Lerp(Hash(ix, iy, iz), Hash(ix + 1, iy, iz), fx);
            float x10 = Lerp(Hash(ix, iy + 1, iz), Hash(ix + 1, iy + 1, iz), fx);
            float x01 = Lerp(Hash(ix, iy, iz + 1), Hash(ix + 1, iy, iz + 1), fx);
            float x11 = Lerp(Hash(ix, iy + 1, iz + 1), Hash(ix + 1, iy + 1, iz + 1), fx);
            return Lerp(Lerp(x00, x10, fy), Lerp(x01, x11, fy), fz);
        }

        private static float Ease(float f) => f * f * (3f - 2f * f);

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;
    }
}
