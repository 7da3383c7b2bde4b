/*
 * Digs a set of caves into the landscape from the editor and stores them as a serialized list of
 * deform operations, which Awake hands back to the landscape's deformer at runtime without digging
 * again. GenerateCaves drives the whole pass: it filters the recipe pool, seeds the random
 * generator, regenerates the plain world and syncs physics, then reads the world's footprint from
 * the mesh generator. It then samples a surface height grid by raycasting down onto chunk
 * colliders, builds shared vertical limits, picks separated surface start points and runs one
 * CaveDigger per point. The baked list is then installed and the world regenerated a second time
 * so the caves appear, and ClearCaves and ReapplyCaves reuse that install-then-regenerate order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UltimateDestructibleLandscape
{
    /// <summary>
    /// Puts the cave generator on the same object as the landscape. Everything you need to know is on
    /// one component: where the caves start and how many there are, plus every digger's own settings.
    ///
    /// It caves the world at generate time: the cave is decided once and then baked into the world.
    /// The bakes live on this component, so they are saved with the scene and the built game just
    /// reloads them like any other edited world. To generate a new layout, generate the caves again.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(FPSUltimateDestructibleLandscape))]
    [AddComponentMenu("Ultimate Destructible Landscape/[FPS] Caves Generator Module")]
    public sealed class CavesGenerator : MonoBehaviour
    {
        // ───────────────────────── where it goes ─────────────────────────

        [Tooltip("How many caves to dig each time you press Generate Caves.\n" +
                 "Higher = more tunnels riddling the terrain.\n" +
                 "0 = no caves.")]
        [Min(0)]
        public int totalCaves = 6;

        /// <summary>
        /// Compared squared and only in X and Z, so two entrances at different heights can still be
        /// rejected; a value larger than the footprint allows leaves ComputeSpawnPoints returning
        /// fewer points than totalCaves.
        /// </summary>
        [Tooltip("Minimum gap between where caves start, in metres.\n" +
                 "Higher = caves spread out across the map.\n" +
                 "Lower = caves can cluster together (and may merge).")]
        [Min(0f)]
        public float minSeparation = 18f;

        /// <summary>
        /// If the margin on either axis eats the whole footprint (a 10 m wide world with a 6 m
        /// margin gives min 6 above max 4), ComputeSpawnPoints drops the margin and samples the
        /// full footprint instead.
        /// </summary>
        [Tooltip("Keep cave entrances this far from the edges of the world, in metres.\n" +
                 "Higher = caves stay toward the centre.\n" +
                 "Lower = caves can start near the borders.")]
        [Min(0f)]
        public float edgeMargin = 6f;

        // ───────────────────────── the digger configs ─────────────────────────

        [Tooltip("The set of cave 'recipes' to choose from — each cave picks one at random. " +
                 "Defaults: standard, wide and hall tunnels. Add your own for more variety.")]
        public List<CaveDigConfig> caveConfigs = CaveDigConfig.DefaultPresetList();

        /// <summary>
        /// Read only by BuildSelectableConfigs, which leaves recipes whose mode is Build out of the
        /// pool; the recipes themselves are never changed.
        /// </summary>
        [Tooltip("Allow recipes that ADD material (arches/bridges) as well as carving.\n" +
                 "ON: enables Build-mode recipes like the Arch Builder.\n" +
                 "OFF (default): only carving — Build can leave odd pipes or floating bits on a bad path.")]
        public bool includeBuildConfigs;

        // ───────────────────────── keep it inside the ground ─────────────────────────
        // Fully automatic: no bounds authoring anywhere.

        [Tooltip("How far above the world the downward surface scan starts, in metres. " +
                 "Raise it only if a very tall landscape isn't being detected.")]
        [Min(1f)]
        public float raycastTopMargin = 50f;

        /// <summary>
        /// A mask value of 0 becomes all layers (~0) in both raycast helpers; hits then count only
        /// when the collider has a Chunk in its parents, so widening the mask never makes other
        /// colliders count as ground.
        /// </summary>
        [Tooltip("Which physics layers count as the terrain surface. " +
                 "Leave as Nothing to use every layer (automatically filtered to the landscape chunks).")]
        public LayerMask terrainRaycastMask;

        /// <summary>
        /// Values above 0 but below 0.25 are clamped up to 0.25 in BuildSurfaceField; 0 makes it
        /// return null, so the constraints carry no field, only the raycast top and distance.
        /// </summary>
        [Tooltip("Spacing of the surface height map that keeps caves tucked under the ground, in metres.\n" +
                 "Lower = follows slopes more accurately, but slower to build.\n" +
                 "Higher = faster but rougher.\n" +
                 "0 = skip the map and scan live (least accurate).")]
        [Min(0f)]
        public float surfaceFieldSpacing = 3f;

        // ───────────────────────── repeatability ─────────────────────────

        [Tooltip("The random fingerprint of the cave layout.\n" +
                 "Any non-zero value = the same caves every time (repeatable).\n" +
                 "0 = fresh, different caves on every Generate.")]
        public int randomSeed;

        /// <summary>How many caves are baked right now. For external scripts and the auto-check.</summary>
        public int CaveCount => bakedCaves == null ? 0 : bakedCaves.Count;

        /// <summary>The baked operations. Exposed for the editor audit and for other tooling.</summary>
        public IReadOnlyList<LandscapeDeformOperation> BakedCaves => bakedCaves;

        /// <summary>
        /// The only persisted copy of the caves: serialized with the scene but hidden, written only
        /// by GenerateCaves and ClearCaves, and handed to the deformer by Awake and ReapplyCaves.
        /// BakedCaves exposes this same instance, so outside code sees later changes too.
        /// </summary>
        [SerializeField, HideInInspector] private List<LandscapeDeformOperation> bakedCaves =
            new List<LandscapeDeformOperation>();

        [Tooltip("Print progress and per-cave results to the Console. Handy when tuning; leave off normally.")]
        public bool verboseLogs;

        [Tooltip("Draw the last cave start points in the Scene view while this object is selected.")]
        public bool drawDebugGizmos = true;

        // scratch collections reused across generates to avoid per-generate garbage; rebuilt each generate.
        private readonly List<Vector3> _lastSpawnPoints = new List<Vector3>();
        /// <summary>
        /// Rebuilt from caveConfigs at the start of every generate; GenerateCaves picks recipes
        /// from this list, not from caveConfigs directly.
        /// </summary>
        private readonly List<CaveDigConfig> _selectableConfigs = new List<CaveDigConfig>();
        /// <summary>
        /// One hit buffer shared by both raycast helpers; each ray returns and examines at most 16
        /// hits.
        /// </summary>
        private readonly RaycastHit[] _surfaceFieldHits = new RaycastHit[16];

        /// <summary>The landscape this caves. Sits on the same object.</summary>
        public FPSUltimateDestructibleLandscape Landscape => GetComponent<FPSUltimateDestructibleLandscape>();

        // sane starting values the first time the component is added.
        private void Reset()
        {
            // Unity calls Reset when the component is added or reset from its menu; an existing
            // non-empty recipe list is left alone.
            if (caveConfigs == null || caveConfigs.Count == 0)
            {
                caveConfigs = CaveDigConfig.DefaultPresetList();
            }
        }

        /// <summary>
        /// Reapply at runtime load (play mode, or a built game). The bake is the cave, so it needs no
        /// generator at all — just hand it back to the landscape.
        /// </summary>
        private void Awake()
        {
            // Only in play mode, so opening the scene in the editor pushes nothing; a missing or
            // empty bake leaves the landscape untouched.
            if (!Application.isPlaying || bakedCaves == null || bakedCaves.Count == 0)
            {
                return;
            }
            FPSUltimateDestructibleLandscape land = Landscape;
            if (land != null && land.Deformer != null)
            {
                // Unlike ReapplyCaves, Awake only installs the operations and does not call
                // GenerateLandscape itself.
                land.Deformer.SetBakedOperations(bakedCaves, false);
            }
        }

        /// <summary>
        /// Dig the caves. The cave can depend on where landscape geometry is, so the world is
        /// generated first without it, the caves are dug into that, and the world is generated once
        /// more with them applied.
        /// </summary>
        public void GenerateCaves()
        {
            FPSUltimateDestructibleLandscape land = Landscape;
            MarchingCubesMeshGenerator gen = land != null ? land.MeshGenerator : null;

            if (land == null || gen == null)
            {
                Debug.LogError("CavesGenerator: needs a FPS Ultimate Destructible Landscape with a mesh generator.", this);
                return;
            }
            if (caveConfigs == null || caveConfigs.Count == 0)
            {
                Debug.LogError("CavesGenerator: the digger config list is empty.", this);
                return;
            }
            // Zero or fewer caves is treated as a request for no caves, so any earlier bake is
            // wiped and the plain world regenerated rather than just returning.
            if (totalCaves <= 0)
            {
                ClearCaves();
                return;
            }

            // The pool of digger configs to pick from, depending on whether Build configs are allowed.
            BuildSelectableConfigs();
            if (_selectableConfigs.Count == 0)
            {
                Debug.LogWarning("CavesGenerator: no usable configs after filtering (all Build, but Include Build Configs is off?). Nothing generated.", this);
                return;
            }

            // Reseeds Unity's global Random, so every later Random.Range call here (spawn
            // sampling, then recipe and yaw per cave) repeats for the same seed; reordering those
            // calls or adding new draws between them changes the layout a given seed produces.
            // With 0 the current global random state is used as it stands.
            if (randomSeed != 0)
            {
                Random.InitState(randomSeed);
            }

            // 1. Make sure the world is generated WITHOUT the caves, so the surface it reads is
            //    the real one. (First ever generate: this is when the terrain appears.)
            land.Deformer.SetBakedOperations(null, false);
            // Passing null first drops any earlier caves; without it the surface scans below would
            // see the previous tunnels instead of the plain ground.
            land.GenerateLandscape();

            // Make sure the downward surface scan below sees the freshly generated world.
            Physics.SyncTransforms();

            // 2. Work out where the world is and where the ground is.
            if (!TryGetMapRect(gen, out Vector2 minXZ, out Vector2 maxXZ, out float topY, out float maxRayDist))
            {
                // Only fails when the generator's BoundsSize is zero or negative.
                Debug.LogError("CavesGenerator: could not read the landscape volume bounds.", this);
                return;
            }
            // Null when surfaceFieldSpacing is 0.
            SurfaceHeightField surfaceField = BuildSurfaceField(minXZ, maxXZ, topY, maxRayDist);

            // 3. The constraints every digger obeys: keep the walls, cap how high they may go.
            CaveDigConstraints constraints = BuildConstraints(gen, surfaceField, topY, maxRayDist);

            // 4. Spots for the entrances.
            List<Vector3> spawnPoints = ComputeSpawnPoints(minXZ, maxXZ, topY, maxRayDist, totalCaves);
            // Copied for OnDrawGizmosSelected; this list is not serialized, so the gizmos show
            // only after a generate in the current session.
            _lastSpawnPoints.Clear();
            _lastSpawnPoints.AddRange(spawnPoints);

            // Returns before bakedCaves is touched, so an earlier bake stays stored even though
            // step 1 regenerated the world without it.
            if (spawnPoints.Count == 0)
            {
                Debug.LogWarning("CavesGenerator: found no start points (no landscape colliders, separation too large, or volume too small). Make sure the landscape is generated first.", this);
                return;
            }

            // 5. Dig. Every digger works the same clock and shares the same constraints.
            var baked = new List<LandscapeDeformOperation>(spawnPoints.Count * 64);
            // One digger is reused for every cave, and each Dig appends into the same list through
            // the baked.Add delegate, so operations stay grouped in cave order.
            var digger = new CaveDigger();

            for (int d = 0; d < spawnPoints.Count; d++)
            {
                // Drawn uniformly from the filtered pool, so the same recipe can be picked for
                // several caves.
                CaveDigConfig config = _selectableConfigs[Random.Range(0, _selectableConfigs.Count)];
                if (config == null) continue;

                Vector3 start = spawnPoints[d];
                // The surface hit moved down by startOffset for BelowSurface recipes and up by it
                // otherwise, e.g. a hit at y 12 with offset 4 gives y 8 or y 16.
                Vector3 startPosition = config.startPlacement == CaveStartPlacement.BelowSurface
                    ? start - Vector3.up * config.startOffset
                    : start + Vector3.up * config.startOffset;

                // A random heading in degrees for each cave, drawn after the recipe so both come
                // from the seeded sequence.
                float yaw = Random.Range(-180f, 180f);

                // Every digger gets the same constraints object and the same fixed 1/60 value.
                digger.Dig(config, baked.Add, startPosition, yaw, constraints, 1f / 60f);

                if (verboseLogs)
                {
                    Debug.Log($"CavesGenerator: digger {d + 1}/{spawnPoints.Count} '{config.label}' emitted " +
                              $"{digger.EmittedOpCount} ops.", this);
                }
            }

            // 6. Bake it. From here this is just another version of the world.
            bakedCaves.Clear();
            // Copied into the serialized list rather than replacing it, so BakedCaves keeps
            // referring to the same instance.
            bakedCaves.AddRange(baked);
            // Installed before the second generate so that build includes the caves.
            land.Deformer.SetBakedOperations(bakedCaves, false);

            // 7. Build the world once more so the caves are in it.
            land.GenerateLandscape();

            if (verboseLogs)
            {
                Debug.Log($"CavesGenerator: generated {bakedCaves.Count} operations across {spawnPoints.Count} caves.", this);
            }
        }

        /// <summary>Remove the caves and generate again, so the plain world is back.</summary>
        public void ClearCaves()
        {
            // Cleared before the landscape check, so the stored bake is erased even when no
            // landscape is found.
            bakedCaves.Clear();
            FPSUltimateDestructibleLandscape land = Landscape;
            if (land == null) return;

            land.Deformer.SetBakedOperations(null, false);
            land.GenerateLandscape();
        }

        /// <summary>
        /// Hand the baked list straight to the landscape and generate again, so the caves are back
        /// without digging them anew.
        /// </summary>
        public void ReapplyCaves()
        {
            FPSUltimateDestructibleLandscape land = Landscape;
            if (land == null) return;

            // Reinstalls the stored list as it is, with no random draws, so the result matches the
            // last generate, or a plain world if the list is empty.
            land.Deformer.SetBakedOperations(bakedCaves, false);
            land.GenerateLandscape();
        }

        private void BuildSelectableConfigs()
        {
            _selectableConfigs.Clear();
            if (caveConfigs == null) return;

            for (int i = 0; i < caveConfigs.Count; i++)
            {
                CaveDigConfig config = caveConfigs[i];
                // Null entries and recipes marked excludeFromGeneration never enter the pool; with
                // includeBuildConfigs off, Build recipes are dropped too, so a list holding only
                // Build recipes leaves the pool empty.
                if (config == null || config.excludeFromGeneration) continue;
                if (!includeBuildConfigs && config.mode == CaveDigMode.Build) continue;
                _selectableConfigs.Add(config);
            }
        }

        private CaveDigConstraints BuildConstraints(MarchingCubesMeshGenerator gen, SurfaceHeightField surfaceField, float topY, float maxRayDist)
        {
            var constraints = new CaveDigConstraints
            {
                surfaceField = surfaceField,
                terrainMask = terrainRaycastMask,
                surfaceRayTopY = topY,
                surfaceRayMaxDist = maxRayDist,
            };

            // Keep every cave in the vertical middle of the world: the interior floor plus one cube of
            // headroom, so nothing is carved through the world's bottom boundary or poked through the top.
            Vector3 o = transform.position;
            // Example: 4 vertical chunks of 10 m give halfH 20 and headroom min(10, 10) = 10,
            // limiting emission to 10 m below and 10 m above the object's y. With a single 10 m
            // chunk the headroom is min(10, 2.5) = 2.5, keeping a 5 m band instead of collapsing
            // it.
            float halfH = (gen.NumChunks.y * gen.BoundsSize) * 0.5f;
            float headroom = Mathf.Min(gen.BoundsSize, halfH * 0.5f);
            constraints.minEmitY = o.y - halfH + headroom;
            constraints.maxEmitY = o.y + halfH - headroom;

            return constraints;
        }

        /// <summary>
        /// The world's horizontal footprint and its top, read from the generator it already builds with.
        /// </summary>
        private bool TryGetMapRect(MarchingCubesMeshGenerator gen, out Vector2 minXZ, out Vector2 maxXZ,
                                   out float topY, out float maxRayDist)
        {
            minXZ = maxXZ = default;
            topY = 0f;
            maxRayDist = 0f;

            // Fails only on a missing generator or a non-positive cube size; chunk counts are not
            // checked.
            if (gen == null || gen.BoundsSize <= 0f) return false;

            // The generator owns this geometry; there is no second copy of it to restate here.
            Vector3Int n = gen.NumChunks;
            float cube = gen.BoundsSize;
            Vector3 c = transform.position;
            // The volume is treated as centred on this object's position: with 4 × 2 × 4 chunks of
            // 10 m, halfX is 20, so the footprint runs from c.x − 20 to c.x + 20.
            float halfX = n.x * cube * 0.5f;
            float halfY = n.y * cube * 0.5f;
            float halfZ = n.z * cube * 0.5f;

            minXZ = new Vector2(c.x - halfX, c.z - halfZ);
            maxXZ = new Vector2(c.x + halfX, c.z + halfZ);
            // The ray starts raycastTopMargin above the top and travels the full height plus two
            // margins, so it ends the same margin below the bottom: with 2 chunks of 10 m and a 50
            // m margin it starts at c.y + 60 and runs 120 m down to c.y − 60.
            topY = c.y + halfY + raycastTopMargin;
            maxRayDist = n.y * cube + raycastTopMargin * 2f;
            return true;
        }

        private List<Vector3> ComputeSpawnPoints(Vector2 minXZ, Vector2 maxXZ, float topY, float maxRayDist, int count)
        {
            var kept = new List<Vector3>(count);

            float minX = minXZ.x + edgeMargin;
            float maxX = maxXZ.x - edgeMargin;
            float minZ = minXZ.y + edgeMargin;
            float maxZ = maxXZ.y - edgeMargin;
            if (minX >= maxX || minZ >= maxZ)
            {
                minX = minXZ.x; maxX = maxXZ.x;
                minZ = minXZ.y; maxZ = maxXZ.y;
            }

            float minDistSqr = minSeparation * minSeparation;
            // Caps the loop so an impossible separation cannot spin forever; for 6 caves the cap
            // is 760 tries. Every try counts, including ones rejected for spacing or for finding
            // no ground, so the list can come back short.
            int maxAttempts = count * 60 + 400;
            int attempts = 0;

            while (kept.Count < count && attempts < maxAttempts)
            {
                attempts++;
                float x = Random.Range(minX, maxX);
                float z = Random.Range(minZ, maxZ);

                bool tooClose = false;
                for (int k = 0; k < kept.Count; k++)
                {
                    float dx = kept[k].x - x;
                    float dz = kept[k].z - z;
                    // Squared distances avoid a square root, and the check runs before the
                    // raycast, so rejected candidates cost no physics query.
                    if (dx * dx + dz * dz < minDistSqr)
                    {
                        tooClose = true;
                        break;
                    }
                }
                if (tooClose) continue;

                // Kept points are the actual surface hits, so their y is the ground height, not
                // topY.
                if (TryRaycastSurface(x, z, topY, maxRayDist, out Vector3 hit))
                {
                    kept.Add(hit);
                }
            }

            return kept;
        }

        /// <summary>
        /// Raycast the ground on a regular grid once, so the cave can ask "how high is the surface here"
        /// anywhere in the world at zero cost. Empty columns keep NaN, and the field reports no
        /// surface there.
        /// </summary>
        private SurfaceHeightField BuildSurfaceField(Vector2 minXZ, Vector2 maxXZ, float topY, float maxRayDist)
        {
            if (surfaceFieldSpacing <= 0f) return null;

            // Example: an 80 m wide footprint at 3 m spacing needs ceil(26.67) + 1 = 28 columns,
            // so the last sample lies 1 m past the edge; at least 2 samples per axis are always
            // taken.
            float spacing = Mathf.Max(surfaceFieldSpacing, 0.25f);
            int width = Mathf.Max(2, Mathf.CeilToInt((maxXZ.x - minXZ.x) / spacing) + 1);
            int height = Mathf.Max(2, Mathf.CeilToInt((maxXZ.y - minXZ.y) / spacing) + 1);

            float[] heights = new float[width * height];
            // 0 means all layers, matching TryRaycastSurface.
            int mask = terrainRaycastMask.value == 0 ? ~0 : terrainRaycastMask.value;

            for (int z = 0; z < height; z++)
            {
                float worldZ = minXZ.y + z * spacing;
                for (int x = 0; x < width; x++)
                {
                    float worldX = minXZ.x + x * spacing;
                    // Row-major layout with index z * width + x; a column with no chunk hit stores
                    // NaN.
                    heights[z * width + x] = RaycastSurfaceY(worldX, worldZ, topY, maxRayDist, mask);
                }
            }
            return new SurfaceHeightField(minXZ.x, minXZ.y, spacing, width, height, heights);
        }

        private float RaycastSurfaceY(float x, float z, float topY, float maxRayDist, int mask)
        {
            Vector3 origin = new Vector3(x, topY, z);
            int hitCount = Physics.RaycastNonAlloc(
                origin,
                Vector3.down,
                _surfaceFieldHits,
                maxRayDist,
                mask,
                QueryTriggerInteraction.Ignore);

            // RaycastNonAlloc returns hits in no particular order, so the loop below searches for
            // the shortest distance instead of taking the first entry.
            if (hitCount <= 0) return float.NaN;

            float nearest = float.NaN;
            float nearestDist = Mathf.Infinity;
            for (int h = 0; h < hitCount; h++)
            {
                Collider collider = _surfaceFieldHits[h].collider;
                // Hits on colliders outside a landscape Chunk are skipped, so the result is the
                // highest chunk surface below the ray start even with other objects above it; if
                // every hit is skipped the column stays NaN.
                if (collider == null || collider.GetComponentInParent<Chunk>() == null) continue;

                if (_surfaceFieldHits[h].distance < nearestDist)
                {
                    nearestDist = _surfaceFieldHits[h].distance;
                    nearest = _surfaceFieldHits[h].point.y;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Straight down from just above the top of the volume. Only terrain counts: colliders that
        /// don't belong to a landscape chunk are ignored.
        /// </summary>
        private bool TryRaycastSurface(float x, float z, float topY, float maxRayDist, out Vector3 hitPoint)
        {
            // Stays at its default when no chunk is hit, so callers must check the return value.
            hitPoint = default;

            Vector3 origin = new Vector3(x, topY, z);
            int mask = terrainRaycastMask.value == 0 ? ~0 : terrainRaycastMask.value;

            // Several hits, and only the landscape itself, so another collider passed first
            // doesn't read as "no ground".
            int hitCount = Physics.RaycastNonAlloc(
                origin,
                Vector3.down,
                _surfaceFieldHits,
                maxRayDist,
                mask,
                QueryTriggerInteraction.Ignore);

            float nearestDist = Mathf.Infinity;
            bool found = false;
            // Same nearest-chunk selection as RaycastSurfaceY, but returning the whole hit point
            // and a flag instead of NaN.
            for (int h = 0; h < hitCount; h++)
            {
                Collider collider = _surfaceFieldHits[h].collider;
                if (collider == null || collider.GetComponentInParent<Chunk>() == null) continue;

                if (_surfaceFieldHits[h].distance < nearestDist)
                {
                    nearestDist = _surfaceFieldHits[h].distance;
                    hitPoint = _surfaceFieldHits[h].point;
                    found = true;
                }
            }
            return found;
        }

        private void OnDrawGizmosSelected()
        {
            // Points come from the last GenerateCaves in this session and are drawn as 1 m radius
            // spheres.
            if (!drawDebugGizmos || _lastSpawnPoints.Count == 0) return;

            Gizmos.color = Color.yellow;
            for (int i = 0; i < _lastSpawnPoints.Count; i++)
            {
                Gizmos.DrawSphere(_lastSpawnPoints[i], 1f);
            }
        }
    }
}
