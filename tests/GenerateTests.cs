/*
 * Checks chunk generation from density values. The ShapeDensity class writes a known function of
 * position into the point buffer. With it, tests can predict exactly where the marched surface
 * lies, which way its normals face and which chunks stay empty. Other tests change the seed and
 * offset to move the noise ground, compare the WebGL play path against the editor build, and
 * follow how empty or stray chunks are reused in the editor and released in play mode.
 */
using System;
using System.Linq;
using UltimateDestructibleLandscape;
using UnityEngine;
using Xunit;

namespace UltimateDestructibleLandscape.Tests
{
    /// <summary>A density source with a known shape: density = Shape(position), written straight into the points.</summary>
    public sealed class ShapeDensity : DensityGenerator
    {
        /// <summary>
        /// By default the density is positive below y = 1, so the surface is the plane y = 1.
        /// </summary>
        public Func<Vector3, float> Shape = p => 1f - p.y;

        public override void Generate(ComputeBuffer points, int numPointsPerAxis, float boundsSize, Vector3 worldBounds, Vector3 centre, Vector3 offset, float spacing)
        {
            int n = numPointsPerAxis;
            var data = new Vector4[n * n * n];
            for (int i = 0; i < data.Length; i++)
            {
                // Splits the flat index x-fastest: with n = 3, i = 5 gives grid point (2, 1, 0).
                // The grid is then scaled by spacing and shifted by half the bounds, so it is
                // centred on centre.
                Vector3 p = centre + new Vector3(i % n, i / n % n, i / (n * n)) * spacing - Vector3.one * (boundsSize / 2f);
                data[i] = new Vector4(p.x, p.y, p.z, Shape(p));
            }
            // Writes the whole array in one call, with w holding the density.
            points.SetData(data);
        }
    }

    public class GenerateTests
    {
        private static Vector3[] Vertices(TestScene scene) => scene.Generator.ActiveChunks.SelectMany(c => c.Mesh.vertices).ToArray();

        [Fact]
        public void GenerateLandscapeBuildsGroundChunksWithCollidersAndTheWebGlPathMatches()
        {
            var scene = new TestScene();
            int generated = 0, ready = 0;
            scene.Land.Generated += () => generated++;
            scene.Generator.MeshReady += () => ready++;
            scene.Land.GenerateLandscape();
            // One GenerateLandscape call must raise each event exactly once, and every active
            // chunk's collider must share that chunk's mesh.
            Assert.Equal((1, 1), (generated, ready));
            Assert.InRange(scene.Generator.ActiveChunks.Count, 1, 7);
            Assert.All(scene.Generator.ActiveChunks, c => Assert.Same(c.Mesh, c.GetComponent<MeshCollider>().sharedMesh));
            float ground = TestScene.GroundY(3f, -2f);
            Assert.InRange(ground, -16f, 16f);
            Vector3[] edit = Vertices(scene);

            // Changing the seed and then the offset must each move the ground at (3, -2). Both are
            // reset afterward so the WebGL comparison uses the original ground.
            UnityHost.SetField(scene.Root.GetComponent<NoiseDensityGenerator>(), "seed", 5);
            scene.Land.GenerateLandscape();
            Assert.NotEqual(ground, TestScene.GroundY(3f, -2f));
            UnityHost.SetField(scene.Root.GetComponent<NoiseDensityGenerator>(), "seed", 0);
            UnityHost.SetField(scene.Generator, "offset", new Vector3(40f, 0f, 0f));
            scene.Land.GenerateLandscape();
            Assert.NotEqual(ground, TestScene.GroundY(3f, -2f));
            UnityHost.SetField(scene.Generator, "offset", Vector3.zero);

            scene.Play(webgl: true);
            // The WebGL build is expected to span more frames than there are chunks. Its vertices
            // are sorted before comparing, because the chunk order may differ.
            Assert.True(Time.frameCount > scene.Generator.ActiveChunks.Count);
            Assert.Equal(edit.OrderBy(v => (v.x, v.y, v.z)), Vertices(scene).OrderBy(v => (v.x, v.y, v.z)));
        }

        [Fact]
        public void MarchInterpolatesTheSurfaceAndWindsItOutOfTheGround()
        {
            var scene = new TestScene(1, 1, 9, 8f);
            ShapeDensity density = scene.UseShape(p => 1.3f - p.y);
            scene.Land.GenerateLandscape();
            Mesh plane = scene.Generator.ActiveChunks.Single().Mesh;
            // The 9 points per axis give 8 cells per side, and each cell on the plane holds 2
            // triangles, so 128 triangles.
            Assert.Equal(8u * 8u * 2u, plane.GetIndexCount(0) / 3);
            // Density is linear in y, so interpolation lands exactly on 1.3, and the normals point
            // up, out of the ground.
            Assert.All(plane.vertices, v => Assert.Equal(1.3f, v.y, 4));
            Assert.All(plane.normals, n => Assert.Equal(1f, n.y, 4));

            density.Shape = p => 2.5f - p.magnitude;
            scene.Land.GenerateLandscape();
            Mesh ball = scene.Generator.ActiveChunks.Single().Mesh;
            Vector3[] v = ball.vertices, normals = ball.normals;
            // Linear interpolation on the sphere places vertices slightly inside the true 2.5
            // radius, so the allowed range runs from 2.3 to 2.55. Normals must face outward.
            Assert.All(v, p => Assert.InRange(p.magnitude, 2.3f, 2.55f));
            Assert.All(Enumerable.Range(0, v.Length), i => Assert.True(Vector3.Dot(normals[i], v[i]) > 0f));

            // Constant positive density has no surface anywhere, so no chunk stays active.
            density.Shape = p => 20f;
            scene.Land.GenerateLandscape();
            Assert.Empty(scene.Generator.ActiveChunks);
        }

        [Fact]
        public void EmptyChunksAreReleasedAndEditorRebuildsReuseChunksByCoord()
        {
            var scene = new TestScene(2, 2, 9, 8f);
            // The surface lies at y = -4, so only the bottom chunk layer gets a surface. Four of
            // the eight chunk objects are left inactive.
            scene.UseShape(p => -4f - p.y);
            scene.Land.GenerateLandscape();
            Chunk[] all = scene.Root.GetComponentsInChildren<Chunk>(true);
            Assert.Equal(8, all.Length);
            Assert.All(scene.Generator.ActiveChunks, c => Assert.Equal(0, c.Coord.y));
            Assert.Equal(4, all.Count(c => !c.gameObject.activeSelf));

            var stray = new GameObject("Stray").AddComponent<Chunk>();
            stray.transform.SetParent(all[0].transform.parent, false);
            // A leftover chunk outside the grid is kept by the editor rebuild but deactivated, and
            // no new objects are created.
            stray.Coord = new Vector3Int(9, 0, 0);
            scene.Land.GenerateLandscape();
            Assert.Equal(all.Concat(new[] { stray }).OrderBy(c => c.name), scene.Root.GetComponentsInChildren<Chunk>(true).OrderBy(c => c.name));
            Assert.False(stray.gameObject.activeSelf);

            scene.Play();
            // In play mode one step must release the empty and stray chunks, leaving only the four
            // ground chunks.
            UnityHost.Step();
            Assert.Equal(4, scene.Root.GetComponentsInChildren<Chunk>(true).Length);
        }
    }
}
