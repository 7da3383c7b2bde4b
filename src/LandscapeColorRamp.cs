/*
 * Drives the terrain material's colouring properties every frame in the editor and in play mode.
 * OnEnable finds the mesh generator and replaces a blank gradient with a default. Apply then
 * computes the world height from the generator, bakes the gradient into a 64-pixel ramp texture
 * when Height Gradient mode is on, and sets each property only if the material's shader declares
 * it.
 */
using UnityEngine;

namespace UltimateDestructibleLandscape
{
    /// <summary>
    /// Feeds the terrain material its colouring inputs: a height colour ramp baked from a gradient
    /// (in Height Gradient mode), the world's height range read from the mesh generator, and the
    /// slope weight. Runs in the editor as well as in play mode.
    /// </summary>
    [ExecuteAlways]
    [AddComponentMenu("Ultimate Destructible Landscape/Landscape Color Ramp")]
    public sealed class LandscapeColorRamp : MonoBehaviour
    {
        [Tooltip("The material this drives — normally the same one the terrain renders with.")]
        public Material material;

        [Tooltip("How the terrain surface is coloured.\n" +
                 "Texture Layers: real textures blended by height (the default, looks like a proper material).\n" +
                 "Height Gradient: cheap flat colour straight from a gradient.")]
        public LandscapeColoringMode mode = LandscapeColoringMode.TextureLayers;

        [Tooltip("The colour ramp used in Height Gradient mode. " +
                 "Left edge = bottom of the world (valleys), right edge = top (peaks).")]
        public Gradient gradient;

        [Tooltip("How much slope shifts the colour, adding variety to cliffs.\n" +
                 "Higher = slopes stand out more strongly.\n" +
                 "Lower (0) = colour follows pure height only.")]
        public float normalOffsetWeight = 0.2f;

        [Tooltip("The mesh generator used to read the world's height range. Filled in automatically.")]
        public MarchingCubesMeshGenerator meshGenerator;

        const int TextureResolution = 64;

        static readonly int RampId = Shader.PropertyToID("ramp");
        static readonly int BoundsYId = Shader.PropertyToID("boundsY");
        static readonly int NormalOffsetWeightId = Shader.PropertyToID("normalOffsetWeight");

        Texture2D _texture;

        /// <summary>
        /// Runs on enable only, so a gradient blanked later in the inspector gets no default until
        /// the component is enabled again.
        /// </summary>
        void OnEnable()
        {
            if (meshGenerator == null) meshGenerator = GetComponent<MarchingCubesMeshGenerator>();
            EnsureDefaultGradient();
        }

        /// <summary>
        /// With ExecuteAlways this also runs in edit mode, keeping the material in step with
        /// inspector edits; in Height Gradient mode the ramp is rebaked on every call.
        /// </summary>
        void Update()
        {
            Apply();
        }

        /// <summary>Pushes the ramp, the world height and the slope weight onto the material.</summary>
        public void Apply()
        {
            if (material == null) return;
            if (meshGenerator == null) meshGenerator = GetComponent<MarchingCubesMeshGenerator>();

            // Total world height, e.g. 4 vertical chunks of 10 m give 40; without a generator a
            // fixed 20 is sent.
            float boundsY = meshGenerator != null
                ? meshGenerator.BoundsSize * meshGenerator.NumChunks.y
                : 20f;

            // In Texture Layers mode the ramp is not set, so the material keeps whatever texture
            // it already had.
            if (mode == LandscapeColoringMode.HeightGradient && material.HasProperty(RampId))
            {
                EnsureTexture();
                BakeGradient();
                material.SetTexture(RampId, _texture);
            }
            if (material.HasProperty(BoundsYId))
            {
                material.SetFloat(BoundsYId, boundsY);
            }
            if (material.HasProperty(NormalOffsetWeightId))
            {
                material.SetFloat(NormalOffsetWeightId, normalOffsetWeight);
            }
        }

        void EnsureTexture()
        {
            // Created lazily and reused; the field is not serialized, so the texture is recreated
            // after each domain reload.
            if (_texture == null || _texture.width != TextureResolution)
            {
                // One pixel tall with no mipmaps; clamping keeps lookups at 0 or 1 from wrapping
                // to the opposite end.
                _texture = new Texture2D(TextureResolution, 1, TextureFormat.RGBA32, false)
                {
                    name = "Landscape Height Ramp",
                    wrapMode = TextureWrapMode.Clamp
                };
            }
        }

        void BakeGradient()
        {
            if (gradient == null) return;

            Color[] pixels = new Color[TextureResolution];
            for (int i = 0; i < TextureResolution; i++)
            {
                // Dividing by 63 rather than 64 puts pixel 0 exactly at gradient time 0 and pixel
                // 63 exactly at time 1.
                Color c = gradient.Evaluate(i / (float)(TextureResolution - 1));
                // Alpha keys are ignored, so every pixel is opaque.
                c.a = 1f;
                pixels[i] = c;
            }
            _texture.SetPixels(pixels);
            _texture.Apply();
        }

        // a missing, one-key or plain white-to-white gradient gets a valley-to-snow default.
        void EnsureDefaultGradient()
        {
            // Fewer than two colour keys counts as blank.
            bool needsDefault = gradient == null || gradient.colorKeys == null || gradient.colorKeys.Length < 2;
            if (!needsDefault && gradient.colorKeys.Length == 2)
            {
                Color first = gradient.colorKeys[0].color;
                Color last = gradient.colorKeys[1].color;
                // Two pure white keys count as blank too; any other two-key gradient is kept.
                if (first == Color.white && last == Color.white) needsDefault = true;
            }
            if (!needsDefault) return;

            var fallback = new Gradient();
            fallback.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.16f, 0.26f, 0.12f), 0f),
                    new GradientColorKey(new Color(0.27f, 0.42f, 0.18f), 0.35f),
                    new GradientColorKey(new Color(0.45f, 0.4f, 0.28f), 0.6f),
                    new GradientColorKey(new Color(0.55f, 0.52f, 0.47f), 0.8f),
                    new GradientColorKey(new Color(0.95f, 0.95f, 0.97f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(1f, 1f)
                });
            // Replaces the field with a new instance, so the fallback is what the inspector then
            // shows and serializes.
            gradient = fallback;
        }
    }
}
