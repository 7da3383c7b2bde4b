// Stand-in for Unity's GPU: CPU version of src/Shaders/MarchingCubes.compute (kernel March), same
// buffers and values by the same names, same corner order, edge table and winding.
namespace UnityEngine
{
    [ComputeFile("MarchingCubes.compute")]
    internal static class MarchingCubesKernels
    {
        private struct Triangle
        {
            public Vector3 A;
            public Vector3 B;
            public Vector3 C;
        }

        private static readonly Vector3Int[] CornerOffsets =
        {
            new Vector3Int(0, 0, 0), new Vector3Int(1, 0, 0), new Vector3Int(1, 0, 1), new Vector3Int(0, 0, 1),
            new Vector3Int(0, 1, 0), new Vector3Int(1, 1, 0), new Vector3Int(1, 1, 1), new Vector3Int(0, 1, 1)
        };
        private static readonly int[] CornerA = { 0, 1, 2, 3, 4, 5, 6, 7, 0, 1, 2, 3 };
        private static readonly int[] CornerB = { 1, 2, 3, 0, 5, 6, 7, 4, 4, 5, 6, 7 };

        public static void March(KernelContext k, int x, int y, int z)
        {
            int n = k.GetInt("numPointsPerAxis");
            if (x >= n - 1 || y >= n - 1 || z >= n - 1)
            {
                return;
            }

            float isoLevel = k.GetFloat("isoLevel");
            var points = k.Buffer<Vector4>("points");
            var corners = new Vector4[8];
            int cubeIndex = 0;
            for (int i = 0; i < 8; i++)
            {
                Vector3Int p = new Vector3Int(x, y, z) + CornerOffsets[i];
                corners[i] = points[p.x + p.y * n + p.z * n * n];
                if (corners[i].w < isoLevel)
                {
                    cubeIndex |= 1 << i;
                }
            }

            var table = k.Buffer<int>("_triangulationBuffer");
            int row = cubeIndex * 16;
            for (int j = 0; j < 15; j += 3)
            {
                if (table[row + j] == -1)
                {
                    break;
                }

                var tri = new Triangle
                {
                    A = EdgeVertex(corners, table[row + j + 2], isoLevel),
                    B = EdgeVertex(corners, table[row + j + 1], isoLevel),
                    C = EdgeVertex(corners, table[row + j], isoLevel)
                };
                k.Append("triangles", tri);
            }
        }

        private static Vector3 EdgeVertex(Vector4[] corners, int edge, float isoLevel)
        {
            Vector4 a = corners[CornerA[edge]];
            Vector4 b = corners[CornerB[edge]];
            float t = (isoLevel - a.w) / (b.w - a.w);
            return new Vector3(a.x + t * (b.x - a.x), a.y + t * (b.y - a.y), a.z + t * (b.z - a.z));
        }
    }
}
