// Stand-in for Unity's GPU: CPU version of src/Shaders/GrassScatter.compute (same buffers, values, hash and maths).
using System;

namespace UnityEngine
{
    [ComputeFile("GrassScatter.compute")]
    internal static class GrassScatterKernels
    {
        public static void Scatter(KernelContext k, int x, int y, int z)
        {
            uint i = (uint)x;
            if (x >= k.GetInt("_InstanceCount"))
            {
                return;
            }

            var matrices = k.Buffer<Matrix4x4>("_Matrices");
            matrices[x] = Matrix4x4.zero;
            var verts = k.Buffer<Vector4>("_Vertices");
            var tris = k.Buffer<int>("_TriangleIndices");
            Matrix4x4 l2w = k.GetMatrix("_LocalToWorld");
            uint seed = (uint)k.GetInt("_ScatterSeed");
            int triCount = k.GetInt("_TriangleCount");
            float minNormalY = k.GetFloat("_MinNormalY");
            bool found = false;
            Vector3 p = Vector3.zero, n = Vector3.zero;
            for (uint a = 0; a < (uint)Math.Max(k.GetInt("_MaxSlopeAttempts"), 1) && !found; a++)
            {
                int t = Math.Min((int)(Rnd(seed, i, a, 0) * triCount), triCount - 1);
                Vector3 v0 = WorldVertex(verts, tris, l2w, t * 3);
                Vector3 v1 = WorldVertex(verts, tris, l2w, t * 3 + 1);
                Vector3 v2 = WorldVertex(verts, tris, l2w, t * 3 + 2);
                Vector3 c = Vector3.Cross(v1 - v0, v2 - v0);
                if (Vector3.Dot(c, c) < 1e-12f)
                {
                    continue;
                }

                n = c / MathF.Sqrt(Vector3.Dot(c, c));
                if (n.y <= 0f || n.y < minNormalY)
                {
                    continue;
                }

                float u = Rnd(seed, i, a, 1), v = Rnd(seed, i, a, 2);
                if (u + v > 1f)
                {
                    u = 1f - u;
                    v = 1f - v;
                }

                p = v0 + u * (v1 - v0) + v * (v2 - v0);
                found = true;
            }

            if (!found)
            {
                return;
            }

            float keep = 1f;
            if (k.GetFloat("_UsePatchMask") > 0.5f)
            {
                float scale = k.GetFloat("_PatchWorldScale");
                float noise = ValueNoise(p.x * scale + k.GetFloat("_PatchSeedOffX"), p.z * scale + k.GetFloat("_PatchSeedOffZ"));
                float cutoff = k.GetFloat("_PatchCutoff");
                keep *= SmoothStep(cutoff, cutoff + k.GetFloat("_PatchSoftness"), noise);
            }

            if (k.GetFloat("_UseClumps") > 0.5f)
            {
                float scale = k.GetFloat("_ClumpScale");
                float jitter = k.GetFloat("_ClumpJitter");
                int cx = (int)MathF.Floor(p.x / scale), cz = (int)MathF.Floor(p.z / scale);
                float d = 1e30f;
                for (int oy = -1; oy <= 1; oy++)
                {
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        int ax = cx + ox, az = cz + oy;
                        float tx = (ax + 0.5f + (CellRnd(ax, az, 1) - 0.5f) * jitter) * scale;
                        float tz = (az + 0.5f + (CellRnd(ax, az, 2) - 0.5f) * jitter) * scale;
                        d = MathF.Min(d, MathF.Sqrt((p.x - tx) * (p.x - tx) + (p.z - tz) * (p.z - tz)));
                    }
                }

                float tuft = Mathf.Clamp01(1f - d / MathF.Max(k.GetFloat("_ClumpRadius"), 1e-4f));
                keep *= Lerp(1f, tuft, k.GetFloat("_ClumpStrength"));
            }

            if (k.GetFloat("_UseHeightMask") > 0.5f)
            {
                float h = (p.y - k.GetFloat("_TerrainMinY")) / k.GetFloat("_TerrainYRange");
                float end = k.GetFloat("_GrassHeightEnd01");
                keep *= 1f - SmoothStep(end - k.GetFloat("_GrassHeightFade01"), end, h);
            }

            if (Rnd(seed, i, 0, 7) >= keep)
            {
                return;
            }

            float along = k.GetFloat("_SurfaceBias") - k.GetFloat("_EmbedAlongNormal")
                          - (Rnd(seed, i, 0, 8) * 2f - 1f) * k.GetFloat("_EmbedJitter") - k.GetFloat("_ForceSinkAlongNormal");
            Vector3 root = p + n * along;
            root.y -= k.GetFloat("_SinkWorldY") + (Rnd(seed, i, 0, 9) * 2f - 1f) * k.GetFloat("_SinkWorldYJitter");
            if (InDigSphere(k, root))
            {
                return;
            }

            float yaw = Rnd(seed, i, 0, 10) * 6.2831853f;
            float w = k.GetFloat("_BaseWidth") * (1f + k.GetFloat("_WidthJitter") * (Rnd(seed, i, 0, 11) * 2f - 1f));
            float ht = k.GetFloat("_BaseHeight") * (1f + k.GetFloat("_HeightJitter") * (Rnd(seed, i, 0, 12) * 2f - 1f));
            float cs = MathF.Cos(yaw), sn = MathF.Sin(yaw);
            matrices[x] = new Matrix4x4(
                new Vector4(cs * w, 0f, -sn * w, 0f),
                new Vector4(0f, ht, 0f, 0f),
                new Vector4(sn * w, 0f, cs * w, 0f),
                new Vector4(root.x, root.y, root.z, 1f));
        }

        public static void CullDigSpheres(KernelContext k, int x, int y, int z)
        {
            if (x >= k.GetInt("_InstanceCount"))
            {
                return;
            }

            var matrices = k.Buffer<Matrix4x4>("_Matrices");
            Matrix4x4 m = matrices[x];
            if (m.m33 != 0f && InDigSphere(k, new Vector3(m.m03, m.m13, m.m23)))
            {
                matrices[x] = Matrix4x4.zero;
            }
        }

        private static uint Hash(uint v)
        {
            uint s = v * 747796405u + 2891336453u;
            uint w = ((s >> (int)((s >> 28) + 4u)) ^ s) * 277803737u;
            return (w >> 22) ^ w;
        }

        private static float ToUnit(uint h)
        {
            return (h >> 8) * (1f / 16777216f);
        }

        private static float Rnd(uint seed, uint i, uint a, uint k)
        {
            return ToUnit(Hash(Hash(seed ^ Hash(i)) + a * 16u + k));
        }

        private static float CellRnd(int cx, int cy, uint k)
        {
            return ToUnit(Hash((uint)cx ^ Hash((uint)cy + k * 7919u)));
        }

        private static float ValueNoise(float px, float py)
        {
            float fx0 = MathF.Floor(px), fy0 = MathF.Floor(py);
            int cx = (int)fx0, cy = (int)fy0;
            float fx = px - fx0, fy = py - fy0;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Lerp(CellRnd(cx, cy, 0), CellRnd(cx + 1, cy, 0), fx);
            float b = Lerp(CellRnd(cx, cy + 1, 0), CellRnd(cx + 1, cy + 1, 0), fx);
            return Lerp(a, b, fy);
        }

        private static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        // HLSL smoothstep (Unity's Mathf.SmoothStep has other arguments).
        private static float SmoothStep(float e0, float e1, float v)
        {
            float t = Mathf.Clamp01((v - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        private static Vector3 WorldVertex(Span<Vector4> verts, Span<int> tris, Matrix4x4 l2w, int index)
        {
            Vector4 v = verts[tris[index]];
            return l2w.MultiplyPoint3x4(new Vector3(v.x, v.y, v.z));
        }

        private static bool InDigSphere(KernelContext k, Vector3 p)
        {
            int count = k.GetInt("_DigSphereCount");
            var spheres = count > 0 ? k.Buffer<Vector4>("_DigSpheres") : default;
            for (int s = 0; s < count; s++)
            {
                if (Vector3.Distance(p, new Vector3(spheres[s].x, spheres[s].y, spheres[s].z)) < spheres[s].w)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
