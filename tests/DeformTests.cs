/*
 * Checks how the landscape reshapes after runtime edits, read through ground heights and chunk
 * meshes. The checks cover the deformation rules: dig, fill, ray digs, carve falloff and deferred
 * collider bakes. Operations reach the landscape in three ways: directly through ApplyOperation,
 * queued through Dig and Fill and then rebuilt over later frames, or loaded from a save. Saving
 * happens after a delay and on quit, is keyed per scene, and falls back to a LandscapeDigInfo
 * asset when the save file cannot be loaded.
 */
using System.IO;
using System.Linq;
using UltimateDestructibleLandscape;
using UnityEngine;
using Xunit;

namespace UltimateDestructibleLandscape.Tests
{
    public class DeformTests
    {
        private static Vector3[][] Meshes(TestScene scene) => scene.Generator.ActiveChunks.Select(c => c.Mesh.vertices).ToArray();

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DigFillAndDigAlongRayReshapeOnlyTheReachedChunks(bool webgl)
        {
            var scene = new TestScene(3, 2, 12, 12f);
            scene.Play(webgl);
            FPSUltimateDestructibleLandscape land = scene.Land;
            int deformed = 0;
            land.Deformed += op => deformed++;
            float before = TestScene.GroundY(-12f, -12f);
            // Records the vertices of the chunks at x 2, z 2. The final assertion requires every
            // later edit to leave those chunks unchanged.
            var untouched = scene.Generator.ActiveChunks.Where(c => c.Coord.x == 2 && c.Coord.z == 2).ToDictionary(c => c, c => c.Mesh.vertices);

            land.Dig(new Vector3(-12f, before, -12f), 3f);
            UnityHost.Step();
            // Right after one step, the old ground must still answer while the rebuild is pending.
            Assert.False(float.IsNaN(TestScene.GroundY(-12f, -12f)), "the ground stays solid while its chunk rebuilds");
            TestScene.StepUntil(() => !land.Deformer.HasPendingMeshRebuilds);
            float dug = TestScene.GroundY(-12f, -12f);
            // NaN is accepted here, meaning no ground was found in the column.
            Assert.True(float.IsNaN(dug) || dug < before - 2f, $"dug {dug} from {before}");

            // No chunk exists in the y = 1 layer yet. The fill above the ground must create chunk
            // (0, 1, 0).
            Assert.DoesNotContain(scene.Generator.ActiveChunks, c => c.Coord.y == 1);
            land.Fill(new Vector3(-12f, before + 2f, -12f), 2f);
            TestScene.StepUntil(() => !land.Deformer.HasPendingMeshRebuilds);
            Assert.True(TestScene.GroundY(-12f, -12f) > before + 2f);
            Assert.Contains(scene.Generator.ActiveChunks, c => c.Coord == new Vector3Int(0, 1, 0));

            // An upward ray finds nothing and returns false. The downward ray adds a third
            // operation at the hit point with radius 1, and the count of 3 shows that the miss
            // raised no Deformed event.
            Assert.False(land.DigAlongRay(new Ray(new Vector3(0f, 50f, 0f), Vector3.up), 100f, -1f, ~0, out _));
            Assert.True(land.DigAlongRay(new Ray(new Vector3(-12f, 50f, -12f), Vector3.down), 100f, 1f, ~0, out RaycastHit hit));
            Assert.Equal(hit.point, land.Deformer.Operations[2].Center);
            Assert.Equal(1f, land.Deformer.Operations[2].Radius);
            Assert.Equal(3, deformed);
            TestScene.StepUntil(() => !land.Deformer.HasPendingMeshRebuilds);
            Assert.All(untouched, pair => Assert.Equal(pair.Value, pair.Key.Mesh.vertices));
        }

        [Fact]
        public void CarveFallsOffOverTheBlendMarginAndFillBuildsUpToItsRadius()
        {
            var scene = new TestScene(2, 2, 17, 16f);
            scene.Play();
            float y = TestScene.GroundY(4f, 4f);
            float far = TestScene.GroundY(4f, -4f);

            // With its third argument at 0, the carve leaves the height unchanged. At 1, the same
            // carve lowers it by 2.4 to 3.7, which is checked without stepping frames.
            scene.Land.ApplyOperation(LandscapeDeformOperation.Carve(new Vector3(4f, y, 4f), 3f, 0f, 0.6f, 0f, 2f));
            Assert.Equal(y, TestScene.GroundY(4f, 4f));
            scene.Land.ApplyOperation(LandscapeDeformOperation.Carve(new Vector3(4f, y, 4f), 3f, 1f, 0.6f, 0f, 2f));
            Assert.InRange(TestScene.GroundY(4f, 4f), y - 3.7f, y - 2.4f);
            Assert.Equal(far, TestScene.GroundY(4f, -4f));

            // The fill is centred 3 above the ground with radius 2, and must raise the surface to
            // between 4.4 and 5.7 above the original.
            scene.Land.ApplyOperation(LandscapeDeformOperation.Fill(new Vector3(4f, y + 3f, 4f), 2f, 1f, 0.6f, 0f, 2f));
            Assert.InRange(TestScene.GroundY(4f, 4f), y + 4.4f, y + 5.7f);
        }

        [Fact]
        public void ADeferredColliderBakeKeepsTheOldGroundUntilBakeColliderDeferred()
        {
            var scene = new TestScene();
            scene.Play();
            float before = TestScene.GroundY(2f, 2f);
            var op = LandscapeDeformOperation.Carve(new Vector3(2f, before, 2f), 3f, 1f, 0.6f, 0f, 2f);
            scene.Land.Deformer.LoadOperations(new[] { op });

            // Passes true to rebuild only the chunks inside the operation's bounds, converted to
            // density space. The ground height then stays at its old value until each chunk's
            // BakeColliderDeferred runs.
            scene.Generator.RebuildChunksIntersecting(new Bounds(scene.Generator.WorldToDensity(op.Center), op.WorldBounds.size), true);
            Assert.Equal(before, TestScene.GroundY(2f, 2f));
            foreach (Chunk chunk in scene.Generator.ActiveChunks) scene.Generator.BakeColliderDeferred(chunk);
            float after = TestScene.GroundY(2f, 2f);
            Assert.True(float.IsNaN(after) || after < before - 2f, $"{after} from {before}");
        }

        [Fact]
        public void DiggingIsSavedAfterTheDelayAndOnQuitAndRestoredOnStart()
        {
            var scene = new TestScene();
            scene.Play();
            float pristine = TestScene.GroundY(2f, 2f);
            string path = LandscapeDestructionStore.GetSavePath(scene.Land.SaveId);
            scene.Land.Dig(new Vector3(2f, pristine, 2f), 3f);
            // The save is delayed: after 30 steps no file exists, and after 70 more it holds the
            // one dig.
            UnityHost.Step(30);
            Assert.False(File.Exists(path));
            UnityHost.Step(70);
            LandscapeDestructionStore.TryLoad(scene.Land.SaveId, out var saved);
            Assert.Single(saved);
            scene.Land.Dig(new Vector3(-2f, 0f, -2f));
            // Quit writes the second dig at once, without the delay.
            UnityHost.Quit();
            LandscapeDestructionStore.TryLoad(scene.Land.SaveId, out saved);
            Assert.Equal(2, saved.Count);

            var next = new TestScene();
            // Points persistent data at the directory two levels above the save file, so the new
            // scene reads the same save.
            Application.persistentDataPath = Path.GetDirectoryName(Path.GetDirectoryName(path));
            next.Play();
            Assert.Equal(2, next.Land.Deformer.OperationCount);
            float restored = TestScene.GroundY(2f, 2f);
            Assert.True(float.IsNaN(restored) || restored < pristine - 1f);

            // Clearing must restore the untouched height and delete the file, so the following
            // load returns false until a new save exists.
            next.Land.ClearDestruction();
            Assert.Equal(pristine, TestScene.GroundY(2f, 2f));
            Assert.False(File.Exists(path));
            Assert.False(next.Land.LoadDestruction());
            LandscapeDestructionStore.Save(next.Land.SaveId, saved.Take(1).ToList());
            Assert.True(next.Land.LoadDestruction());
            Assert.Equal(1, next.Land.Deformer.OperationCount);

            // A scene with another name must load no operations. The name is set back right after
            // Play so later scenes use the usual name.
            UnityHost.SceneName = "OtherScene";
            var other = new TestScene();
            Application.persistentDataPath = Path.GetDirectoryName(Path.GetDirectoryName(path));
            other.Play();
            UnityHost.SceneName = "SampleScene";
            Assert.Equal(0, other.Land.Deformer.OperationCount);
        }

        [Fact]
        public void TheSavedDiggingAssetIsReplayedWhenTheSaveFileIsMissingOrFailsToLoad()
        {
            var scene = new TestScene();
            var asset = ScriptableObject.CreateInstance<LandscapeDigInfo>();
            asset.SetOperations(new[] { LandscapeDeformOperation.Carve(Vector3.zero, 2f, 1f, 0.6f, 0f, 2f) });
            scene.Land.SavedDigging = asset;
            string path = LandscapeDestructionStore.GetSavePath(scene.Land.SaveId);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A corrupt file makes loading fail. The expected error names the save id, and the
            // asset's single carve is replayed instead.
            File.WriteAllText(path, "{ not json");

            scene.Play();

            Assert.Equal(1, scene.Land.Deformer.OperationCount);
            Assert.Contains(Debug.Logs, l => l.type == LogType.Error && l.message.Contains($"failed to load '{scene.Land.SaveId}'"));
        }
    }
}
