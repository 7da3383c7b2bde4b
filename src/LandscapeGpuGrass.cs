using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltimateDestructibleLandscape
{
    /// <summary>
    /// GPU grass: <see cref="LandscapeGpuGrass"/> fills every <see cref="Chunk"/> surface with identical grass blades
    /// scattered by a compute shader and draws them with one <see cref="Graphics.DrawMeshInstancedProcedural"/> call
    /// per chunk.
    /// 
    /// The scatter reads each chunk's built mesh vertices and triangles, so the blades sit on exactly the surface the
    /// renderer shows and only where a chunk actually exists.
    /// 
    /// Grass is generated per chunk mesh: each chunk gets its own dispatch + draw, and a full terrain rebuild rebuilds
    /// the grass with it. Digs only re-cull the blades of the chunks they touch.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(FPSUltimateDestructibleLandscape))]
    [AddComponentMenu("Ultimate Destructible Landscape/[FPS] Landscape GPU Grass Module")]
    public sealed class LandscapeGpuGrass : MonoBehaviour
    {
        private const int ScatterGroupSize = 64;

        [Tooltip("How many grass blades per terrain chunk.\n" +
                 "Higher = lusher, denser grass (heavier on the GPU).\n" +
                 "Lower = sparser grass, better performance.")]
        [SerializeField] private int instancesPerChunk = 512;

        [Tooltip("Width of a grass blade at its base, in metres.\n" +
                 "Higher = chunkier, broader blades.\n" +
                 "Lower = thin, fine blades.")]
        [SerializeField] private float baseWidth = 0.048f;

        [Tooltip("Height of a grass blade, in metres.\n" +
                 "Higher = tall grass.\n" +
                 "Lower = a short, mown lawn.")]
        [SerializeField] private float baseHeight = 0.85f;

        [Tooltip("Steepest ground grass will grow on (0-1).\n" +
                 "Higher = grass sticks to flatter ground only (bare cliffs).\n" +
                 "Lower = grass climbs onto steeper slopes. Ceilings/undersides are always skipped.")]
        [SerializeField] private float minNormalY = 0.55f;

        [Tooltip("Random size variation in blade WIDTH between blades (0-1).\n" +
                 "Higher = more varied thickness.\n" +
                 "0 = every blade the same width.")]
        [SerializeField, Range(0f, 1f)] private float widthJitter = 0.28f;

        [Tooltip("Random size variation in blade HEIGHT between blades (0-1).\n" +
                 "Higher = a wild, uneven meadow.\n" +
                 "0 = every blade the same height.")]
        [SerializeField, Range(0f, 1f)] private float heightJitter = 0.45f;

        [Tooltip("The random fingerprint of the grass layout. Change it to reshuffle where blades land.")]
        [SerializeField] private uint scatterSeed = 4242u;

        [Tooltip("How hard the scatter retries to find a spot flat enough (per blade).\n" +
                 "Higher = fills slopes more completely, slightly slower.\n" +
                 "Lower = faster, may leave gaps on rough ground.")]
        [SerializeField] private uint maxSlopeAttempts = 12u;

        [Tooltip("Push the blade root into the surface along the normal, in metres. The main cure for grass that looks like it floats over the faceted mesh.\n" +
                 "Higher = blades sit deeper (no floating).\n" +
                 "Lower = blades sit higher (may float on seams).")]
        [SerializeField] private float embedAlongNormal = 0.068f;

        [Tooltip("Random per-blade variation of the embed depth, in metres. Adds subtle natural unevenness.")]
        [SerializeField] private float embedJitter = 0.018f;

        [Tooltip("Extra lowering of the blade base straight down (world Y), in metres. Another small anti-float nudge.")]
        [SerializeField] private float sinkWorldY = 0.038f;

        [Tooltip("Random per-blade variation of the downward sink, in metres.")]
        [SerializeField] private float sinkWorldYJitter = 0.012f;

        [Tooltip("Lift each blade slightly along the surface normal before grounding it, in metres. Usually 0.")]
        [SerializeField] private float surfaceBias;

        [Tooltip("Extra push of the blade root into the surface along the inverse normal, in metres. Raise only if grass still floats after Embed Along Normal.")]
        [SerializeField] private float forceSinkAlongNormal;

        [Tooltip("Number of horizontal rows in each blade mesh; more rows = a smoother bend.\n" +
                 "Higher = nicer curved blades (a bit heavier).\n" +
                 "Lower = flatter, cheaper blades.")]
        [SerializeField, Range(3, 12)] private int bladeRows = 5;

        [Tooltip("Gather grass into separate tufts with bare ground between them, instead of an even spread.\n" +
                 "ON: clumpy, wild grass.\n" +
                 "OFF: evenly scattered blades. Works on top of Patches.")]
        [SerializeField] private bool useClumps;

        [Tooltip("Make grass uneven, with large grassy areas and bare clearings instead of a flat carpet.\n" +
                 "ON: natural-looking patchy meadow.\n" +
                 "OFF: even grass everywhere.")]
        [SerializeField] private bool usePatchMask = true;

        [Tooltip("Size of the grassy/bare zones.\n" +
                 "Lower = big, sweeping patches.\n" +
                 "Higher = small, frequent patches.")]
        [SerializeField] private float patchWorldScale = 0.038f;

        [Tooltip("How much bare ground there is between patches (0-1).\n" +
                 "Higher = more bald spots.\n" +
                 "Lower = grass covers almost everything.")]
        [SerializeField, Range(0f, 0.95f)] private float patchCutoff = 0.12f;

        [Tooltip("How soft the edge of each patch is.\n" +
                 "Higher = grass fades out gradually.\n" +
                 "Lower = sharp grass/bare boundaries.")]
        [SerializeField, Range(0.02f, 0.35f)] private float patchSoftness = 0.2f;

        [Tooltip("Spacing between tufts, in metres.\n" +
                 "Higher = tufts spread farther apart.\n" +
                 "Lower = tufts packed closely.")]
        [SerializeField] private float clumpScale = 1.2f;

        [Tooltip("Size of each tuft, in metres. Keep it below half the Clump Scale to leave clear bare gaps.\n" +
                 "Higher = bigger, broader tufts.\n" +
                 "Lower = tight little tufts.")]
        [SerializeField] private float clumpRadius = 0.35f;

        [Tooltip("How tightly blades pull into the tuft centre (0-1).\n" +
                 "1 = tight, distinct tufts.\n" +
                 "0 = effectively an even scatter.")]
        [SerializeField, Range(0f, 1f)] private float clumpStrength = 1f;

        [Tooltip("How randomly the tuft centres are offset from a grid (0-1).\n" +
                 "1 = naturally scattered tufts.\n" +
                 "0 = tufts on a perfect grid.")]
        [SerializeField, Range(0f, 1f)] private float clumpJitter = 0.6f;

        [Tooltip("Fade grass out toward the top of the world (bare peaks).\n" +
                 "ON: snowy/rocky summits with no grass.\n" +
                 "OFF (recommended): grass everywhere it fits.\n" +
                 "Caution: with caves or a sealed volume the height range includes the bottom, so the surface can read as 'high' and lose its grass — leave this OFF in that case.")]
        [SerializeField] private bool useHeightMask;

        [Tooltip("Height at which grass starts disappearing, from 0 (valley floor) to 1 (peaks).\n" +
                 "Higher = grass climbs closer to the summits.\n" +
                 "Lower = the bald zone starts lower down. Only used when Use Height Mask is on.")]
        [SerializeField, Range(0.15f, 1f)] private float grassMaxNormalizedHeight = 0.88f;

        [Tooltip("How gradually grass thins out below the height limit.\n" +
                 "Higher = a long, soft fade.\n" +
                 "Lower = an abrupt grass line. Only used when Use Height Mask is on.")]
        [SerializeField, Range(0.02f, 0.45f)] private float grassHeightFadeNormalized = 0.18f;

        [Tooltip("Let grass cast shadows.\n" +
                 "ON: richer look.\n" +
                 "OFF (default): much cheaper, recommended for dense grass.")]
        [SerializeField] private bool castShadows;

        [Tooltip("Let grass receive shadows from the world.\n" +
                 "ON: grass darkens under shadows.\n" +
                 "OFF: grass is always lit.")]
        [SerializeField] private bool receiveShadows;

        [Tooltip("Clear grass out of holes the player digs (the shovel). Only blades inside the carved zone are removed; grass elsewhere stays put.\n" +
                 "ON (recommended): no grass left hanging inside craters.\n" +
                 "OFF: grass stays where you dig.")]
        [SerializeField] private bool removeGrassInDigs = true;

        [Tooltip("Also clear grass out of generated caves, not just runtime digs.\n" +
                 "ON: cave mouths and tunnels stay bare.\n" +
                 "OFF: only player digs clear grass.")]
        [SerializeField] private bool removeGrassInCaves = true;

        [Tooltip("Extra bare margin around each hole, in metres, so grass doesn't cling to the rim.\n" +
                 "Higher = a wider cleared ring.\n" +
                 "Lower = grass grows right up to the edge.")]
        [SerializeField] private float digClearMargin = 0.35f;

        [Tooltip("Safety cap on how many nearby holes affect one chunk's grass. Raise only if grass refuses to clear where there are a huge number of digs close together; lower keeps the scatter fast.")]
        [SerializeField, Range(8, 1024)] private int maxDigSpheresPerChunk = 256;

        [Tooltip("Rebuild grass automatically every time the terrain rebuilds.\n" +
                 "ON (recommended): grass always matches the current terrain.\n" +
                 "OFF: you must press Rebuild Grass yourself.")]
        [SerializeField] private bool rebuildAfterMeshGenerator = true;

        [Tooltip("Spread the grass rebuild over several frames instead of all at once.\n" +
                 "ON (recommended): no hitch when grass rebuilds.\n" +
                 "OFF: builds in a single frame (can stutter).")]
        [SerializeField] private bool incrementalRebuild = true;

        [Tooltip("How many grass chunks to build per frame during a spread-out rebuild.\n" +
                 "Higher = the field fills in faster, with bigger hitches.\n" +
                 "Lower = smoother, but grass appears more gradually.")]
        [SerializeField, Range(1, 16)] private int rebuildChunksPerFrame = 2;

        [Tooltip("Rebuild the grass automatically whenever this component is enabled (e.g. on scene load).\nUsually not needed — the grass already rebuilds after the terrain does.")]
        [SerializeField] private bool rebuildOnEnable;

        [Tooltip("While editing, measure distance from the Scene view camera you're actually looking through instead of the game camera.\n" +
                 "ON (strongly recommended): only on-screen grass is drawn, so the editor stays fast.\n" +
                 "OFF: uses the game camera even in edit mode.")]
        [SerializeField] private bool useSceneViewCameraInEditor = true;

        [Tooltip("Thin out and stop drawing grass far from the camera.\n" +
                 "ON (recommended): big performance win in large scenes.\n" +
                 "OFF: full-density grass at any distance.")]
        [SerializeField] private bool enableDistanceLod = true;

        [Tooltip("Past this distance, a chunk's grass isn't drawn at all (metres).\n" +
                 "Higher = grass visible farther away (heavier).\n" +
                 "0 = never cull by distance.")]
        [SerializeField] private float maxDrawDistance = 140f;

        [Tooltip("Within this distance grass is drawn at full density (metres).\n" +
                 "Higher = full grass reaches farther.\n" +
                 "Lower = thinning starts sooner.")]
        [SerializeField] private float lodFullDistance = 35f;

        [Tooltip("Within this distance grass drops to half density (metres). Must be ≥ Lod Full Distance.")]
        [SerializeField] private float lodHalfDistance = 75f;

        [Tooltip("Grass density in the far band, between Lod Half Distance and Max Draw Distance (0.05-1).\n" +
                 "Higher = denser distant grass.\n" +
                 "Lower = sparser distant grass (faster).")]
        [SerializeField, Range(0.05f, 1f)] private float lodFarDensity = 0.4f;

        [Tooltip("Skip drawing grass on chunks that are off-screen.\n" +
                 "ON (recommended): only visible grass costs anything.\n" +
                 "OFF: all grass is drawn even behind you.")]
        [SerializeField] private bool cullByFrustum = true;

        [Tooltip("Density to draw before any camera is found yet (0-1). A low value avoids a heavy first frame.")]
        [SerializeField, Range(0f, 1f)] private float fallbackDensityWhenNoCamera = 0.35f;

        [Tooltip("The terrain whose surface gets grass. Filled in automatically from this object.")]
        [SerializeField] private MarchingCubesMeshGenerator meshGenerator;

        [Tooltip("The GPU compute shader that scatters the grass. Wired automatically; use Repair References if it is missing.")]
        [SerializeField] private ComputeShader scatterCompute;

        [Tooltip("Shader used to build a grass material when no Grass Material is assigned below.")]
        [SerializeField] private Shader grassShader;

        [Tooltip("Optional ready-made grass material. Leave empty to auto-create one from the Grass Shader.")]
        [SerializeField] private Material grassMaterial;

        [Tooltip("Optional: only grow grass on chunks under this transform. Leave empty to cover the whole landscape.")]
        [SerializeField] private Transform restrictGrassToSubtree;

        [Tooltip("Which camera distance is measured from. Leave empty to use the main camera (or the Scene view while editing).")]
        [SerializeField] private Camera lodCamera;

        // The _Vertices buffer is float4 per vertex (xyz in use, w unused), stride 16. The _Matrices buffer holds one
        // float4x4 per blade, stride 64.
        private Material _mat;
        private bool _ownsMaterial;
        private Mesh _bladeMesh;
        private int _scatterKernel;
        private int _cullKernel;

        private MarchingCubesMeshGenerator _subscribedGen;
        private Coroutine _rebuildRoutine;

        private readonly List<ChunkDraw> _draws = new List<ChunkDraw>();
        private readonly List<ChunkDraw> _building = new List<ChunkDraw>();
        private readonly Plane[] _frustumPlanes = new Plane[6];

        private sealed class ChunkDraw
        {
            public Chunk chunk;
            public ComputeBuffer matrixBuffer;
            public Material material;
            public Bounds worldBounds;
            public int instanceCount;
        }

        private readonly List<Vector4> _carveSpheres = new List<Vector4>();
        private readonly List<Vector4> _chunkDigScratch = new List<Vector4>();

        LandscapeDeformer _deformer;
        ComputeBuffer _digDummy;
        int _lastDynamicOpCount;
        bool _pendingDigActive;
        float _nextWebGlDigGrassUpdate;
        Bounds _pendingDigBounds;
        bool _initialBuilt;

        static readonly int VerticesId = Shader.PropertyToID("_Vertices");
        static readonly int TriangleIndicesId = Shader.PropertyToID("_TriangleIndices");
        static readonly int TriangleCountId = Shader.PropertyToID("_TriangleCount");
        static readonly int InstanceCountId = Shader.PropertyToID("_InstanceCount");
        static readonly int ScatterSeedId = Shader.PropertyToID("_ScatterSeed");
        static readonly int MinNormalYId = Shader.PropertyToID("_MinNormalY");
        static readonly int MaxSlopeAttemptsId = Shader.PropertyToID("_MaxSlopeAttempts");
        static readonly int WidthJitterId = Shader.PropertyToID("_WidthJitter");
        static readonly int HeightJitterId = Shader.PropertyToID("_HeightJitter");
        static readonly int BaseWidthId = Shader.PropertyToID("_BaseWidth");
        static readonly int BaseHeightId = Shader.PropertyToID("_BaseHeight");
        static readonly int SurfaceBiasId = Shader.PropertyToID("_SurfaceBias");
        static readonly int EmbedAlongNormalId = Shader.PropertyToID("_EmbedAlongNormal");
        static readonly int EmbedJitterId = Shader.PropertyToID("_EmbedJitter");
        static readonly int SinkWorldYId = Shader.PropertyToID("_SinkWorldY");
        static readonly int SinkWorldYJitterId = Shader.PropertyToID("_SinkWorldYJitter");
        static readonly int ForceSinkAlongNormalId = Shader.PropertyToID("_ForceSinkAlongNormal");
        static readonly int LocalToWorldId = Shader.PropertyToID("_LocalToWorld");
        static readonly int WorldToLocalId = Shader.PropertyToID("_WorldToLocal");
        static readonly int UsePatchMaskId = Shader.PropertyToID("_UsePatchMask");
        static readonly int PatchWorldScaleId = Shader.PropertyToID("_PatchWorldScale");
        static readonly int PatchCutoffId = Shader.PropertyToID("_PatchCutoff");
        static readonly int PatchSoftnessId = Shader.PropertyToID("_PatchSoftness");
        static readonly int PatchSeedOffXId = Shader.PropertyToID("_PatchSeedOffX");
        static readonly int PatchSeedOffZId = Shader.PropertyToID("_PatchSeedOffZ");
        static readonly int UseClumpsId = Shader.PropertyToID("_UseClumps");
        static readonly int ClumpScaleId = Shader.PropertyToID("_ClumpScale");
        static readonly int ClumpRadiusId = Shader.PropertyToID("_ClumpRadius");
        static readonly int ClumpStrengthId = Shader.PropertyToID("_ClumpStrength");
        static readonly int ClumpJitterId = Shader.PropertyToID("_ClumpJitter");
        static readonly int UseHeightMaskId = Shader.PropertyToID("_UseHeightMask");
        static readonly int TerrainMinYId = Shader.PropertyToID("_TerrainMinY");
        static readonly int TerrainYRangeId = Shader.PropertyToID("_TerrainYRange");
        static readonly int GrassHeightEnd01Id = Shader.PropertyToID("_GrassHeightEnd01");
        static readonly int GrassHeightFade01Id = Shader.PropertyToID("_GrassHeightFade01");
        static readonly int MatricesId = Shader.PropertyToID("_Matrices");
        static readonly int InstanceMatricesId = Shader.PropertyToID("_InstanceMatrices");
        static readonly int DigSpheresId = Shader.PropertyToID("_DigSpheres");
        static readonly int DigSphereCountId = Shader.PropertyToID("_DigSphereCount");

        // Per-chunk scatter input buffers are grown to fit and reused across chunks instead of being allocated
        // for every chunk of every rebuild.
        private ComputeBuffer _vertsBuffer;
        private ComputeBuffer _indexBuffer;
        private int _vertsCapacity;
        private int _indexCapacity;
        private Vector4[] _vertScratch;
        private readonly List<Vector3> _meshVertList = new List<Vector3>();
        private readonly List<int> _meshTriList = new List<int>();

        private void OnEnable()
        {
            if (rebuildAfterMeshGenerator)
            {
                SubscribeToMeshGenerator();
            }

            if (rebuildOnEnable)
            {
                RebuildGrass();
            }
        }

        private void OnDisable()
        {
            UnsubscribeFromMeshGenerator();
            if (_rebuildRoutine != null)
            {
                StopCoroutine(_rebuildRoutine);
                _rebuildRoutine = null;
            }

            ClearBuilding();
            ReleaseDraws();
            ReleaseScatterPool();
            _initialBuilt = false;
            _pendingDigActive = false;
        }

        private void OnDestroy()
        {
            ClearBuilding();
            ReleaseDraws();
            ReleaseScatterPool();
            _digDummy?.Release();
            _digDummy = null;
            if (_ownsMaterial && _mat != null)
            {
                SafeDestroy(_mat);
            }

            _mat = null;
            if (_bladeMesh != null)
            {
                SafeDestroy(_bladeMesh);
                _bladeMesh = null;
            }
        }

        private void LateUpdate()
        {
            // A WebGL dig update held back by the update interval is retried here once it is due.
            if (_pendingDigActive && _rebuildRoutine == null && WebGlLandscapeSupport.IsWebGlPlayer)
            {
                OnTerrainMeshReady();
            }

            DrawAll();
        }

        private void OnValidate()
        {
            instancesPerChunk = Mathf.Max(ScatterGroupSize, instancesPerChunk);
            bladeRows = Mathf.Clamp(bladeRows, 3, 12);
            fallbackDensityWhenNoCamera = Mathf.Clamp01(fallbackDensityWhenNoCamera);
            minNormalY = Mathf.Clamp01(minNormalY);
            grassMaxNormalizedHeight = Mathf.Clamp(grassMaxNormalizedHeight, 0.15f, 1f);
            grassHeightFadeNormalized = Mathf.Clamp(grassHeightFadeNormalized, 0.02f, 0.45f);
            patchCutoff = Mathf.Clamp(patchCutoff, 0f, 0.95f);
            patchSoftness = Mathf.Clamp(patchSoftness, 0.02f, 0.35f);
            clumpScale = Mathf.Max(0.01f, clumpScale);
            clumpRadius = Mathf.Clamp(clumpRadius, 0f, clumpScale);
            clumpStrength = Mathf.Clamp01(clumpStrength);
            clumpJitter = Mathf.Clamp01(clumpJitter);
            embedJitter = Mathf.Max(0f, embedJitter);
            sinkWorldYJitter = Mathf.Max(0f, sinkWorldYJitter);
            forceSinkAlongNormal = Mathf.Clamp(forceSinkAlongNormal, 0f, 0.6f);

            maxDrawDistance = Mathf.Max(0f, maxDrawDistance);
            lodFullDistance = Mathf.Max(0f, lodFullDistance);
            lodHalfDistance = Mathf.Max(lodFullDistance, lodHalfDistance);
            if (maxDrawDistance > 0f && maxDrawDistance < lodHalfDistance)
            {
                // Never let the cull distance close in before the half-density band finishes.
                maxDrawDistance = lodHalfDistance;
            }
        }

        private MarchingCubesMeshGenerator ResolveMeshGenerator()
        {
            if (meshGenerator == null)
            {
                meshGenerator = GetComponent<MarchingCubesMeshGenerator>();
            }

            if (meshGenerator == null)
            {
                meshGenerator = FindAnyObjectByType<MarchingCubesMeshGenerator>();
            }

            return meshGenerator;
        }

        private void SubscribeToMeshGenerator()
        {
            var gen = ResolveMeshGenerator();
            if (gen == _subscribedGen)
            {
                return;
            }

            UnsubscribeFromMeshGenerator();
            if (gen != null)
            {
                gen.MeshReady += OnTerrainMeshReady;
                _subscribedGen = gen;
            }
        }

        private void UnsubscribeFromMeshGenerator()
        {
            if (_subscribedGen != null)
            {
                _subscribedGen.MeshReady -= OnTerrainMeshReady;
                _subscribedGen = null;
            }
        }

        private void OnTerrainMeshReady()
        {
            var def = ResolveDeformer();
            bool fullRegen = _subscribedGen == null || _subscribedGen.LastMeshReadyWasFullRegen;

            if (fullRegen)
            {
                // Initial build, cave bake, or anything else that replaced the mesh wholesale.
                _lastDynamicOpCount = def != null ? def.OperationCount : 0;
                _pendingDigActive = false;
                RebuildGrass();
                return;
            }

            if (def != null && def.OperationCount > _lastDynamicOpCount)
            {
                Bounds? digBounds = BoundsOfNewDynamicOps(def, _lastDynamicOpCount);
                _lastDynamicOpCount = def.OperationCount;
                if (digBounds.HasValue)
                {
                    if (_pendingDigActive)
                    {
                        _pendingDigBounds.Encapsulate(digBounds.Value);
                    }
                    else
                    {
                        _pendingDigBounds = digBounds.Value;
                    }

                    _pendingDigActive = true;
                }
            }

            // Never start an incremental rebuild on top of one already running.
            if (_rebuildRoutine != null)
            {
                return;
            }

            if (!_initialBuilt && _draws.Count == 0)
            {
                // No grass has ever been built: this terrain mesh pass (initial or bake) is the trigger to build it.
                _lastDynamicOpCount = def != null ? def.OperationCount : 0;
                _pendingDigActive = false;
                RebuildGrass();
                return;
            }

            if (_pendingDigActive)
            {
                if (ShouldDeferWebGlDigGrassUpdate())
                {
                    return;
                }

                RebuildGrassInBounds(_pendingDigBounds);

                if (def == null || !def.HasPendingMeshRebuilds)
                {
                    _pendingDigActive = false;
                }
            }
        }

        private bool ShouldDeferWebGlDigGrassUpdate()
        {
            if (!WebGlLandscapeSupport.IsWebGlPlayer)
            {
                return false;
            }

            if (Time.unscaledTime >= _nextWebGlDigGrassUpdate)
            {
                _nextWebGlDigGrassUpdate = Time.unscaledTime + WebGlLandscapeSupport.GrassDigUpdateInterval;
                return false;
            }

            return true;
        }

        private Bounds? BoundsOfNewDynamicOps(LandscapeDeformer def, int fromIndex)
        {
            var ops = def.Operations;
            float margin = Mathf.Max(0f, digClearMargin) * 2f;
            Bounds? bounds = null;
            for (int i = Mathf.Max(0, fromIndex); i < ops.Count; i++)
            {
                var op = ops[i];
                if (op.Type != LandscapeDeformOperationType.Sphere)
                {
                    continue;
                }

                var opBounds = op.WorldBounds;
                opBounds.Expand(margin);
                if (!bounds.HasValue)
                {
                    bounds = opBounds;
                }
                else
                {
                    var merged = bounds.Value;
                    merged.Encapsulate(opBounds);
                    bounds = merged;
                }
            }

            return bounds;
        }

        /// <summary>
        /// Re-culls grass only on chunks overlapping the dig bounds (existing blade matrices, no rebuild).
        /// </summary>
        public void RebuildGrassInBounds(Bounds worldBounds)
        {
            if (!removeGrassInDigs || !EnsureResources())
            {
                return;
            }

            CollectCarveSpheres();
            if (_carveSpheres.Count == 0)
            {
                return;
            }

            for (int i = 0; i < _draws.Count; i++)
            {
                var d = _draws[i];
                if (d.matrixBuffer == null || !d.matrixBuffer.IsValid() || d.chunk == null)
                {
                    continue;
                }

                if (!d.worldBounds.Intersects(worldBounds))
                {
                    continue;
                }

                var digBuf = BindDigSpheresForChunk(d.worldBounds, _cullKernel);
                if (digBuf == null)
                {
                    continue;
                }

                scatterCompute.SetBuffer(_cullKernel, MatricesId, d.matrixBuffer);
                scatterCompute.SetInt(InstanceCountId, d.instanceCount);
                int groups = Mathf.CeilToInt(d.instanceCount / (float)ScatterGroupSize);
                scatterCompute.Dispatch(_cullKernel, groups, 1, 1);
                digBuf.Release();
            }
        }

        // --------------------------------------------------------------------
        // Grass building
        // --------------------------------------------------------------------

        /// <summary>
        /// Rebuilds the grass from scratch.
        ///
        /// Outside play mode, or with incremental rebuilds off, the whole field is built in one go. Otherwise it is
        /// built over several frames by a coroutine. Builds go into a staging list that replaces the live grass once
        /// complete, except for the very first build, which streams in chunk by chunk.
        /// </summary>
        public void RebuildGrass()
        {
            if (!Application.isPlaying || !incrementalRebuild)
            {
                RebuildGrassSync();
                return;
            }

            if (_rebuildRoutine != null)
            {
                StopCoroutine(_rebuildRoutine);
            }

            _rebuildRoutine = StartCoroutine(RebuildGrassIncremental());
        }

        private void RebuildGrassSync()
        {
            if (!PrepareRebuildCommon(out var chunkList, out float terrainMinY, out float terrainYRange, out bool heightOk))
            {
                return;
            }

            foreach (var ch in chunkList)
            {
                BuildChunkGrass(ch, terrainMinY, terrainYRange, heightOk);
            }

            SwapInBuilt();
            _initialBuilt = _draws.Count > 0;
        }

        private IEnumerator RebuildGrassIncremental()
        {
            if (!PrepareRebuildCommon(out var chunkList, out float terrainMinY, out float terrainYRange, out bool heightOk))
            {
                _rebuildRoutine = null;
                yield break;
            }

            // Streaming draws: the first build of a scene appears chunk by chunk as it is built, instead of one
            // big reveal at the end. Later rebuilds stay staged until complete: they replace grass that is already
            // on screen, and streaming those would visibly thin the grass meanwhile.
            bool stream = _draws.Count == 0;
            int perFrame = Mathf.Max(1, rebuildChunksPerFrame);
            int since = 0;

            for (int i = 0; i < chunkList.Count; i++)
            {
                var ch = chunkList[i];
                if (ch == null || ch.Mesh == null)
                {
                    continue;
                }

                BuildChunkGrass(ch, terrainMinY, terrainYRange, heightOk);

                if (stream && _building.Count > 0)
                {
                    _draws.Add(_building[_building.Count - 1]);
                    _building.RemoveAt(_building.Count - 1);
                }

                if (++since >= perFrame && i + 1 < chunkList.Count)
                {
                    since = 0;
                    yield return null;
                }
            }

            if (stream)
            {
                // Everything was already streamed into _draws.
                _building.Clear();
            }
            else
            {
                SwapInBuilt();
            }

            _initialBuilt = _draws.Count > 0;
            _rebuildRoutine = null;

            // Digs that landed mid-build are applied here instead of being dropped.
            if (_pendingDigActive)
            {
                RebuildGrassInBounds(_pendingDigBounds);
                var def = ResolveDeformer();
                if (def == null || !def.HasPendingMeshRebuilds)
                {
                    _pendingDigActive = false;
                }
            }
        }

        /// <summary>
        /// Retires the current grass and makes <see cref="_building"/> the live field.
        /// </summary>
        private void SwapInBuilt()
        {
            ReleaseDraws();
            _draws.AddRange(_building);
            _building.Clear();
        }

        private void ClearBuilding()
        {
            for (int i = 0; i < _building.Count; i++)
            {
                _building[i].matrixBuffer?.Release();
                _building[i].matrixBuffer = null;
                if (_building[i].material != null)
                {
                    SafeDestroy(_building[i].material);
                }

                _building[i].material = null;
            }

            _building.Clear();
        }

        private bool PrepareRebuildCommon(out List<Chunk> chunkList, out float terrainMinY, out float terrainYRange, out bool heightOk)
        {
            chunkList = null;
            terrainMinY = 0f;
            terrainYRange = 1f;
            heightOk = false;

            // An interrupted previous build may still have buffers sitting in _building.
            ClearBuilding();

            if (!EnsureResources())
            {
                return false;
            }

            ResolveMeshGenerator();

            chunkList = GatherGrassChunks();

            heightOk = useHeightMask && TryComputeTerrainWorldYRange(chunkList, out terrainMinY, out terrainYRange);

            CollectCarveSpheres();
            _lastDynamicOpCount = ResolveDeformer() != null ? _deformer.OperationCount : 0;
            return true;
        }

        private List<Chunk> GatherGrassChunks()
        {
            var list = new List<Chunk>(64);
            var chunks = FindObjectsByType<Chunk>(FindObjectsInactive.Include);
            for (int i = 0; i < chunks.Length; i++)
            {
                var ch = chunks[i];
                if (ch == null || ch.Mesh == null)
                {
                    continue;
                }

                if (restrictGrassToSubtree != null && !ch.transform.IsChildOf(restrictGrassToSubtree))
                {
                    continue;
                }

                var mesh = ch.Mesh;
                if (mesh.vertexCount < 3 || mesh.GetIndexCount(0) < 3)
                {
                    continue;
                }

                list.Add(ch);
            }

            return list;
        }

        private LandscapeDeformer ResolveDeformer()
        {
            if (_deformer != null)
            {
                return _deformer;
            }

            var gen = ResolveMeshGenerator();
            if (gen != null)
            {
                _deformer = gen.GetComponent<LandscapeDeformer>();
            }

            if (_deformer == null)
            {
                _deformer = GetComponent<LandscapeDeformer>();
            }

            if (_deformer == null)
            {
                _deformer = FindAnyObjectByType<LandscapeDeformer>();
            }

            return _deformer;
        }

        /// <summary>
        /// Collects the carve spheres of the deformer's sphere operations (radius + blend margin + noise slack +
        /// <see cref="digClearMargin"/>), and of its baked operations when <see cref="removeGrassInCaves"/> is on.
        /// </summary>
        private void CollectCarveSpheres()
        {
            _carveSpheres.Clear();
            if (!removeGrassInDigs)
            {
                return;
            }

            var def = ResolveDeformer();
            if (def == null)
            {
                return;
            }

            float margin = Mathf.Max(0f, digClearMargin);
            AddCarves(def.Operations, margin);
            if (removeGrassInCaves)
            {
                AddCarves(def.BakedOperations, margin);
            }
        }

        private void AddCarves(IReadOnlyList<LandscapeDeformOperation> ops, float margin)
        {
            if (ops == null)
            {
                return;
            }

            for (int i = 0; i < ops.Count; i++)
            {
                var op = ops[i];
                if (op.Type != LandscapeDeformOperationType.Sphere)
                {
                    continue;
                }

                float reach = op.Radius
                              + Mathf.Max(op.BlendMargin, 0f)
                              + op.NoiseAmplitude * 1.75f
                              + margin;
                _carveSpheres.Add(new Vector4(op.Center.x, op.Center.y, op.Center.z, reach));
            }
        }

        /// <summary>
        /// Binds the carve spheres that touch this chunk to <paramref name="kernel"/> and returns the new buffer,
        /// which the caller releases after dispatching. When none touch it, the shared dummy buffer is bound with a
        /// count of 0 and null is returned.
        ///
        /// Only spheres whose reach intersects the chunk's bounds are uploaded, capped at
        /// <see cref="maxDigSpheresPerChunk"/>.
        /// </summary>
        private ComputeBuffer BindDigSpheresForChunk(Bounds chunkWorldBounds, int kernel)
        {
            _chunkDigScratch.Clear();
            if (_carveSpheres.Count > 0)
            {
                int cap = Mathf.Max(8, maxDigSpheresPerChunk);
                for (int i = 0; i < _carveSpheres.Count && _chunkDigScratch.Count < cap; i++)
                {
                    var s = _carveSpheres[i];
                    var center = new Vector3(s.x, s.y, s.z);
                    float distSq = (chunkWorldBounds.ClosestPoint(center) - center).sqrMagnitude;
                    if (distSq <= s.w * s.w)
                    {
                        _chunkDigScratch.Add(s);
                    }
                }
            }

            int count = _chunkDigScratch.Count;
            if (count == 0)
            {
                if (_digDummy == null)
                {
                    // Keep a real buffer bound so the kernel never reads a stale sphere buffer from a previous chunk.
                    _digDummy = new ComputeBuffer(1, 16, ComputeBufferType.Structured) { name = "GrassDigDummy" };
                }

                scatterCompute.SetBuffer(kernel, DigSpheresId, _digDummy);
                scatterCompute.SetInt(DigSphereCountId, 0);
                return null;
            }

            var buf = new ComputeBuffer(count, 16, ComputeBufferType.Structured) { name = "GrassDigSpheres" };
            buf.SetData(_chunkDigScratch, 0, 0, count);
            scatterCompute.SetBuffer(kernel, DigSpheresId, buf);
            scatterCompute.SetInt(DigSphereCountId, count);
            return buf;
        }

        private static bool TryComputeTerrainWorldYRange(List<Chunk> chunkList, out float minY, out float yRange)
        {
            minY = 0f;
            yRange = 1f;
            float tmax = float.MinValue;
            float tmin = float.MaxValue;
            bool any = false;
            foreach (var ch in chunkList)
            {
                if (!ch.TryGetComponent<MeshRenderer>(out var mr))
                {
                    continue;
                }

                tmin = Mathf.Min(tmin, mr.bounds.min.y);
                tmax = Mathf.Max(tmax, mr.bounds.max.y);
                any = true;
            }

            if (!any)
            {
                return false;
            }

            minY = tmin;
            yRange = Mathf.Max(tmax - minY, 1f);
            return true;
        }

        /// <summary>
        /// Ensures the reusable scatter vertex/index buffers can hold this chunk (powers of two, grow only).
        /// The vertex buffer is float4 per vertex (xyz used, w padding).
        /// </summary>
        private void EnsureScatterBuffers(int vertCount, int indexCount)
        {
            if (_vertsBuffer == null || _vertsCapacity < vertCount)
            {
                _vertsBuffer?.Release();
                _vertsCapacity = Mathf.NextPowerOfTwo(Mathf.Max(vertCount, 256));
                _vertsBuffer = new ComputeBuffer(_vertsCapacity, 16, ComputeBufferType.Structured) { name = "GrassVertsPool" };
            }

            if (_vertScratch == null || _vertScratch.Length < _vertsCapacity)
            {
                _vertScratch = new Vector4[_vertsCapacity];
            }

            if (_indexBuffer == null || _indexCapacity < indexCount)
            {
                _indexBuffer?.Release();
                _indexCapacity = Mathf.NextPowerOfTwo(Mathf.Max(indexCount, 256));
                _indexBuffer = new ComputeBuffer(_indexCapacity, 4, ComputeBufferType.Structured) { name = "GrassIndexPool" };
            }
        }

        private void ReleaseScatterPool()
        {
            _vertsBuffer?.Release();
            _vertsBuffer = null;
            _indexBuffer?.Release();
            _indexBuffer = null;
            _vertsCapacity = 0;
            _indexCapacity = 0;
            _vertScratch = null;
        }

        private void BuildChunkGrass(Chunk chunk, float terrainMinY, float terrainYRange, bool heightMaskActive)
        {
            var mesh = chunk.Mesh;
            if (mesh == null)
            {
                return;
            }

            mesh.GetVertices(_meshVertList);
            mesh.GetTriangles(_meshTriList, 0);
            int vertCount = _meshVertList.Count;
            int indexCount = _meshTriList.Count;
            int triCount = indexCount / 3;
            if (triCount <= 0 || vertCount <= 0)
            {
                return;
            }

            EnsureScatterBuffers(vertCount, indexCount);

            // float4 per vertex (xyz used, w padding).
            for (int i = 0; i < vertCount; i++)
            {
                var v = _meshVertList[i];
                _vertScratch[i] = new Vector4(v.x, v.y, v.z, 0f);
            }

            _vertsBuffer.SetData(_vertScratch, 0, 0, vertCount);
            _indexBuffer.SetData(_meshTriList, 0, 0, indexCount);

            // One thread per blade: clamp so the dispatch never needs more than 65535 thread groups.
            int groundInstances = Mathf.Min(instancesPerChunk, 65535 * ScatterGroupSize);
            var matrixBuffer = new ComputeBuffer(groundInstances, 64) { name = $"GrassMatrices chunk {chunk.Coord}" };

            scatterCompute.SetBuffer(_scatterKernel, VerticesId, _vertsBuffer);
            scatterCompute.SetBuffer(_scatterKernel, TriangleIndicesId, _indexBuffer);
            scatterCompute.SetBuffer(_scatterKernel, MatricesId, matrixBuffer);
            scatterCompute.SetInt(TriangleCountId, triCount);
            scatterCompute.SetInt(InstanceCountId, groundInstances);
            scatterCompute.SetInt(ScatterSeedId, (int)scatterSeed ^ chunk.Coord.GetHashCode());
            scatterCompute.SetFloat(MinNormalYId, minNormalY);
            scatterCompute.SetInt(MaxSlopeAttemptsId, (int)maxSlopeAttempts);
            scatterCompute.SetFloat(WidthJitterId, widthJitter);
            scatterCompute.SetFloat(HeightJitterId, heightJitter);
            scatterCompute.SetFloat(BaseWidthId, baseWidth);
            scatterCompute.SetFloat(BaseHeightId, baseHeight);
            scatterCompute.SetFloat(SurfaceBiasId, surfaceBias);
            scatterCompute.SetFloat(EmbedAlongNormalId, embedAlongNormal);
            scatterCompute.SetFloat(EmbedJitterId, embedJitter);
            scatterCompute.SetFloat(SinkWorldYId, sinkWorldY);
            scatterCompute.SetFloat(SinkWorldYJitterId, sinkWorldYJitter);
            scatterCompute.SetFloat(ForceSinkAlongNormalId, forceSinkAlongNormal);

            scatterCompute.SetMatrix(LocalToWorldId, chunk.transform.localToWorldMatrix);
            scatterCompute.SetMatrix(WorldToLocalId, chunk.transform.worldToLocalMatrix);
            scatterCompute.SetFloat(UsePatchMaskId, usePatchMask ? 1f : 0f);
            scatterCompute.SetFloat(PatchWorldScaleId, patchWorldScale);
            scatterCompute.SetFloat(PatchCutoffId, patchCutoff);
            scatterCompute.SetFloat(PatchSoftnessId, patchSoftness);
            scatterCompute.SetFloat(PatchSeedOffXId, (scatterSeed % 919u) * 0.01917f);
            scatterCompute.SetFloat(PatchSeedOffZId, (scatterSeed / 919u % 731u) * 0.02351f);
            scatterCompute.SetFloat(UseClumpsId, useClumps ? 1f : 0f);
            scatterCompute.SetFloat(ClumpScaleId, Mathf.Max(0.01f, clumpScale));
            scatterCompute.SetFloat(ClumpRadiusId, Mathf.Max(0f, clumpRadius));
            scatterCompute.SetFloat(ClumpStrengthId, Mathf.Clamp01(clumpStrength));
            scatterCompute.SetFloat(ClumpJitterId, Mathf.Clamp01(clumpJitter));

            scatterCompute.SetFloat(UseHeightMaskId, heightMaskActive ? 1f : 0f);
            scatterCompute.SetFloat(TerrainMinYId, terrainMinY);
            scatterCompute.SetFloat(TerrainYRangeId, terrainYRange);
            scatterCompute.SetFloat(GrassHeightEnd01Id, grassMaxNormalizedHeight);
            scatterCompute.SetFloat(GrassHeightFade01Id, grassHeightFadeNormalized);

            var meshRenderer = chunk.GetComponent<MeshRenderer>();
            Bounds bounds = meshRenderer != null ? meshRenderer.bounds : new Bounds(chunk.transform.position, Vector3.one);
            float padding = Mathf.Max(baseWidth, baseHeight) * 2f;
            bounds.Expand(new Vector3(padding, padding, padding));

            var digBuf = BindDigSpheresForChunk(bounds, _scatterKernel);
            int groups = Mathf.CeilToInt(groundInstances / (float)ScatterGroupSize);
            scatterCompute.Dispatch(_scatterKernel, groups, 1, 1);
            digBuf?.Release();

            var mat = new Material(_mat)
            {
                name = $"Landscape Grass {chunk.Coord}",
                enableInstancing = true,
            };
            mat.SetBuffer(InstanceMatricesId, matrixBuffer);

            _building.Add(new ChunkDraw
            {
                chunk = chunk,
                matrixBuffer = matrixBuffer,
                material = mat,
                worldBounds = bounds,
                instanceCount = groundInstances,
            });
        }

        // --------------------------------------------------------------------
        // Drawing
        // --------------------------------------------------------------------

        private void DrawAll()
        {
            if (_draws.Count == 0 || _bladeMesh == null)
            {
                return;
            }

            var castSh = castShadows ? ShadowCastingMode.On : ShadowCastingMode.Off;

            // LOD: distance-cull / thin far chunks, frustum-cull off-screen ones so no draw call is issued for them.
            Camera cam = ResolveLodCamera();
            bool doLod = enableDistanceLod && cam != null;
            Vector3 camPos = default;
            bool useFrustum = false;
            float cullSq = 0f, fullSq = 0f, halfSq = 0f;
            if (doLod)
            {
                camPos = cam.transform.position;
                if (cullByFrustum)
                {
                    GeometryUtility.CalculateFrustumPlanes(cam, _frustumPlanes);
                    useFrustum = true;
                }

                cullSq = maxDrawDistance > 0f ? maxDrawDistance * maxDrawDistance : float.MaxValue;
                fullSq = lodFullDistance * lodFullDistance;
                halfSq = lodHalfDistance * lodHalfDistance;
            }

            // No camera yet (very first frame): drop to a low density rather than hitching the whole landscape.
            float actingFraction = enableDistanceLod && cam == null ? Mathf.Clamp01(fallbackDensityWhenNoCamera) : 1f;

            for (int i = 0; i < _draws.Count; i++)
            {
                var d = _draws[i];
                if (d.matrixBuffer == null || !d.matrixBuffer.IsValid())
                {
                    continue;
                }

                if (d.chunk == null || d.material == null)
                {
                    continue;
                }

                int drawCount = d.instanceCount;
                if (doLod)
                {
                    float distSq = d.worldBounds.SqrDistance(camPos);
                    if (distSq > cullSq || (useFrustum && !GeometryUtility.TestPlanesAABB(_frustumPlanes, d.worldBounds)))
                    {
                        continue;
                    }

                    if (distSq > halfSq)
                    {
                        drawCount = Mathf.Max(1, Mathf.RoundToInt(d.instanceCount * lodFarDensity));
                    }
                    else if (distSq > fullSq)
                    {
                        drawCount = Mathf.Max(1, d.instanceCount / 2);
                    }
                }
                else if (actingFraction < 1f)
                {
                    drawCount = Mathf.Max(1, Mathf.RoundToInt(d.instanceCount * actingFraction));
                }

                // Worldspace instanced procedural draw: the matrix buffer carries every blade, so this is one draw call per
                // chunk regardless of how dense the grass is.
                Graphics.DrawMeshInstancedProcedural(
                    _bladeMesh,
                    0,
                    d.material,
                    d.worldBounds,
                    drawCount,
                    null,
                    castSh,
                    receiveShadows,
                    gameObject.layer,
                    null,
                    LightProbeUsage.BlendProbes);
            }
        }

        /// <summary>
        /// Which camera grass distance is measured from: the explicit <see cref="lodCamera"/>, otherwise
        /// the Scene view camera while editing (with <see cref="useSceneViewCameraInEditor"/>), otherwise
        /// <see cref="Camera.main"/>.
        /// </summary>
        private Camera ResolveLodCamera()
        {
            if (lodCamera != null)
            {
                return lodCamera;
            }

#if UNITY_EDITOR
            var sceneView = UnityEditor.SceneView.lastActiveSceneView;
            if (useSceneViewCameraInEditor && !Application.isPlaying && sceneView != null && sceneView.camera != null)
            {
                return sceneView.camera;
            }
#endif

            return Camera.main;
        }

        // --------------------------------------------------------------------
        // Resources
        // --------------------------------------------------------------------

        private bool EnsureResources()
        {
            if (scatterCompute == null)
            {
                Debug.LogWarning("LandscapeGpuGrass: assign the GrassScatter compute shader.", this);
                return false;
            }

            _scatterKernel = scatterCompute.FindKernel("Scatter");
            _cullKernel = scatterCompute.FindKernel("CullDigSpheres");

            if (grassMaterial != null)
            {
                if (_ownsMaterial && _mat != null)
                {
                    SafeDestroy(_mat);
                }

                _mat = grassMaterial;
                _ownsMaterial = false;
            }
            else if (grassShader != null)
            {
                if (_mat == null || _mat.shader != grassShader)
                {
                    if (_ownsMaterial && _mat != null)
                    {
                        SafeDestroy(_mat);
                    }

                    _mat = new Material(grassShader) { name = "Landscape Grass (runtime)", enableInstancing = true };
                    _ownsMaterial = true;
                }
            }
            else
            {
                Debug.LogWarning("LandscapeGpuGrass: assign a Grass Material or Grass Shader.", this);
                return false;
            }

            _mat.enableInstancing = true;

            int rows = Mathf.Clamp(bladeRows, 3, 12);
            int vertCount = rows * 2;
            if (_bladeMesh == null || _bladeMesh.vertexCount != vertCount)
            {
                // Rebuilt whenever the row count changes so blade tweaks take effect.
                if (_bladeMesh != null)
                {
                    SafeDestroy(_bladeMesh);
                }

                _bladeMesh = BuildGrassBladeMesh(rows);
            }

            return true;
        }

        private void ReleaseDraws()
        {
            for (int i = 0; i < _draws.Count; i++)
            {
                _draws[i].matrixBuffer?.Release();
                _draws[i].matrixBuffer = null;
                if (_draws[i].material != null)
                {
                    SafeDestroy(_draws[i].material);
                }

                _draws[i].material = null;
            }

            _draws.Clear();
        }

        private static void SafeDestroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }

            if (Application.isPlaying)
            {
                Destroy(obj);
            }
            else
            {
                DestroyImmediate(obj);
            }
        }

        /// <summary>
        /// A single standing blade of <paramref name="rows"/> vertex pairs (2 * rows vertices), 1 m tall with its base at
        /// y = 0; uv.y is the height fraction. The width swells toward the middle and narrows to a thin tip.
        /// More rows = a smoother outline; fewer = a cheaper blade.
        /// </summary>
        private static Mesh BuildGrassBladeMesh(int rows)
        {
            rows = Mathf.Clamp(rows, 3, 12);
            var verts = new Vector3[rows * 2];
            var uvs = new Vector2[rows * 2];
            for (int r = 0; r < rows; r++)
            {
                float t = r / (float)(rows - 1);
                float half = (Mathf.Sin(t * Mathf.PI) * 0.42f + 0.08f * (1f - t) + 0.02f * t) * 0.5f;
                verts[r * 2] = new Vector3(-half, t, 0f);
                verts[r * 2 + 1] = new Vector3(half, t, 0f);
                uvs[r * 2] = new Vector2(0f, t);
                uvs[r * 2 + 1] = new Vector2(1f, t);
            }

            var tris = new int[(rows - 1) * 6];
            int ti = 0;
            for (int r = 0; r < rows - 1; r++)
            {
                int b = r * 2;
                tris[ti++] = b;
                tris[ti++] = b + 1;
                tris[ti++] = b + 2;
                tris[ti++] = b + 2;
                tris[ti++] = b + 1;
                tris[ti++] = b + 3;
            }

            var m = new Mesh { name = "GpuGrass Blade", vertices = verts, triangles = tris, uv = uvs };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
