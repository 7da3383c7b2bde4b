using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateDestructibleLandscape
{
    /// <summary>
    /// A named group of props to scatter: which prefabs (e.g. trees, or rocks, or bushes), how many, and
    /// how they may be placed. Add one group per kind of prop and tune every knob from the Inspector.
    /// There is no fixed limit on how many groups you can add.
    /// </summary>
    [Serializable]
    public sealed class PropGroup
    {
        [Tooltip("A name for this group, just so you can tell them apart (e.g. Trees, Rocks, Bushes).")]
        public string name = "Props";

        [Tooltip("The prefabs this group scatters. A random one is picked for each placement, so list a few variants for natural variety.")]
        public List<GameObject> prefabs = new List<GameObject>();

        [Tooltip("How many props from this group to try to place.\nHigher = denser cover.\nLower = sparse scatter.")]
        [Min(0)] public int count = 24;

        [Tooltip("Minimum gap between props in this group, in metres.\nHigher = more spread out.\nLower = they can sit close together.")]
        [Min(0f)] public float minSpacing = 3f;

        [Tooltip(
            "Steepest ground a prop may stand on (only used when Flat Ground Only is OFF).\n" +
            "1 = perfectly flat ground only.\n" +
            "Lower = allows placement on steeper and steeper slopes.")]
        [Range(0f, 1f)] public float minSurfaceNormalY = 0.8f;

        [Header("Flat ground")]

        [Tooltip(
            "Only place props on genuinely flat, level ground.\n" +
            "ON (recommended): the area around each spot is checked, so props never tilt, float over the faceted surface, " +
            "or hang off the rims of holes/caves — and they stand upright.\n" +
            "OFF: props are placed on any slope allowed by Min Surface Normal Y.")]
        public bool flatGroundOnly = true;

        [Tooltip(
            "How wide an area around each spot is checked for flatness, in metres. Set it to roughly the prop's footprint.\n" +
            "Higher = needs a larger flat clearing.\n" +
            "Lower = fits into smaller flat patches.")]
        [Min(0.05f)] public float flatCheckRadius = 0.75f;

        [Tooltip(
            "How much the ground may rise or fall across the checked area and still count as flat (metres).\n" +
            "Lower = stricter (only very level spots; fewer props placed).\n" +
            "Higher = more forgiving (places on gently uneven ground too).")]
        [Min(0f)] public float flatMaxHeightDiff = 0.4f;

        [Header("Size (uniform scale)")]

        [Tooltip("Smallest size a placed prop can be (1 = the prefab's normal size). Each prop gets a random size between this and Scale Max.")]
        [Min(0.001f)] public float scaleMin = 0.9f;

        [Tooltip("Largest size a placed prop can be (1 = the prefab's normal size). Widen the gap from Scale Min for more size variety.")]
        [Min(0.001f)] public float scaleMax = 1.1f;

        [Header("Orientation")]

        [Tooltip(
            "Lean the prop to match the slope it sits on.\n" +
            "ON: rocks/debris hug the terrain.\nOFF: always perfectly upright (best for trees). Ignored while Flat Ground Only is on.")]
        public bool alignToSurfaceNormal = true;

        [Tooltip(
            "Spin each prop by a random amount so identical prefabs don't all face the same way.\n" +
            "ON: natural, varied facing.\nOFF: every prop faces forward.")]
        public bool randomYRotation = true;

        [Header("Grounding")]

        [Tooltip(
            "Drop each prop so the bottom of its mesh rests on the surface.\n" +
            "ON (recommended): fixes prefabs whose pivot isn't at their base (the usual cause of floating or sunken props).\n" +
            "OFF: the prop's pivot is placed exactly on the surface instead.")]
        public bool snapBaseToGround = true;

        [Tooltip(
            "Push the prop a little into the ground after grounding, in metres.\n" +
            "Higher = buries the base deeper (hides a flat bottom).\n" +
            "0 = the base sits exactly on the surface.")]
        [Min(0f)] public float groundSink = 0f;
    }

    /// <summary>
    /// Optional module: spawns decorative props (trees, rocks, bushes, anything else) sitting on the
    /// generated landscape, so a terrain reads as a *place* rather than bare dirt. Add it on the same
    /// GameObject as the landscape, assign prefabs, and call <see cref="GenerateProps"/>.
    /// <para>
    /// It queries the current surface with a downward ray, so props sit on hills, crater rims and
    /// deformed ground.
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(FPSUltimateDestructibleLandscape))]
    [AddComponentMenu("Ultimate Destructible Landscape/[FPS] Props Generator Module")]
    public sealed class PropsGenerator : MonoBehaviour
    {
        [Tooltip("The kinds of props to scatter. Add one group per type (trees, rocks, bushes...), each with its own prefabs, count, spacing and size.")]
        public List<PropGroup> groups = new List<PropGroup> { new PropGroup() };

        [Tooltip("The random fingerprint of the prop layout.\nAny non-zero value = the same layout every time (repeatable).\n0 = a fresh layout on every Generate.")]
        public int randomSeed = 42;

        [Tooltip("Keep props this far from the edges of the world, in metres.\nHigher = props stay toward the centre.\nLower = props can reach the borders.")]
        [Min(0f)] public float edgeMargin = 3f;

        [Tooltip("Which physics layers count as the terrain surface. Leave as Nothing to use every layer (automatically filtered to the landscape chunks).")]
        public LayerMask terrainRaycastMask;

        [Tooltip("How far above the world the downward surface scan starts, in metres. Raise it only if a very tall landscape isn't being detected.")]
        [Min(1f)] public float raycastTopMargin = 50f;

        [Tooltip("Where spawned props are parented. Leave empty to use a \"Props\" child of this object.")]
        public Transform propsRootOverride;

        private const string PropsRootName = "Props";

        private readonly RaycastHit[] _raycastScratch = new RaycastHit[16];

        // The eight compass directions, used to test whether the ground around a spot is flat.
        private static readonly Vector2[] FlatProbeDirections = new[]
        {
            new Vector2( 1f,  0f), new Vector2(-1f,  0f), new Vector2(0f,  1f), new Vector2(0f, -1f),
            new Vector2(0.7071f, 0.7071f), new Vector2(-0.7071f, 0.7071f), new Vector2(0.7071f, -0.7071f), new Vector2(-0.7071f, -0.7071f),
        };

        public FPSUltimateDestructibleLandscape Landscape => GetComponent<FPSUltimateDestructibleLandscape>();

        /// <summary>
        /// Number of props currently spawned under this module. Cheap to call; read it from other code to
        /// tell whether any props are present.
        /// </summary>
        public int PropCount
        {
            get
            {
                var root = FindPropsRoot();
                return root != null ? root.childCount : 0;
            }
        }

        private void Reset()
        {
            if (groups == null || groups.Count == 0)
                groups = new List<PropGroup> { new PropGroup() };
        }

        // ---------------------------------------------------------------- public API

        /// <summary>Spawns every group that has prefabs and a count above zero, sitting on the current landscape.</summary>
        public void GenerateProps()
        {
            var landscape = Landscape;
            var gen = landscape != null ? landscape.MeshGenerator : null;
            if (landscape == null || gen == null)
            {
                Debug.LogError("PropsGenerator: needs a FPS Ultimate Destructible Landscape with a mesh generator.", this);
                return;
            }
            if (!gen.IsGenerated)
            {
                Debug.LogWarning("PropsGenerator: generate the landscape first (no chunks found).", this);
                return;
            }
            if (groups == null || groups.Count == 0)
            {
                Debug.LogWarning("PropsGenerator: no prop groups configured.", this);
                return;
            }

            // Map extent, used only to keep props away from the world edges.
            if (!TryGetMapRect(gen, out var mapMin, out var mapMax, out var topY, out var maxRayDist))
            {
                Debug.LogError("PropsGenerator: could not read the landscape volume bounds.", this);
                return;
            }

            Physics.SyncTransforms();

            var root = GetOrCreatePropsRoot();
            ClearPropsUnder(root);

            var rng = MakeRng();
            var occupied = new List<Vector2>(256); // every group avoids every other group's props too

            // Placement box: the map area inset by the edge margin on every side.
            float inMinX = mapMin.x + edgeMargin, inMaxX = mapMax.x - edgeMargin;
            float inMinZ = mapMin.y + edgeMargin, inMaxZ = mapMax.y - edgeMargin;
            if (inMinX >= inMaxX || inMinZ >= inMaxZ)   // margin too big → ignore it rather than place nothing
            {
                inMinX = mapMin.x; inMaxX = mapMax.x;
                inMinZ = mapMin.y; inMaxZ = mapMax.y;
            }

            for (var g = 0; g < groups.Count; g++)
                PlaceGroup(groups[g], root, rng, occupied, inMinX, inMaxX, inMinZ, inMaxZ, topY, maxRayDist);
        }

        /// <summary>Removes every spawned prop under the Props root.</summary>
        public void ClearProps()
        {
            var root = FindPropsRoot();
            if (root != null)
                ClearPropsUnder(root);
        }

        // ---------------------------------------------------------------- core

        private void PlaceGroup(PropGroup group, Transform root, System.Random rng, List<Vector2> placed,
            float minX, float maxX, float minZ, float maxZ, float topY, float maxRayDist)
        {
            if (group == null || group.prefabs == null || group.prefabs.Count == 0 || group.count <= 0)
                return;

            float minSpacing = Mathf.Max(0f, group.minSpacing);
            int attempts = group.count * 40 + 200; // room for rejections (spacing, slope, holes) without spinning forever
            int placedCount = 0;

            for (int tries = 0; tries < attempts && placedCount < group.count; tries++)
            {
                // 1) Pick a candidate spot.
                float x = (float)(minX + rng.NextDouble() * (maxX - minX));
                float z = (float)(minZ + rng.NextDouble() * (maxZ - minZ));
                var xz = new Vector2(x, z);

                if (minSpacing > 0f && !IsFree(xz, placed, minSpacing))
                    continue;

                // 2) Find the ground (the nearest landscape surface hit from above).
                if (!TryRaycastSurface(x, z, topY, maxRayDist, out var hit))
                    continue;   // over a hole, clipped edge, or off the map → skip

                bool forceUpright = false;
                if (group.flatGroundOnly)
                {
                    // 3a) Level enough for the prop's footprint? Rejects crater rims, cave mouths, steep bits.
                    if (!IsSpotFlat(group, x, z, topY, maxRayDist, hit)) continue;
                    forceUpright = true; // and always stand straight on flat ground
                }
                else
                {
                    // 3b) Too steep for the surface? (only worth checking for non-flat-only groups)
                    if (hit.normal.y < group.minSurfaceNormalY)
                        continue;
                }

                // 4) Spawn it.
                var prefab = group.prefabs[rng.Next(group.prefabs.Count)];
                if (prefab == null)
                    continue;

                float scale = SampleScale(rng, group.scaleMin, group.scaleMax);
                var rot = BuildRotation(group, hit.normal, rng, forceUpright);

                InstantiateProp(prefab, hit.point, rot, scale, root, group);
                placed.Add(xz);
                placedCount++;
            }
        }

        private static Quaternion BuildRotation(PropGroup group, Vector3 normal, System.Random rng, bool forceUpright)
        {
            var yaw = group.randomYRotation
                ? Quaternion.Euler(0f, (float)(rng.NextDouble() * 360.0), 0f)
                : Quaternion.identity;

            if (!forceUpright && group.alignToSurfaceNormal)
                return Quaternion.FromToRotation(Vector3.up, normal.normalized) * yaw;
            return yaw;
        }

        /// <summary>
        /// True when the ground around the candidate spot is flat enough for a prop with the group's
        /// footprint: the eight compass points at <see cref="PropGroup.flatCheckRadius"/> must all hit, with a
        /// combined height swing no bigger than <see cref="PropGroup.flatMaxHeightDiff"/>. Any miss — an edge,
        /// a crater lip or a cave mouth — returns false, so the prop is skipped.
        /// </summary>
        private bool IsSpotFlat(PropGroup group, float x, float z, float topY, float maxRayDist, RaycastHit center)
        {
            float r = Mathf.Max(0.05f, group.flatCheckRadius);
            float maxDiff = Mathf.Max(0f, group.flatMaxHeightDiff);

            float minY = center.point.y;
            float maxY = center.point.y;

            for (int i = 0; i < FlatProbeDirections.Length; i++)
            {
                var dir = FlatProbeDirections[i];
                if (!TryRaycastSurface(x + dir.x * r, z + dir.y * r, topY, maxRayDist, out var h))
                    return false;                         // a probe missed the ground (edge/hole) → not flat

                if (h.point.y < minY) minY = h.point.y;
                if (h.point.y > maxY) maxY = h.point.y;
                if (maxY - minY > maxDiff)
                    return false;                          // ground swings too much under the footprint
            }
            return true;
        }

        private static float SampleScale(System.Random rng, float min, float max)
        {
            float lo = Mathf.Min(min, max);
            float hi = Mathf.Max(min, max);
            return (float)(lo + rng.NextDouble() * (hi - lo));
        }

        private static bool IsFree(Vector2 xz, List<Vector2> occupied, float minDist)
        {
            float minDist2 = minDist * minDist;
            for (int i = 0; i < occupied.Count; i++)
            {
                if ((occupied[i] - xz).sqrMagnitude < minDist2)
                    return false;
            }
            return true;
        }

        // ---------------------------------------------------------------- helpers

        private System.Random MakeRng()
        {
            int start = randomSeed != 0 ? randomSeed : UnityEngine.Random.Range(1, int.MaxValue);
            return new System.Random(start);
        }

        /// <summary>Horizontal map rect around the landscape, in world XZ.</summary>
        private bool TryGetMapRect(MarchingCubesMeshGenerator gen,
            out Vector2 minXZ, out Vector2 maxXZ, out float topY, out float maxRayDist)
        {
            minXZ = maxXZ = default;
            topY = 0f; maxRayDist = 0f;

            if (gen == null || gen.BoundsSize <= 0f) return false;

            var chunks = gen.NumChunks;
            float cs = gen.BoundsSize;
            var center = transform.position;

            float halfX = chunks.x * cs * 0.5f;
            float halfY = chunks.y * cs * 0.5f;
            float halfZ = chunks.z * cs * 0.5f;

            minXZ = new Vector2(center.x - halfX, center.z - halfZ);
            maxXZ = new Vector2(center.x + halfX, center.z + halfZ);

            topY = center.y + halfY + raycastTopMargin;
            maxRayDist = chunks.y * cs + raycastTopMargin * 2f;
            return true;
        }

        private bool TryRaycastSurface(float x, float z, float topY, float maxRayDist, out RaycastHit hit)
        {
            hit = default;
            var origin = new Vector3(x, topY, z);

            int mask = terrainRaycastMask.value != 0 ? terrainRaycastMask.value : ~0;
            int count = Physics.RaycastNonAlloc(origin, Vector3.down, _raycastScratch, maxRayDist,
                mask, QueryTriggerInteraction.Ignore);
            if (count <= 0) return false;

            float best = float.PositiveInfinity;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                var c = _raycastScratch[i].collider;
                if (c == null) continue;

                // Only react to landscape chunks, never to other props or colliders.
                if (c.GetComponentInParent<Chunk>() == null) continue;

                if (_raycastScratch[i].distance < best)
                {
                    best = _raycastScratch[i].distance;
                    hit = _raycastScratch[i];
                    found = true;
                }
            }
            return found;
        }

        private Transform GetOrCreatePropsRoot()
        {
            if (propsRootOverride != null)
                return propsRootOverride;

            var existing = transform.Find(PropsRootName);
            if (existing != null)
                return existing;

            var go = new GameObject(PropsRootName);
            go.transform.SetParent(transform, false);
            return go.transform;
        }

        private Transform FindPropsRoot()
        {
            if (propsRootOverride != null)
                return propsRootOverride;
            return transform.Find(PropsRootName);
        }

        private void ClearPropsUnder(Transform root)
        {
            if (root == null) return;
            for (int i = root.childCount - 1; i >= 0; i--)
                Destroy(root.GetChild(i).gameObject);
        }

        private void InstantiateProp(GameObject prefab, Vector3 position, Quaternion rotation, float scale, Transform parent, PropGroup group)
        {
            var instance = Instantiate(prefab, position, rotation, parent);
            instance.transform.localScale = Vector3.one * scale;

            // Sit the model's actual base on the surface, measured now that its scale is applied. This corrects
            // prefabs whose own pivot isn't at their feet (e.g. a tree pivoted at its middle), so they stand on
            // the ground rather than floating or sinking.
            SnapBaseToGround(instance, position.y, group);
        }

        /// <summary>
        /// Shifts the instance vertically so its lowest mesh point is at the ground. No-op for instances
        /// with no visible mesh, or when snapping is off.
        /// </summary>
        private static void SnapBaseToGround(GameObject instance, float groundY, PropGroup group)
        {
            if (group == null || !group.snapBaseToGround)
                return;
            if (!TryGetVisualWorldBounds(instance, out var bounds))
                return;

            float delta = groundY - bounds.min.y - Mathf.Max(0f, group.groundSink);
            instance.transform.position += new Vector3(0f, delta, 0f);
        }

        /// <summary>Union of all visible renderer bounds under <paramref name="instance"/> (visible meshes only).</summary>
        private static bool TryGetVisualWorldBounds(GameObject instance, out Bounds bounds)
        {
            bounds = default;
            var renderers = instance.GetComponentsInChildren<Renderer>();
            bool found = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                var r = renderers[i];
                if (r is not (MeshRenderer or SkinnedMeshRenderer))
                    continue;
                if (!found) { bounds = r.bounds; found = true; }
                else bounds.Encapsulate(r.bounds);
            }
            return found;
        }
    }
}
