/*
 * Checks how LandscapeColorRamp writes to a terrain material. In HeightGradient mode it bakes the
 * gradient into the material's ramp texture and sets boundsY and normalOffsetWeight. In its
 * starting mode it keeps a texture already on the material and still writes boundsY. A material
 * without these properties is left unchanged. When the component is enabled, a missing or
 * all-white gradient is replaced by a five-key default.
 */
using UltimateDestructibleLandscape;
using UnityEngine;
using Xunit;

namespace UltimateDestructibleLandscape.Tests
{
    public class ColorRampTests
    {
        /// <summary>
        /// Cached property ID, used both to plant a texture and to read back the baked ramp.
        /// </summary>
        private static readonly int RampId = Shader.PropertyToID("ramp");

        [Fact]
        public void HeightGradientModeBakesTheRampAndPushesWorldHeightAndSlopeWeight()
        {
            var scene = new TestScene(2, 3, 8, 10f);
            LandscapeColorRamp ramp = scene.Land.ColorRamp;
            ramp.material = scene.TerrainMaterial;
            ramp.mode = LandscapeColoringMode.HeightGradient;
            // The 0.5 alpha key does not show in the asserted pixels, which must equal opaque red
            // at the left end and opaque green at the right end of the 64-pixel strip.
            ramp.gradient.SetKeys(
                new[] { new GradientColorKey(Color.red, 0f), new GradientColorKey(Color.green, 1f) },
                new[] { new GradientAlphaKey(0.5f, 0f) });
            ramp.normalOffsetWeight = 0.7f;

            // The ramp is applied during a frame step, so before this the material has nothing to
            // read back.
            UnityHost.Step();

            var texture = (Texture2D)scene.TerrainMaterial.GetTexture(RampId);
            Assert.Equal(64, texture.width);
            Assert.Equal(Color.red, texture.GetPixel(0, 0));
            Assert.Equal(Color.green, texture.GetPixel(63, 0));
            Assert.Equal(30f, scene.TerrainMaterial.GetFloat("boundsY"));
            Assert.Equal(0.7f, scene.TerrainMaterial.GetFloat("normalOffsetWeight"));
        }

        [Fact]
        public void TextureLayersModeLeavesTheRampAndAMaterialWithoutThePropertiesIsLeftAlone()
        {
            var scene = new TestScene();
            LandscapeColorRamp ramp = scene.Land.ColorRamp;
            var own = new Texture2D(4, 1, TextureFormat.RGBA32, false);
            scene.TerrainMaterial.SetTexture(RampId, own);
            ramp.material = scene.TerrainMaterial;
            // No mode is set here, so Apply runs in the starting mode. The planted texture must
            // survive as the same instance, while boundsY is still written.
            ramp.Apply();
            Assert.Same(own, scene.TerrainMaterial.GetTexture(RampId));
            Assert.Equal(32f, scene.TerrainMaterial.GetFloat("boundsY"));

            // The Grass shader material lacks the ramp properties, so even HeightGradient mode
            // writes no texture and boundsY stays 0.
            var plain = new Material(UnityHost.LoadShader("Grass"));
            ramp.material = plain;
            ramp.mode = LandscapeColoringMode.HeightGradient;
            ramp.Apply();
            Assert.Null(plain.GetTexture(RampId));
            Assert.Equal(0f, plain.GetFloat("boundsY"));
        }

        [Theory]
        [InlineData(true, 1f, 1f, true)]
        [InlineData(false, 1f, 1f, true)]
        [InlineData(false, 0f, 1f, false)]
        public void BlankOrWhiteToWhiteGradientsGetTheValleyToSnowDefaultOnEnable(bool missing, float firstRed, float lastRed, bool replaced)
        {
            var scene = new TestScene();
            LandscapeColorRamp ramp = scene.Land.ColorRamp;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(new Color(firstRed, 1f, 1f), 0f), new GradientColorKey(new Color(lastRed, 1f, 1f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f) });
            ramp.gradient = missing ? null : gradient;

            // Switching enabled off and on runs the enable path, which decides whether to replace
            // the gradient.
            ramp.enabled = false;
            ramp.enabled = true;

            Assert.Equal(replaced, ramp.gradient != gradient);
            Assert.Equal(replaced ? 5 : 2, ramp.gradient.colorKeys.Length);
        }
    }
}
