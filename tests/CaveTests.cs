/*
 * Checks cave generation end to end with a fixed seed, so that a second bake can be compared to
 * the first. Each test either builds a scene through Setup or drives CaveDigger and
 * SurfaceHeightField directly. The cave effect is judged by sampling ground height at every baked
 * operation's centre, comparing those samples before and after clearing, and after reapplying.
 * Other tests cover which recipes are allowed to dig, how the digger stays inside a vertical band
 * and under the surface, and how the height field interpolates while skipping NaN samples.
 */
using System.Collections.Generic;
using System.Linq;
using UltimateDestructibleLandscape;
using UnityEngine;
using Xunit;

namespace UltimateDestructibleLandscape.Tests
{
    public class CaveTests
    {
        /// <summary>
        /// Seed 7 is fixed, so two GenerateCaves calls on the same settings are expected to give
        /// equal bakes, as the first test asserts.
        /// </summary>
        private static (TestScene scene, CavesGenerator caves) Setup()
        {
            var scene = new TestScene(3, 2, 12, 16f);
            var caves = scene.Root.AddComponent<CavesGenerator>();
            caves.totalCaves = 3;
            caves.minSeparation = 8f;
            caves.edgeMargin = 4f;
            caves.randomSeed = 7;
            return (scene, caves);
        }

        /// <summary>
        /// Takes one ground height per operation, at the operation's x and z. Equal arrays
        /// therefore mean the caves left the sampled columns unchanged.
        /// </summary>
        private static float[] Heights(IEnumerable<LandscapeDeformOperation> ops) =>
            ops.Select(op => TestScene.GroundY(op.Center.x, op.Center.z)).ToArray();

        /// <summary>
        /// Runs generate, clear, regenerate and reapply in that order, because each step's heights
        /// are compared with the step before it.
        /// </summary>
        [Fact]
        public void GenerateCavesBakesRepeatableTunnelsThatClearAndReapplyAndPlayModeHandsBack()
        {
            var (scene, caves) = Setup();
            caves.GenerateCaves();
            LandscapeDeformOperation[] bake = caves.BakedCaves.ToArray();
            Assert.NotEmpty(bake);
            Assert.Equal(bake, scene.Land.Deformer.BakedOperations);
            float[] withCaves = Heights(bake);

            caves.ClearCaves();
            Assert.Equal(0, caves.CaveCount);
            float[] plain = Heights(bake);
            // Requires at least one sampled column to change when caves are cleared, not every
            // column.
            Assert.Contains(Enumerable.Range(0, bake.Length), i => withCaves[i] != plain[i]);

            caves.GenerateCaves();
            // Proves that the same seed gives an identical bake on a second run.
            Assert.Equal(bake, caves.BakedCaves);
            caves.ReapplyCaves();
            Assert.Equal(withCaves, Heights(bake));

            // Emptying the deformer's baked list first means the assertion after EnterPlayMode can
            // only pass if entering play mode hands the bake back.
            scene.Land.Deformer.SetBakedOperations(null, false);
            UnityHost.EnterPlayMode();
            Assert.Equal(bake, scene.Land.Deformer.BakedOperations);
        }

        /// <summary>
        /// Presets 0 and 2 become Build mode and preset 1 is excluded. With build configs not yet
        /// allowed, none are usable and a warning is logged.
        /// </summary>
        [Fact]
        public void RecipesAreFilteredAndAHarmlessMistakeBakesNothing()
        {
            var (_, caves) = Setup();
            List<CaveDigConfig> presets = CaveDigConfig.DefaultPresetList();
            presets[0].mode = CaveDigMode.Build;
            presets[1].excludeFromGeneration = true;
            presets[2].mode = CaveDigMode.Build;
            caves.caveConfigs = presets;
            caves.GenerateCaves();
            Assert.Equal(0, caves.CaveCount);
            Assert.Contains(Debug.Logs, l => l.type == LogType.Warning && l.message.Contains("no usable configs"));

            caves.includeBuildConfigs = true;
            caves.GenerateCaves();
            Assert.NotEmpty(caves.BakedCaves);
            // Once Build configs are allowed, every operation must be a fill and none may use the
            // excluded preset's tunnel radius.
            Assert.All(caves.BakedCaves, op => Assert.True(op.IsFill && op.Radius != presets[1].tunnelRadius));

            caves.caveConfigs = new List<CaveDigConfig>();
            caves.GenerateCaves();
            // An empty list logs an error instead, and the line after asserts that the previous
            // bake is still there.
            Assert.Contains(Debug.Logs, l => l.type == LogType.Error && l.message.Contains("config list is empty"));
            Assert.NotEmpty(caves.BakedCaves);
        }

        [Fact]
        public void TheDiggerKeepsInsideTheBandAndUnderTheSurfaceOnceInside()
        {
            // Builds a flat surface at height 0 spanning -100 to 100 on both axes, and limits
            // emitted centres to between -12 and 5.
            var field = new SurfaceHeightField(-100f, -100f, 200f, 2, 2, new[] { 0f, 0f, 0f, 0f });
            var constraints = new CaveDigConstraints { surfaceField = field, minEmitY = -12f, maxEmitY = 5f };
            CaveDigConfig config = CaveDigConfig.DefaultPresetList()[0];
            config.startPitchDeg = -60f;
            // The first phase digs straight down at -60 degrees pitch. The second turns the pitch
            // by 140 degrees instantly, which would aim upward and so tests the under-surface
            // rule.
            config.phases = new List<CaveDigPhase>
            {
                new CaveDigPhase { length = 30f, pitchDeltaDeg = 0f },
                new CaveDigPhase { length = 30f, pitchDeltaDeg = 140f, turnDuration = 0f }
            };
            var ops = new List<LandscapeDeformOperation>();
            var digger = new CaveDigger();
            // Seeds Unity's global random, so the dig path is the same on every run.
            Random.InitState(3);

            digger.Dig(config, ops.Add, new Vector3(0f, 1f, 0f), 0f, constraints, 1f / 60f);

            Assert.Equal(ops.Count, digger.EmittedOpCount);
            Assert.True(ops.Count > 40);
            Assert.All(ops, op => Assert.InRange(op.Center.y, -12f, 5f));
            float cover = config.tunnelRadius + config.blendMargin;
            // The first centre is above cover depth. Once a centre reaches cover depth, every
            // later one must stay there within 1e-4, even after the upward turn.
            int inside = ops.FindIndex(op => op.Center.y <= -cover);
            Assert.True(inside > 0 && ops[0].Center.y > -cover);
            Assert.All(ops.Skip(inside), op => Assert.True(op.Center.y <= -cover + 1e-4f));
            Assert.Contains(ops, op => op.Center.y < -11.5f);
        }

        [Fact]
        public void TheHeightFieldInterpolatesSkipsNaNAndAnswersNoneOutside()
        {
            // The values are read x-fastest over 3 columns at x 10, 12, 14 and 2 rows at z 20, 22.
            // The corners around (11, 21) are 0, 4, 2 and 6, whose bilinear midpoint is 3.
            var field = new SurfaceHeightField(10f, 20f, 2f, 3, 2, new[] { 0f, 4f, float.NaN, 2f, 6f, float.NaN });
            Assert.True(field.TryGetHeight(11f, 21f, out float middle));
            Assert.Equal(3f, middle, 4);
            // At (13, 20) the corners are 4 and NaN, so skipping NaN leaves 4. x 9 lies left of
            // the origin, and an all-NaN grid gives no height anywhere.
            Assert.True(field.TryGetHeight(13f, 20f, out float besideNaN));
            Assert.Equal(4f, besideNaN, 3);
            Assert.False(field.TryGetHeight(9f, 21f, out _));
            var empty = new SurfaceHeightField(0f, 0f, 1f, 2, 2, new[] { float.NaN, float.NaN, float.NaN, float.NaN });
            Assert.False(empty.TryGetHeight(0.5f, 0.5f, out _));
        }
    }
}
