using System.Collections.Generic;
using UnityEngine;

namespace UltimateDestructibleLandscape
{
    /// <summary>
    /// Holds the baked operations (caves) and the dynamic ones (digs, in order) and applies both,
    /// baked first, to every chunk's density right after it is generated. Runs in edit mode too, so
    /// editor builds (cave baking) include the operations.
    /// </summary>
    [ExecuteAlways]
    [RequireComponent(typeof(MarchingCubesMeshGenerator))]
    [AddComponentMenu("Ultimate Destructible Landscape/Landscape Deformer")]
    public sealed class LandscapeDeformer : MonoBehaviour
    {
        private const int ThreadGroupSize = 8;

        [Tooltip("The Landscape Deform compute shader that applies digs and fills to the density. Wired automatically; use Repair References if it is missing.")]
        [SerializeField]
        private ComputeShader deformShader;

        private readonly List<LandscapeDeformOperation> _operations = new List<LandscapeDeformOperation>();
        private readonly List<LandscapeDeformOperation> _bakedOperations = new List<LandscapeDeformOperation>();
        private readonly List<GpuOperation> _chunkOperations = new List<GpuOperation>();
        /// <summary>Async path: reached chunks not yet handed to the generator's build queue.</summary>
        private readonly List<Vector3Int> _pendingCoords = new List<Vector3Int>();
        /// <summary>Async path: chunks were handed to the build queue and its MeshReady has not come yet.</summary>
        private bool _awaitingMeshReady;
        private MarchingCubesMeshGenerator _generator;

        /// <summary>Raised when the dynamic operations change.</summary>
        public event System.Action Changed;

        public IReadOnlyList<LandscapeDeformOperation> Operations => _operations;
        public int OperationCount => _operations.Count;
        public IReadOnlyList<LandscapeDeformOperation> BakedOperations => _bakedOperations;

        /// <summary>True while chunks reached by an edit still wait for their async rebuild.</summary>
        public bool HasPendingMeshRebuilds => _pendingCoords.Count > 0 || _awaitingMeshReady;

        private MarchingCubesMeshGenerator Generator
        {
            get
            {
                if (_generator == null)
                {
                    _generator = GetComponent<MarchingCubesMeshGenerator>();
                }
                return _generator;
            }
        }

        private void OnEnable()
        {
            Generator.DensityGenerated += OnDensityGenerated;
            Generator.MeshReady += OnMeshReady;
        }

        private void OnDisable()
        {
            Generator.DensityGenerated -= OnDensityGenerated;
            Generator.MeshReady -= OnMeshReady;
        }

        private void OnMeshReady()
        {
            _awaitingMeshReady = false;
        }

        private void Update()
        {
            // Feeds the generator's async queue a few chunks per frame; its build loop raises
            // MeshReady once the queue has drained.
            int count = Mathf.Min(_pendingCoords.Count, WebGlLandscapeSupport.ChunkRebuildsPerFrame);
            for (int i = 0; i < count; i++)
            {
                _awaitingMeshReady = true;
                Generator.EnqueueChunkBuild(_pendingCoords[i]);
            }
            _pendingCoords.RemoveRange(0, count);
        }

        /// <summary>Appends a dynamic operation and rebuilds the chunks it reaches.</summary>
        public void AddOperation(LandscapeDeformOperation op)
        {
            _operations.Add(op);
            Changed?.Invoke();
            RebuildReachedChunks(new[] { op });
        }

        /// <summary>Replaces the dynamic operations; the caller regenerates.</summary>
        public void LoadOperations(IEnumerable<LandscapeDeformOperation> ops)
        {
            _operations.Clear();
            _operations.AddRange(ops);
            Changed?.Invoke();
        }

        /// <summary>Removes every dynamic operation and rebuilds the chunks they reached.</summary>
        public void ClearOperations()
        {
            LandscapeDeformOperation[] old = _operations.ToArray();
            _operations.Clear();
            Changed?.Invoke();
            RebuildReachedChunks(old);
        }

        /// <summary>Replaces the baked operations (null clears them), regenerating the world when asked.</summary>
        public void SetBakedOperations(IEnumerable<LandscapeDeformOperation> ops, bool regenerate)
        {
            _bakedOperations.Clear();
            if (ops != null)
            {
                _bakedOperations.AddRange(ops);
            }
            if (regenerate)
            {
                Generator.Generate();
            }
        }

        private Bounds DensityBounds(LandscapeDeformOperation op)
        {
            return new Bounds(Generator.WorldToDensity(op.Center), op.WorldBounds.size / Generator.DensityToWorldScale);
        }

        /// <summary>
        /// Rebuilds each chunk cell any of the operations reaches once, creating it where it is
        /// missing; the async path queues the cells instead.
        /// </summary>
        private void RebuildReachedChunks(IReadOnlyList<LandscapeDeformOperation> ops)
        {
            MarchingCubesMeshGenerator gen = Generator;
            var coords = new HashSet<Vector3Int>();
            for (int i = 0; i < ops.Count; i++)
            {
                Bounds bounds = DensityBounds(ops[i]);
                foreach (Vector3Int coord in gen.EnumerateChunkCoordsInDensityBounds(bounds))
                {
                    if (new Bounds(gen.GetChunkDensityCentre(coord), Vector3.one * gen.BoundsSize).Intersects(bounds))
                    {
                        coords.Add(coord);
                    }
                }
            }

            if (gen.UsesAsyncBuild)
            {
                foreach (Vector3Int coord in coords)
                {
                    if (!_pendingCoords.Contains(coord))
                    {
                        _pendingCoords.Add(coord);
                    }
                }
                return;
            }

            if (!gen.IsGenerated || coords.Count == 0)
            {
                return;
            }
            gen.BeginEdit();
            foreach (Vector3Int coord in coords)
            {
                gen.RebuildChunk(gen.GetOrCreateChunk(coord));
            }
            gen.EndEdit(true);
        }

        private void OnDensityGenerated(ComputeBuffer points, int numPointsPerAxis, float boundsSize, Vector3 centre, Vector3 offset, float spacing)
        {
            var chunkBounds = new Bounds(centre, Vector3.one * boundsSize);
            _chunkOperations.Clear();
            CollectReaching(_bakedOperations, chunkBounds);
            CollectReaching(_operations, chunkBounds);
            if (_chunkOperations.Count == 0)
            {
                return;
            }
            if (deformShader == null)
            {
                Debug.LogError("LandscapeDeformer: no Landscape Deform compute shader assigned.", this);
                return;
            }

            var opBuffer = new ComputeBuffer(_chunkOperations.Count, GpuOperation.Stride);
            opBuffer.SetData(_chunkOperations);
            int kernel = deformShader.FindKernel("Deform");
            deformShader.SetBuffer(kernel, "points", points);
            deformShader.SetBuffer(kernel, "operations", opBuffer);
            deformShader.SetInt("numOperations", _chunkOperations.Count);
            deformShader.SetInt("numPointsPerAxis", numPointsPerAxis);
            deformShader.SetFloat("isoLevel", Generator.IsoLevel);
            int groups = Mathf.CeilToInt(numPointsPerAxis / (float)ThreadGroupSize);
            deformShader.Dispatch(kernel, groups, groups, groups);
            opBuffer.Release();
        }

        /// <summary>Adds the operations whose reach overlaps the chunk, converted to density space.</summary>
        private void CollectReaching(List<LandscapeDeformOperation> ops, Bounds chunkBounds)
        {
            float scale = Generator.DensityToWorldScale;
            for (int i = 0; i < ops.Count; i++)
            {
                LandscapeDeformOperation op = ops[i];
                if (!DensityBounds(op).Intersects(chunkBounds))
                {
                    continue;
                }
                _chunkOperations.Add(new GpuOperation
                {
                    Centre = Generator.WorldToDensity(op.Center),
                    Radius = op.Radius / scale,
                    BlendMargin = op.BlendMargin / scale,
                    NoiseAmplitude = op.NoiseAmplitude / scale,
                    NoiseFrequency = op.NoiseScale > 0f ? scale / op.NoiseScale : 0f,
                    Strength = op.Strength,
                    Sign = op.IsFill ? 1f : -1f
                });
            }
        }

        /// <summary>Matches the DeformOp struct in LandscapeDeform.compute.</summary>
        private struct GpuOperation
        {
            public const int Stride = sizeof(float) * 9;

            public Vector3 Centre;
            public float Radius;
            public float BlendMargin;
            public float NoiseAmplitude;
            public float NoiseFrequency;
            public float Strength;
            public float Sign;
        }
    }
}
