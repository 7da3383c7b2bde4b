using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace UltimateDestructibleLandscape
{
    /// <summary>
    /// Walks one recipe's phases from a start point on a fixed clock and hands out a carve (a fill
    /// for Build recipes) every emit spacing metres. Every random draw comes from UnityEngine.Random,
    /// so the caller's seed repeats the path.
    /// </summary>
    public sealed class CaveDigger
    {
        private const float MaxPitchDeg = 80f;
        /// <summary>How fast the drift rates themselves wander, in full swings per second.</summary>
        private const float DriftChangePerSec = 4f;

        private readonly RaycastHit[] _hits = new RaycastHit[16];

        /// <summary>How many operations the last Dig emitted.</summary>
        public int EmittedOpCount { get; private set; }

        /// <summary>
        /// Dig one cave. dt is the fixed step in seconds; each step moves speed * dt metres.
        /// Operations stay inside the constraints' height band, and once the tunnel has first been
        /// a full cover (radius + blend margin) under the surface it stays at least that deep, so only
        /// the entrance cut of an Above Surface start may break the ground.
        /// </summary>
        public void Dig(CaveDigConfig config, Action<LandscapeDeformOperation> emit, Vector3 start, float yawDeg,
                        CaveDigConstraints constraints, float dt)
        {
            EmittedOpCount = 0;
            if (config == null || emit == null || config.phases == null) return;

            Vector3 pos = start;
            float yaw = yawDeg;
            float pitch = Mathf.Clamp(config.startPitchDeg, -MaxPitchDeg, MaxPitchDeg);
            float cover = config.tunnelRadius + config.blendMargin;
            float stepLength = Mathf.Max(config.speed * dt, 0.01f);
            // Drift rates in [-1, 1] of each phase's jitter; they wander a little every step, so the
            // path bends in smooth curves instead of zigzagging.
            float yawRate = 0f;
            float pitchRate = 0f;
            bool inside = false;

            Constrain(constraints, cover, ref pos, ref pitch, ref inside);
            Emit(config, emit, pos);
            float sinceEmit = 0f;

            for (int p = 0; p < config.phases.Count; p++)
            {
                CaveDigPhase phase = config.phases[p];
                if (phase == null) continue;
                if (phase.randomizeYawAtStart) yaw = Random.Range(-180f, 180f);

                float time = 0f;
                float eased = 0f;
                float travelled = 0f;
                while (travelled < phase.length)
                {
                    // The phase's pitch change, eased in over turnDuration (all at once when 0).
                    time += dt;
                    float target = phase.turnDuration > 0f ? Mathf.SmoothStep(0f, 1f, time / phase.turnDuration) : 1f;
                    pitch += phase.pitchDeltaDeg * (target - eased);
                    eased = target;

                    // Drift: at most jitter * dt degrees per step.
                    yawRate = Mathf.Clamp(yawRate + Random.Range(-1f, 1f) * DriftChangePerSec * dt, -1f, 1f);
                    pitchRate = Mathf.Clamp(pitchRate + Random.Range(-1f, 1f) * DriftChangePerSec * dt, -1f, 1f);
                    yaw += yawRate * phase.yawJitterDegPerSec * dt;
                    pitch = Mathf.Clamp(pitch + pitchRate * phase.pitchJitterDegPerSec * dt, -MaxPitchDeg, MaxPitchDeg);

                    float step = Mathf.Min(stepLength, phase.length - travelled);
                    float pr = pitch * Mathf.Deg2Rad;
                    float yr = yaw * Mathf.Deg2Rad;
                    pos += new Vector3(Mathf.Cos(pr) * Mathf.Sin(yr), Mathf.Sin(pr), Mathf.Cos(pr) * Mathf.Cos(yr)) * step;
                    travelled += step;
                    sinceEmit += step;

                    Constrain(constraints, cover, ref pos, ref pitch, ref inside);
                    if (sinceEmit >= config.emitSpacing)
                    {
                        Emit(config, emit, pos);
                        sinceEmit = 0f;
                    }
                }
            }
        }

        private void Emit(CaveDigConfig config, Action<LandscapeDeformOperation> emit, Vector3 pos)
        {
            emit(config.mode == CaveDigMode.Build
                ? LandscapeDeformOperation.Fill(pos, config.tunnelRadius, config.strength, config.blendMargin,
                                                config.noiseAmplitude, config.noiseScale)
                : LandscapeDeformOperation.Carve(pos, config.tunnelRadius, config.strength, config.blendMargin,
                                                 config.noiseAmplitude, config.noiseScale));
            EmittedOpCount++;
        }

        /// <summary>
        /// Pushes the digger back under the surface (once it has been inside) and into the height
        /// band, levelling its pitch where it was pushed so the tunnel runs along the limit and goes on.
        /// </summary>
        private void Constrain(CaveDigConstraints c, float cover, ref Vector3 pos, ref float pitch, ref bool inside)
        {
            if (TryGetSurfaceY(c, pos, out float surfaceY))
            {
                float ceiling = surfaceY - cover;
                if (pos.y <= ceiling)
                {
                    inside = true;
                }
                else if (inside)
                {
                    pos.y = ceiling;
                    pitch = Mathf.Min(pitch, 0f);
                }
            }
            if (pos.y > c.maxEmitY)
            {
                pos.y = c.maxEmitY;
                pitch = Mathf.Min(pitch, 0f);
            }
            if (pos.y < c.minEmitY)
            {
                pos.y = c.minEmitY;
                pitch = Mathf.Max(pitch, 0f);
            }
        }

        /// <summary>The surface height from the field if there is one, else the nearest chunk hit of a ray down.</summary>
        private bool TryGetSurfaceY(CaveDigConstraints c, Vector3 pos, out float y)
        {
            if (c.surfaceField != null) return c.surfaceField.TryGetHeight(pos.x, pos.z, out y);

            y = 0f;
            int mask = c.terrainMask.value == 0 ? ~0 : c.terrainMask.value;
            int count = Physics.RaycastNonAlloc(new Vector3(pos.x, c.surfaceRayTopY, pos.z), Vector3.down, _hits,
                                                c.surfaceRayMaxDist, mask, QueryTriggerInteraction.Ignore);
            float nearest = Mathf.Infinity;
            for (int h = 0; h < count; h++)
            {
                Collider collider = _hits[h].collider;
                if (collider == null || collider.GetComponentInParent<Chunk>() == null) continue;
                if (_hits[h].distance < nearest)
                {
                    nearest = _hits[h].distance;
                    y = _hits[h].point.y;
                }
            }
            return nearest < Mathf.Infinity;
        }
    }
}
