/*
 * Checks LandscapeGpuGrass by reading the instance matrices from every recorded draw after a frame
 * step and taking each used slot's position as a blade root. Roots must sit on the surface, stay
 * off steep ground, leave cave spheres bare only when removeGrassInCaves is set, and disappear
 * only near a dig. Camera tests count drawn instances by distance, view direction and, in the
 * editor, the scene view camera.
 */
using System.Collections.Generic;
using System.Linq;
using UltimateDestructibleLandscape;
using UnityEngine;
using Xunit;

namespace UltimateDestructibleLandscape.Tests
{
    public class GrassTests
    {
        /// <summary>
        /// The shaders are private fields, so they are assigned through SetField before the
        /// component is used.
        /// </summary>
        private static LandscapeGpuGrass AddGrass(TestScene scene)
        {
            var grass = scene.Root.AddComponent<LandscapeGpuGrass>();
            UnityHost.SetField(grass, "scatterCompute", UnityHost.LoadComputeShader("GrassScatter"));
            UnityHost.SetField(grass, "grassShader", UnityHost.LoadShader("Grass"));
            return grass;
        }

        private static List<Vector3> Roots(DrawCall draw)
        {
            ComputeBuffer buffer = draw.material.GetBuffer("_InstanceMatrices");
            var matrices = new Matrix4x4[buffer.count];
            buffer.GetData(matrices);
            // Slots whose m33 is 0 are treated as unused and skipped. The translation column gives
            // the root position.
            return matrices.Where(m => m.m33 != 0f).Select(m => m.GetPosition()).ToList();
        }

        private static List<Vector3> AllRoots()
        {
            // Steps one frame first, so the draws reflect the current ground.
            UnityHost.Step();
            return Graphics.Draws.SelectMany(Roots).ToList();
        }

        private static TestScene FlatGround(float slope, bool caves = true)
        {
            var scene = new TestScene(1, 1, 9, 16f);
            // The ground is the plane y = slope * x, so slope 2 is steep, 0.2 is gentle and 0 is
            // flat.
            scene.UseShape(p => slope * p.x - p.y);
            UnityHost.SetField(AddGrass(scene), "removeGrassInCaves", caves);
            return scene;
        }

        [Fact]
        public void GrassGrowsOnEveryGroundChunkSitsOnTheSurfaceAndADigClearsOnlyItsBlades()
        {
            var scene = new TestScene();
            AddGrass(scene);
            scene.Play();
            TestScene.StepUntil(() => Graphics.Draws.Count == scene.Generator.ActiveChunks.Count);
            Assert.All(Graphics.Draws, d => Assert.Equal(179, d.count));
            List<Vector3> roots = AllRoots();
            Assert.True(roots.Count > 100);
            // Only roots within 15 of the centre on both axes are checked. Each root must be at
            // most 0.02 above the ground and at most 0.2 below it.
            Assert.All(roots.Where(r => Mathf.Abs(r.x) < 15f && Mathf.Abs(r.z) < 15f), r => Assert.InRange(TestScene.GroundY(r.x, r.z) - r.y, -0.02f, 0.2f));

            Vector3 centre = roots[roots.Count / 2];
            scene.Land.Dig(centre, 2f);
            UnityHost.Step(2);
            List<Vector3> after = AllRoots();
            // The terms add to 3.65. No root may remain closer than that to the dig centre.
            float reach = 2f + 0.6f + 0.4f * 1.75f + 0.35f;
            Assert.DoesNotContain(after, r => (r - centre).magnitude < reach);
            // Roots at least 6.65 away must come back identical and in the same order.
            Assert.Equal(roots.Where(r => (r - centre).magnitude >= reach + 3f), after.Where(r => (r - centre).magnitude >= reach + 3f));
        }

        [Fact]
        public void SteepGroundGetsNoGrassAndCaveSpheresClearItOnlyWhenAsked()
        {
            TestScene steep = FlatGround(2f);
            steep.Land.GenerateLandscape();
            Assert.Empty(AllRoots());

            foreach (bool caves in new[] { true, false })
            {
                TestScene flat = FlatGround(0.2f, caves);
                // Bakes a sphere carve of radius 3 at the origin. Roots within 3.5 of the origin
                // must be absent only when removeGrassInCaves is on.
                flat.Land.Deformer.SetBakedOperations(new[] { LandscapeDeformOperation.Carve(new Vector3(0f, 0f, 0f), 3f, 0f, 0.5f, 0f, 2f) }, false);
                flat.Land.GenerateLandscape();
                List<Vector3> roots = AllRoots();
                Assert.True(roots.Count > 100, roots.Count.ToString());
                Assert.Equal(!caves, roots.Any(r => r.magnitude < 3.5f));
            }
        }

        [Fact]
        public void DrawsThinWithDistanceAndSkipChunksOutsideTheView()
        {
            TestScene scene = FlatGround(0f);
            scene.Land.GenerateLandscape();
            var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            cameraObject.AddComponent<Camera>();
            // Places the camera 2 above the ground at the given z, turns it by the given yaw,
            // steps one frame and sums the instance counts of all draws.
            int Drawn(float z, float yaw)
            {
                cameraObject.transform.position = new Vector3(0f, 2f, z);
                cameraObject.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                UnityHost.Step();
                return Graphics.Draws.Sum(d => d.count);
            }

            // The counts must fall as the camera moves away, reach 0 at 160, and be 0 when the
            // camera faces away.
            Assert.Equal(512, Drawn(-20f, 0f));
            Assert.Equal(256, Drawn(-60f, 0f));
            Assert.Equal(205, Drawn(-100f, 0f));
            Assert.Equal(0, Drawn(-160f, 0f));
            Assert.Equal(0, Drawn(-20f, 180f));

            var sceneCamera = new GameObject("Scene Camera").AddComponent<Camera>();
            sceneCamera.transform.position = new Vector3(0f, 2f, -20f);
            // With a scene view camera looking at the grass, the editor draws it even though the
            // main camera faces away. Turning off useSceneViewCameraInEditor brings the count back
            // to 0.
            UnityEditor.SceneView.lastActiveSceneView = new UnityEditor.SceneView { camera = sceneCamera };
            Assert.Equal(512, Drawn(-20f, 180f));
            UnityHost.SetField(scene.Root.GetComponent<LandscapeGpuGrass>(), "useSceneViewCameraInEditor", false);
            Assert.Equal(0, Drawn(-20f, 180f));
        }
    }
}
