/*
 * Holds the Inspector-editable settings for one segment of a scripted cave path: its length, a
 * pitch change eased in at its start, an optional new random heading, and how far the path may
 * wander each second. Clone copies all seven fields into a new instance.
 */
using System;
using UnityEngine;

namespace UltimateDestructibleLandscape
{
    /// <summary>One segment of a scripted cave's path.</summary>
    [Serializable]
    public sealed class CaveDigPhase
    {
        [Tooltip("Label for debugging only (not used by the logic).")]
        public string label = "Phase";

        /// <summary>
        /// Min only clamps values typed in the Inspector; a smaller value assigned from code is
        /// kept.
        /// </summary>
        [Tooltip("Length of the phase in world metres. The phase ends once the digger has travelled this far.")]
        [Min(0.1f)] public float length = 30f;

        [Tooltip("How many degrees to change the pitch (tilt to horizon, positive = up) at the start of the " +
                 "phase.")]
        public float pitchDeltaDeg;

        [Tooltip("Seconds the eased turn at the start of the phase takes. 0 = instant.")]
        [Min(0f)] public float turnDuration = 1f;

        [Tooltip("If on, a fresh random yaw (horizontal heading) is chosen at the start of the phase.")]
        public bool randomizeYawAtStart;

        /// <summary>
        /// Both jitter fields are rates in degrees per second. For example, 8 lets the heading
        /// wander by up to 8 degrees each second.
        /// </summary>
        [Tooltip("Max yaw drift amplitude, degrees per second (horizontal wander).")]
        [Min(0f)] public float yawJitterDegPerSec = 8f;

        [Tooltip("Max pitch drift amplitude, degrees per second (vertical waviness).")]
        [Min(0f)] public float pitchJitterDegPerSec = 4f;

        /// <summary>A copy of this phase.</summary>
        public CaveDigPhase Clone() => new CaveDigPhase
        {
            label = label, length = length, pitchDeltaDeg = pitchDeltaDeg,
            turnDuration = turnDuration, randomizeYawAtStart = randomizeYawAtStart,
            yawJitterDegPerSec = yawJitterDegPerSec, pitchJitterDegPerSec = pitchJitterDegPerSec,
        };
    }
}
