// Stand-in for Unity's GPU: CPU version of src/Shaders/NoiseDensity.compute (kernel Density), same
// buffers and values by the same names, same hash and noise math.
namespace UnityEngine
{
    [ComputeFile("NoiseDensity.compute")]
    internal static class NoiseDensityKernels
    {
        public static void Density(KernelContext k, int x, int y, int z)
        {
            int n = k.GetInt("numPointsPerAxis");
            if (x >= n || y >= n || z >= n)
            {
                return;
            }

            float spacing = k.GetFloat("spacing");
            Vector4 centre = k.GetVector("centre");
            Vector4 offset = k.GetVector("offset");
            float half = (n - 1) * 0.5f;
            var pos = new Vector3(centre.x + (x - half) * spacing, centre.y + (y - half) * spacing, centre.z + (z - half) * spacing);

            float noiseScale = k.GetFloat("noiseScale");
            float px = (pos.x + offset.x) / noiseScale;
            float py = (pos.y + offset.y) / noiseScale;
            float pz = (pos.z + offset.z) / noiseScale;

            uint seed = unchecked((uint)k.GetInt("seed"));
            int octaves = k.GetInt("octaves");
            float persistence = k.GetFloat("persistence");
            float lacunarity = k.GetFloat("lacunarity");
            float sum = 0f;
            float amplitude = 1f;
            float total = 0f;
            for (int o = 0; o < octaves; o++)
            {
                sum += Noise(px, py, pz, unchecked(seed + (uint)o)) * amplitude;
                total += amplitude;
                amplitude *= persistence;
                px *= lacunarity;
                py *= lacunarity;
                pz *= lacunarity;
            }

            float groundY = (k.GetFloat("groundHeight") - 0.5f) * k.GetFloat("worldHeight");
            float density = (groundY - pos.y) * k.GetFloat("groundWeight") + k.GetFloat("noiseAmplitude") * sum / total;
            k.Buffer<Vector4>("points")[x + y * n + z * n * n] = new Vector4(pos.x, pos.y, pos.z, density);
        }

        private static uint Hash(int x, int y, int z, uint s)
        {
            unchecked
            {
                uint h = s * 0x9E3779B9u ^ (uint)x * 0x85EBCA6Bu ^ (uint)y * 0xC2B2AE35u ^ (uint)z * 0x27D4EB2Fu;
                h ^= h >> 15;
                h *= 0x2C1B3C6Du;
                h ^= h >> 12;
                h *= 0x297A2D39u;
                h ^= h >> 15;
                return h;
            }
        }

        private static float Grad(uint h, float x, float y, float z)
        {
            h &= 15u;
            float u = h < 8u ? x : y;
            float v = h < 4u ? y : (h == 12u || h == 14u ? x : z);
            return ((h & 1u) != 0u ? -u : u) + ((h & 2u) != 0u ? -v : v);
        }

        private static float Fade(float t)
        {
            return t * t * t * (t * (t * 6f - 15f) + 10f);
        }

        private static float Lerp(float a, float b, float t)
        {
            return a + t * (b - a);
        }

        private static float Noise(float px, float py, float pz, uint s)
        {
            float flx = Mathf.Floor(px), fly = Mathf.Floor(py), flz = Mathf.Floor(pz);
            int ix = (int)flx, iy = (int)fly, iz = (int)flz;
            float fx = px - flx, fy = py - fly, fz = pz - flz;
            float wx = Fade(fx), wy = Fade(fy), wz = Fade(fz);

            float x00 = Lerp(Grad(Hash(ix, iy, iz, s), fx, fy, fz), Grad(Hash(ix + 1, iy, iz, s), fx - 1f, fy, fz), wx);
            float x10 = Lerp(Grad(Hash(ix, iy + 1, iz, s), fx, fy - 1f, fz), Grad(Hash(ix + 1, iy + 1, iz, s), fx - 1f, fy - 1f, fz), wx);
            float x01 = Lerp(Grad(Hash(ix, iy, iz + 1, s), fx, fy, fz - 1f), Grad(Hash(ix + 1, iy, iz + 1, s), fx - 1f, fy, fz - 1f), wx);
            float x11 = Lerp(Grad(Hash(ix, iy + 1, iz + 1, s), fx, fy - 1f, fz - 1f), Grad(Hash(ix + 1, iy + 1, iz + 1, s), fx - 1f, fy - 1f, fz - 1f), wx);
            return Lerp(Lerp(x00, x10, wy), Lerp(x01, x11, wy), wz);
        }
    }
}
