/*
 * Checks what adding FPSUltimateDestructibleLandscape sets up and what it logs at Start. The first
 * test confirms that the component brings in one density generator and one colour ramp, wires both
 * to the mesh generator, and hides these engine parts from the inspector while leaving itself
 * visible. The theory switches the host platform and compute-shader support, enters play mode with
 * generateOnStart off, and counts the log lines that start with the landscape's name.
 */
using System.Linq;
using UltimateDestructibleLandscape;
using UnityEngine;
using Xunit;

namespace UltimateDestructibleLandscape.Tests
{
    public class SetupTests
    {
        [Fact]
        public void ResetAddsOneDensityGeneratorAndColourRampAndHidesTheEngineComponents()
        {
            UnityHost.ResetScene();
            Debug.Print = false;
            var go = new GameObject("Landscape");
            var land = go.AddComponent<FPSUltimateDestructibleLandscape>();

            // A second copy on the same object is refused, so AddComponent returns null.
            Assert.Null(go.AddComponent<FPSUltimateDestructibleLandscape>());
            Assert.Single(go.GetComponents<NoiseDensityGenerator>());
            Assert.Single(go.GetComponents<LandscapeColorRamp>());
            Assert.Same(go.GetComponent<NoiseDensityGenerator>(), land.MeshGenerator.Density);
            Assert.Same(land.MeshGenerator, land.ColorRamp.meshGenerator);
            Component[] engine = { land.MeshGenerator, land.Deformer, land.MeshGenerator.Density, land.ColorRamp };
            Assert.All(engine, c => Assert.True((c.hideFlags & HideFlags.HideInInspector) != 0));
            Assert.Equal(HideFlags.None, land.hideFlags);
        }

        [Theory]
        [InlineData(RuntimePlatform.LinuxEditor, true, null)]
        [InlineData(RuntimePlatform.WebGLPlayer, true, LogType.Log)]
        [InlineData(RuntimePlatform.WebGLPlayer, false, LogType.Error)]
        public void StartLogsTheWebGlDiagnosticsOnlyOnWebGl(RuntimePlatform platform, bool compute, LogType? expected)
        {
            var scene = new TestScene();
            // Generation is switched off, so only Start's diagnostics are under test.
            UnityHost.SetField(scene.Land, "generateOnStart", false);
            Application.platform = platform;
            SystemInfo.supportsComputeShaders = compute;

            UnityHost.EnterPlayMode();
            UnityHost.Step();

            var notes = Debug.Logs.Where(l => l.message.StartsWith("Ultimate Destructible Landscape")).ToList();
            // Editor platform gives no note; WebGL with compute shaders gives one Log; WebGL
            // without them gives one Error.
            Assert.Equal(expected == null ? 0 : 1, notes.Count);
            if (expected != null) Assert.Equal(expected, notes[0].type);
        }
    }
}
