/*
 * Defines the sphere-shaped dig or fill value that the deformer stores, saves and uploads.
 * Instances come only from Carve or Fill, which differ just in the fill flag, and are read through
 * getters. LandscapeDeformer converts each one to density space, uses WorldBounds to find the
 * chunks it reaches, and sends the flag as a sign of +1 for fill or -1 for carve.
 */
using System;
using UnityEngine;

namespace UltimateDestructibleLandscape
{
    /// <summary>
    /// Only one shape exists, and Create always sets it.
    /// </summary>
    public enum LandscapeDeformOperationType
    {
        Sphere
    }

    /// <summary>
    /// One dig or fill: a sphere in world space whose edge is feathered over the blend margin and
    /// wobbled by noise. A plain value, saved as JSON and in <see cref="LandscapeDigInfo"/>.
    /// </summary>
    [Serializable]
    public struct LandscapeDeformOperation
    {
        [Tooltip("Shape of the operation.")]
        [SerializeField] private LandscapeDeformOperationType type;

        /// <summary>
        /// The deformer turns this into Sign: +1 adds density, -1 removes it.
        /// </summary>
        [Tooltip("ON: adds terrain.\nOFF: removes it.")]
        [SerializeField] private bool fill;

        [Tooltip("Centre of the sphere, in world space.")]
        [SerializeField] private Vector3 center;

        /// <summary>
        /// Divided by the generator's density-to-world scale before it reaches the shader.
        /// </summary>
        [Tooltip("Radius of the sphere, in world metres.\nHigher = a bigger hole or mound.\nLower = a smaller one.")]
        [SerializeField] private float radius;

        [Tooltip("How far the edit goes (0 to 1).\nHigher = breaks through in one go.\nLower = needs several passes.")]
        [SerializeField] private float strength;

        [Tooltip("Width of the soft edge outside the radius, in world metres.\nHigher = smoother rims.\nLower = sharper edges.")]
        [SerializeField] private float blendMargin;

        /// <summary>
        /// This counts toward WorldBounds. With radius 2.5, blend 0.6 and noise 0.4, the reach cube
        /// is 2·3.5 = 7 m wide.
        /// </summary>
        [Tooltip("How far noise moves the edge, in world metres.\nHigher = rougher walls.\nLower = a cleaner sphere.")]
        [SerializeField] private float noiseAmplitude;

        /// <summary>
        /// The deformer sends scale / noiseScale as a frequency, so a larger value gives a lower
        /// frequency. A value of 0 or below sends frequency 0.
        /// </summary>
        [Tooltip("Size of the edge wobble pattern, in world metres.\nHigher = gentle undulations.\nLower = busy detail.")]
        [SerializeField] private float noiseScale;

        /// <summary>
        /// The fields are private and set only in Create, so a value cannot be changed after it is
        /// built.
        /// </summary>
        public LandscapeDeformOperationType Type => type;
        public bool IsFill => fill;
        public Vector3 Center => center;
        public float Radius => radius;
        public float Strength => strength;
        public float BlendMargin => blendMargin;
        public float NoiseAmplitude => noiseAmplitude;
        public float NoiseScale => noiseScale;

        /// <summary>Everything the operation can reach: radius + blend margin + noise amplitude.</summary>
        public Bounds WorldBounds => new Bounds(center, Vector3.one * (2f * (radius + blendMargin + noiseAmplitude)));

        /// <summary>
        /// Produces fill = false, which the deformer uploads as sign -1.
        /// </summary>
        public static LandscapeDeformOperation Carve(Vector3 center, float radius, float strength, float blendMargin, float noiseAmplitude, float noiseScale)
        {
            return Create(false, center, radius, strength, blendMargin, noiseAmplitude, noiseScale);
        }

        public static LandscapeDeformOperation Fill(Vector3 center, float radius, float strength, float blendMargin, float noiseAmplitude, float noiseScale)
        {
            return Create(true, center, radius, strength, blendMargin, noiseAmplitude, noiseScale);
        }

        /// <summary>
        /// Every operation passes through here, so the shape is always Sphere and no field is
        /// validated or clamped.
        /// </summary>
        private static LandscapeDeformOperation Create(bool fill, Vector3 center, float radius, float strength, float blendMargin, float noiseAmplitude, float noiseScale)
        {
            return new LandscapeDeformOperation
            {
                type = LandscapeDeformOperationType.Sphere,
                fill = fill,
                center = center,
                radius = radius,
                strength = strength,
                blendMargin = blendMargin,
                noiseAmplitude = noiseAmplitude,
                noiseScale = noiseScale
            };
        }
    }
}
