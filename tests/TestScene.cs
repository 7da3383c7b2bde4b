using System;
using System.IO;
using UltimateDestructibleLandscape;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UltimateDestructibleLandscape.Tests
{
    /// <summary>A small landscape set up in edit mode the way the example does it, in a fresh scene.</summary>
    internal sealed class TestScene
    {
        public readonly GameObject Root;
        public readonly FPSUltimateDestructibleLandscape Land;
        public readonly Material TerrainMaterial;

        public TestScene(int chunksXZ = 2, int chunksY = 2, int points = 12, float boundsSize = 16f)
        {
            UnityHost.ResetScene();
            Debug.Print = false;
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "udl-tests-" + Guid.NewGuid().ToString("N"));
            Root = new GameObject("Landscape");
            Land = Root.AddComponent<FPSUltimateDestructibleLandscape>();
            TerrainMaterial = new Material(UnityHost.LoadShader("Terrain"));
            Root.GetComponent<NoiseDensityGenerator>().densityShader = UnityHost.LoadComputeShader("NoiseDensity");
            UnityHost.SetField(Generator, "marchingCubesShader", UnityHost.LoadComputeShader("MarchingCubes"));
            UnityHost.SetField(Generator, "material", TerrainMaterial);
            UnityHost.SetField(Generator, "numChunks", new Vector3Int(chunksXZ, chunksY, chunksXZ));
            UnityHost.SetField(Generator, "numPointsPerAxis", points);
            UnityHost.SetField(Generator, "boundsSize", boundsSize);
            UnityHost.SetField(Land.Deformer, "deformShader", UnityHost.LoadComputeShader("LandscapeDeform"));
        }

        public MarchingCubesMeshGenerator Generator => Land.MeshGenerator;

        /// <summary>Drives the landscape from a known density shape instead of the noise.</summary>
        public ShapeDensity UseShape(Func<Vector3, float> shape)
        {
            var density = Root.AddComponent<ShapeDensity>();
            density.densityShader = Root.GetComponent<NoiseDensityGenerator>().densityShader;
            density.Shape = shape;
            Generator.SetDensityGenerator(density);
            return density;
        }

        /// <summary>Press Play and run frames until the landscape is generated (several on the WebGL path).</summary>
        public void Play(bool webgl = false)
        {
            if (webgl) Application.platform = RuntimePlatform.WebGLPlayer;
            UnityHost.EnterPlayMode();
            UnityHost.Step();
            StepUntil(() => Generator.IsGenerated);
        }

        public static void StepUntil(Func<bool> done)
        {
            for (int frame = 0; frame < 2000 && !done(); frame++)
            {
                UnityHost.Step();
            }
        }

        /// <summary>Height of the ground straight below (x, z), or NaN where a downward ray finds none.</summary>
        public static float GroundY(float x, float z)
        {
            return Physics.Raycast(new Vector3(x, 200f, z), Vector3.down, out RaycastHit hit, 400f) ? hit.point.y : float.NaN;
        }
    }
}
