/*
 * Holds the fixed per-frame work limits and the platform checks used when the landscape runs as a
 * WebGL player. ShouldSpreadGeneration is true only in a playing WebGL build.
 * LogStartupDiagnostics logs nothing on other platforms, an error when compute shaders are
 * missing, and otherwise a note about the reduced budgets.
 */
using UnityEngine;

namespace UltimateDestructibleLandscape
{
    internal static class WebGlLandscapeSupport
    {
        /// <summary>
        /// Fixed budgets: chunks generated and chunks rebuilt per frame, collider bakes per frame,
        /// and a grass update interval in seconds while digging.
        /// </summary>
        public const int ChunksPerGenerateFrame = 2;
        public const int ChunkRebuildsPerFrame = 2;
        public const int ColliderBakesPerFrame = 1;
        public const float GrassDigUpdateInterval = 0.45f;

        public static bool IsWebGlPlayer =>
            Application.platform == RuntimePlatform.WebGLPlayer;

        public static bool ShouldSpreadGeneration =>
            IsWebGlPlayer && Application.isPlaying;

        public static void LogStartupDiagnostics(MonoBehaviour context)
        {
            if (!IsWebGlPlayer)
                return;

            if (!SystemInfo.supportsComputeShaders)
            {
                // Nothing else in this system makes sense without compute, so say so once, clearly.
                Debug.LogError(
                    "Ultimate Destructible Landscape: this browser/GPU does not support compute shaders, so digging and " +
                    "terrain generation will not work. In Unity 6 the only Web backend that runs compute shaders is WebGPU " +
                    "(WebGL2 cannot). Enable it in Project Settings → Player → Web → Other Settings → Graphics APIs: turn " +
                    "off Auto Graphics API and add/prioritise WebGPU, then open the build in a WebGPU-capable browser " +
                    "(e.g. recent Chrome or Edge).",
                    context);
                // Returning here keeps the budget message below from being logged when nothing can
                // run anyway.
                return;
            }

            Debug.Log(
                "Ultimate Destructible Landscape (WebGL): runtime budgets applied — terrain generation and digging rebuilds use " +
                "asynchronous GPU readback (WebGPU has no synchronous readback) and are spread across frames, and GPU grass updates " +
                "while digging are slowed. For smoother play reduce Num Chunks / Num Points Per Axis or disable Landscape GPU Grass.",
                context);
        }
    }
}
