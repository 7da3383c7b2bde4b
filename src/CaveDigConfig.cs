/*
 * Defines the serialized recipe for one cave, its two mode enums and three built-in presets.
 * CaveDigger.Dig reads a recipe: it clamps the start pitch, moves speed·dt metres per tick, and
 * walks the phases in list order. Every emitSpacing metres it emits a Carve, or a Fill for Build,
 * with this recipe's radius, strength, blend and noise. The preset helpers build new objects and
 * lists on each call, so editing one returned recipe never changes another.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateDestructibleLandscape
{
    /// <summary>What a cave recipe does to the ground along its path.</summary>
    public enum CaveDigMode
    {
        /// <summary>Removes material: a tunnel.</summary>
        Carve,
        /// <summary>Adds material along the path (arches, bridges).</summary>
        Build,
    }

    /// <summary>Where a recipe's digger starts relative to the surface hit of its start point.</summary>
    public enum CaveStartPlacement
    {
        /// <summary>Start Offset metres below the surface: the cave is buried, with no entrance.</summary>
        BelowSurface,
        /// <summary>Start Offset metres above the surface: the tunnel cuts its way in and leaves an entrance.</summary>
        AboveSurface,
    }

    /// <summary>
    /// One cave recipe: the digger's tunnel settings and the ordered phases its path walks through.
    /// CavesGenerator picks one of these at random for every cave.
    /// </summary>
    [Serializable]
    public sealed class CaveDigConfig
    {
        [Tooltip("A name for this recipe, shown in logs (e.g. Standard Tunnel, Hall).")]
        public string label = "Cave";

        /// <summary>
        /// CaveDigger.Emit checks only for Build, so every other value produces carves.
        /// </summary>
        [Tooltip("Carve removes ground along the path (tunnels).\n" +
                 "Build adds ground instead (arches, bridges); only used when Include Build Configs is on.")]
        public CaveDigMode mode = CaveDigMode.Carve;

        [Tooltip("Where the digger starts relative to the ground at its start point.\n" +
                 "Below Surface = buried cave with no opening.\n" +
                 "Above Surface = the tunnel cuts down through the ground and leaves an entrance.")]
        public CaveStartPlacement startPlacement = CaveStartPlacement.AboveSurface;

        [Tooltip("How far below (or above, see Start Placement) the surface the digger starts, in metres.\n" +
                 "Higher = deeper buried caves / a longer cut-in from higher up.\n" +
                 "Lower = starts right at the ground.")]
        [Min(0f)] public float startOffset = 1f;

        [Tooltip("Keep this recipe in the list but never pick it when generating.")]
        public bool excludeFromGeneration;

        /// <summary>
        /// Together with blendMargin this sets the digger's cover: once the path has been radius +
        /// margin under the surface, it is held at least that deep. For the standard preset that is
        /// 2.5 + 0.6 = 3.1 m.
        /// </summary>
        [Tooltip("Radius of the tunnel, in metres.\n" +
                 "Higher = wider, taller passages.\n" +
                 "Lower = narrow crawlways.")]
        [Min(0.1f)] public float tunnelRadius = 2.5f;

        /// <summary>
        /// Each tick moves max(speed·dt, 0.01) metres. Drift and eased turns are timed per tick, so
        /// a higher speed spreads the same bend over more metres. For example, with dt 0.1 a speed
        /// of 6 gives 0.6 m steps.
        /// </summary>
        [Tooltip("How fast the digger moves along its path, in metres per second of the digger's clock.\n" +
                 "Higher = turns and drift are spread over more metres (straighter, longer curves).\n" +
                 "Lower = tighter turns and more wander per metre.")]
        [Min(0.1f)] public float speed = 6f;

        /// <summary>
        /// The distance counter resets to zero instead of carrying the remainder, so the real gap
        /// rounds up to whole steps. With 0.5 m steps a spacing of 1.2 emits every 1.5 m.
        /// </summary>
        [Tooltip("Distance between two dig operations along the path, in metres.\n" +
                 "Higher = fewer operations (faster), but a beaded tunnel if above the radius.\n" +
                 "Lower = smoother walls, more operations.")]
        [Min(0.05f)] public float emitSpacing = 1.2f;

        /// <summary>
        /// Copied unchanged into each operation, where the deformer passes it straight to the GPU.
        /// </summary>
        [Tooltip("How much each operation removes or adds (0 to 1).\n" +
                 "1 = full effect.\n" +
                 "Lower = faint, partial tunnels.")]
        [Range(0f, 1f)] public float strength = 1f;

        /// <summary>
        /// Used twice: as each operation's feathered edge, and as part of the cover depth the
        /// digger keeps below the surface.
        /// </summary>
        [Tooltip("Width of the soft edge around each operation, in metres.\n" +
                 "Higher = smoother, rounder walls.\n" +
                 "Lower = sharper walls.")]
        [Min(0.01f)] public float blendMargin = 0.6f;

        [Tooltip("How much the tunnel wall wobbles, in metres.\n" +
                 "Higher = rougher, rockier walls.\n" +
                 "0 = smooth tube.")]
        [Min(0f)] public float noiseAmplitude = 0.4f;

        [Tooltip("Size of the wall wobble pattern, in metres.\n" +
                 "Higher = long, gentle bulges.\n" +
                 "Lower = small, jagged detail.")]
        [Min(0.1f)] public float noiseScale = 2f;

        /// <summary>
        /// The digger clamps this to ±80°, the same limit it keeps while drifting, so the Range
        /// here matches the runtime bound.
        /// </summary>
        [Tooltip("Tilt of the digger when it starts, degrees (positive = up, negative = down).\n" +
                 "Lower (more negative) = dives steeply into the ground.\n" +
                 "0 = starts level.")]
        [Range(-80f, 80f)] public float startPitchDeg = -30f;

        /// <summary>
        /// Null entries are skipped. A null list makes Dig return with no operations at all, while
        /// an empty list yields just the single operation at the start point.
        /// </summary>
        [Tooltip("The segments of the path, dug in order. The cave ends after the last one.")]
        public List<CaveDigPhase> phases = new List<CaveDigPhase>();

        /// <summary>The default recipes: standard, wide and hall tunnels, as fresh objects on every call.</summary>
        public static List<CaveDigConfig> DefaultPresetList() => new List<CaveDigConfig>
        {
            Preset("Standard Tunnel", CaveStartPlacement.AboveSurface, 1f, 2.5f, 6f, 1.2f, 0.6f, 0.4f, 2f, -30f,
                Phase("Entrance", 10f, 0f, 0f, false, 6f, 2f),
                Phase("Level Out", 30f, 25f, 2f, false, 10f, 4f),
                Phase("Wander", 30f, -5f, 1.5f, true, 14f, 4f)),
            Preset("Wide Tunnel", CaveStartPlacement.AboveSurface, 1f, 4f, 6f, 1.8f, 0.8f, 0.6f, 3f, -25f,
                Phase("Entrance", 14f, 0f, 0f, false, 4f, 2f),
                Phase("Level Out", 40f, 20f, 2.5f, false, 8f, 3f)),
            Preset("Hall", CaveStartPlacement.BelowSurface, 10f, 6f, 4f, 2.5f, 1f, 0.8f, 4f, 0f,
                Phase("Hall", 18f, 0f, 0f, false, 3f, 1f)),
        };

        /// <summary>
        /// Arguments map by position to the fields. Fields not listed keep their defaults: Carve
        /// mode, strength 1 and included in generation. The phase array is copied into a new list.
        /// </summary>
        private static CaveDigConfig Preset(string label, CaveStartPlacement placement, float offset, float radius,
                                            float speed, float spacing, float blend, float noiseAmp, float noiseScale,
                                            float pitch, params CaveDigPhase[] phases) => new CaveDigConfig
        {
            label = label, startPlacement = placement, startOffset = offset, tunnelRadius = radius, speed = speed,
            emitSpacing = spacing, blendMargin = blend, noiseAmplitude = noiseAmp, noiseScale = noiseScale,
            startPitchDeg = pitch, phases = new List<CaveDigPhase>(phases),
        };

        /// <summary>
        /// The pitch delta is eased in with SmoothStep over turn seconds, or applied at once when
        /// turn is 0. For example, Level Out adds 25° over 2 s. The jitter values are the most
        /// degrees per second the drift can reach, scaled by a rate in [-1, 1].
        /// </summary>
        private static CaveDigPhase Phase(string label, float length, float pitchDelta, float turn, bool randomYaw,
                                          float yawJitter, float pitchJitter) => new CaveDigPhase
        {
            label = label, length = length, pitchDeltaDeg = pitchDelta, turnDuration = turn,
            randomizeYawAtStart = randomYaw, yawJitterDegPerSec = yawJitter, pitchJitterDegPerSec = pitchJitter,
        };
    }
}
