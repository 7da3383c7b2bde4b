/*
 * Turns a GPU density field into chunk meshes for a grid of chunks centred on this object. For
 * each chunk, the density generator fills a shared points buffer and the "March" kernel appends
 * triangles to a shared append buffer. The triangle count is then copied out and read back, and
 * the triangles become an unindexed mesh plus an optional MeshCollider. A full build runs either
 * synchronously with blocking GetData or, when WebGlLandscapeSupport.ShouldSpreadGeneration holds,
 * through a coroutine queue that polls AsyncGPUReadback and handles one chunk at a time. Partial
 * edits go BeginEdit, then RebuildChunk or RebuildChunksIntersecting, then EndEdit, which raises
 * MeshReady. Chunks that produce no triangles are unregistered and destroyed or disabled, and
 * outside play mode all GPU buffers are released after every build or edit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltimateDestructibleLandscape
{
    /// <summary>
    /// One set of compute buffers serves every chunk, so only one chunk dispatch and readback can
    /// be in flight at a time.
    /// </summary>
    [AddComponentMenu("Ultimate Destructible Landscape/Marching Cubes Mesh Generator")]
    public sealed class MarchingCubesMeshGenerator : MonoBehaviour
    {
        public float BoundsSize => boundsSize;
        public int NumPointsPerAxis => numPointsPerAxis;
        /// <summary>Number of chunks along each axis of the world.</summary>
        public Vector3Int NumChunks => numChunks;
        public float IsoLevel => isoLevel;
        public bool GenerateColliders => generateColliders;
        public Material Material => material;
        public DensityGenerator Density => densityGenerator;

        /// <summary>
        /// RebuildChunksIntersecting returns early while this is false, so edits made before or
        /// during a full build are ignored.
        /// </summary>
        public bool IsGenerated => _chunkHolder != null && !_generationInProgress;
        public bool UsesAsyncBuild => UseAsyncReadback;
        /// <summary>
        /// Chosen on every call from the platform check rather than from a setting on this
        /// component.
        /// </summary>
        private static bool UseAsyncReadback => WebGlLandscapeSupport.ShouldSpreadGeneration;
        public IReadOnlyList<Chunk> ActiveChunks => _chunks;

        private const int ThreadGroupSize = 8;
        private const string ChunkHolderName = "Chunks";
        /// <summary>
        /// Thirty-six bytes: three Vector3 of three floats, matching the Triangle struct; it is
        /// both the append-buffer stride and the unit for the async readback byte length.
        /// </summary>
        private const int TriangleStrideBytes = sizeof(float) * 3 * 3;

        /// <summary>
        /// Fires after density compute for each chunk.
        /// </summary>
        public event Action<ComputeBuffer, int, float, Vector3, Vector3, float> DensityGenerated;

        /// <summary>Fires after mesh generation completes.</summary>
        public event Action MeshReady;

        /// <summary>True if the last MeshReady was a full world regenerate (not a partial rebuild).</summary>
        public bool LastMeshReadyWasFullRegen { get; private set; }

        /// <summary>
        /// Keeps at least one chunk per axis and a positive chunk size, which
        /// EnumerateChunkCoordsInDensityBounds divides by.
        /// </summary>
        private void OnValidate()
        {
            numChunks = Vector3Int.Max(numChunks, Vector3Int.one);
            boundsSize = Mathf.Max(0.01f, boundsSize);
        }

        /// <summary>
        /// Unity stops coroutines when the object is deactivated, so the build loop is stopped here
        /// in every case and OnEnable takes up what is still queued.
        /// </summary>
        private void OnDisable()
        {
            if (_asyncBuildRoutine != null)
            {
                StopCoroutine(_asyncBuildRoutine);
                _asyncBuildRoutine = null;
            }
        }

        private void OnEnable()
        {
            if (_asyncBuildQueue.Count > 0 || _asyncFullRegen)
                _asyncBuildRoutine = StartCoroutine(AsyncBuildLoop());
        }

        private void OnDestroy()
        {
            // Releases all four compute buffers; chunk objects are not touched here.
            ReleaseBuffers();
        }

        /// <summary>
        /// Only assigns references; nothing is rebuilt until Generate is called.
        /// </summary>
        public void Configure(DensityGenerator density, ComputeShader marchingCubes, Material chunkMaterial)
        {
            densityGenerator = density;
            marchingCubesShader = marchingCubes;
            material = chunkMaterial;
        }

        public void SetDensityGenerator(DensityGenerator density)
        {
            densityGenerator = density;
        }

        public void Generate()
        {
            // On the async path this returns at once, and IsGenerated stays false until the queue
            // drains and FinishGeneration runs.
            if (!ValidateReferences()) return;

            if (UseAsyncReadback)
            {
                StartAsyncGenerate();
                return;
            }

            GenerateImmediate();
        }

        private void GenerateImmediate()
        {
            if (!ValidateReferences()) return;

            _generationInProgress = true;
            EnsureBuffers();
            CreateChunkHolder();
            InitChunks();

            // Walks backwards because ReleaseEmptyChunk removes the empty chunk from _chunks;
            // removing index i never shifts the indices still to visit.
            for (int i = _chunks.Count - 1; i >= 0; i--)
            {
                if (!UpdateChunkMesh(_chunks[i]))
                    ReleaseEmptyChunk(_chunks[i]);
            }

            FinishGeneration();
        }

        private void FinishGeneration()
        {
            // Flushes pending transform changes into the physics scene before listeners react to
            // MeshReady.
            if (Application.isPlaying && generateColliders)
                Physics.SyncTransforms();

            // The flag is cleared before MeshReady fires, so handlers already see IsGenerated as
            // true.
            _generationInProgress = false;
            LastMeshReadyWasFullRegen = true;
            MeshReady?.Invoke();
            MaybeReleaseEditorBuffers();
        }

        public void Clear()
        {
            // The build loop is stopped first so it cannot touch chunks that are about to be
            // destroyed.
            if (_asyncBuildRoutine != null)
            {
                StopCoroutine(_asyncBuildRoutine);
                _asyncBuildRoutine = null;
            }
            _asyncBuildQueue.Clear();
            _asyncBuildQueued.Clear();
            _asyncFullRegen = false;
            _generationInProgress = false;

            for (int i = _chunks.Count - 1; i >= 0; i--)
            {
                if (_chunks[i] != null)
                    _chunks[i].DestroyOrDisable();
            }
            _chunks.Clear();
            _chunksByCoord.Clear();

            if (_chunkHolder != null)
            {
                // Destroy in play mode, DestroyImmediate in edit mode, where deferred Destroy is
                // not allowed.
                if (Application.isPlaying)
                    Destroy(_chunkHolder);
                else
                    DestroyImmediate(_chunkHolder);
                _chunkHolder = null;
            }

            // The next Generate or BeginEdit reallocates the buffers through EnsureBuffers.
            ReleaseBuffers();
        }

        /// <summary>
        /// Density space is this transform's local space; chunk centres and edit bounds are
        /// expressed in it.
        /// </summary>
        public Vector3 WorldToDensity(Vector3 worldPoint) => transform.InverseTransformPoint(worldPoint);

        public Vector3 DensityToWorld(Vector3 densityPoint) => transform.TransformPoint(densityPoint);

        /// <summary>
        /// Only the x component of lossyScale is used, so y and z scale factors never enter this
        /// value.
        /// </summary>
        public float DensityToWorldScale => transform.lossyScale.x;

        public Vector3 GetChunkDensityCentre(Vector3Int coord) => CentreFromCoord(coord);

        /// <summary>
        /// Allocates GPU buffers without clearing chunks. Use before rebuilding a few chunks only.
        /// </summary>
        public void BeginEdit()
        {
            // A no-op when the points buffer already matches the current numPointsPerAxis.
            EnsureBuffers();
        }

        public void EndEdit(bool syncColliders)
        {
            // Callers pass false when collider baking was deferred; they then bake through
            // BakeColliderDeferred.
            if (syncColliders && Application.isPlaying && generateColliders)
                Physics.SyncTransforms();

            LastMeshReadyWasFullRegen = false;
            MeshReady?.Invoke();
            // In edit mode the buffers are freed here, so every editor edit reallocates them.
            MaybeReleaseEditorBuffers();
        }

        /// <summary>Returns the existing chunk or creates a new one at the given coordinate.</summary>
        public Chunk GetOrCreateChunk(Vector3Int coord)
        {
            // Coordinates outside the grid give null, and callers skip them.
            if (coord.x < 0 || coord.y < 0 || coord.z < 0 ||
                coord.x >= numChunks.x || coord.y >= numChunks.y || coord.z >= numChunks.z)
                return null;

            if (_chunksByCoord.TryGetValue(coord, out Chunk existing) && existing != null)
                return existing;

            // The holder may be gone after Clear, so it is found or recreated before a chunk is
            // parented under it.
            CreateChunkHolder();
            return CreateChunk(coord);
        }

        public bool RebuildChunk(Chunk chunk, bool deferColliderBake = false)
        {
            // Uses the blocking readback path; when it returns false the chunk has been
            // unregistered and destroyed or disabled, so the caller's reference should not be
            // reused.
            if (chunk == null) return false;
            bool hasMesh = UpdateChunkMesh(chunk, deferColliderBake);
            if (!hasMesh)
                ReleaseEmptyChunk(chunk);
            return hasMesh;
        }

        /// <summary>Rebuilds every generated chunk whose local bounds intersect the dirty density region.</summary>
        public void RebuildChunksIntersecting(Bounds densityBounds, bool deferColliderBake = false)
        {
            if (!IsGenerated) return;

            BeginEdit();
            foreach (Vector3Int coord in EnumerateChunkCoordsInDensityBounds(densityBounds))
            {
                // The enumeration pads one chunk on each side; this cube test of side boundsSize
                // drops the padded coordinates that do not actually overlap the edit.
                Bounds chunkBounds = new Bounds(CentreFromCoord(coord), Vector3.one * boundsSize);
                if (!chunkBounds.Intersects(densityBounds)) continue;

                Chunk chunk = GetOrCreateChunk(coord);
                if (chunk == null) continue;
                RebuildChunk(chunk, deferColliderBake);
            }
            EndEdit(!deferColliderBake);
        }

        /// <summary>
        /// worldStart is the centre of chunk (0,0,0), so subtracting it and dividing by boundsSize
        /// gives fractional chunk indices. Example with 8 chunks of 32: worldStart.x = -112; bounds
        /// x from -100 to -90 give 0.375 and 0.6875, floor-1 = -1 and ceil+1 = 2, and the grid
        /// check keeps x 0..2.
        /// </summary>
        public IEnumerable<Vector3Int> EnumerateChunkCoordsInDensityBounds(Bounds densityBounds)
        {
            Vector3 worldStart = -(Vector3)numChunks * boundsSize / 2f + Vector3.one * boundsSize / 2f;
            Vector3 localMin = (densityBounds.min - worldStart) / boundsSize;
            Vector3 localMax = (densityBounds.max - worldStart) / boundsSize;

            Vector3Int minC = new Vector3Int(
                Mathf.FloorToInt(localMin.x) - 1,
                Mathf.FloorToInt(localMin.y) - 1,
                Mathf.FloorToInt(localMin.z) - 1);
            Vector3Int maxC = new Vector3Int(
                Mathf.CeilToInt(localMax.x) + 1,
                Mathf.CeilToInt(localMax.y) + 1,
                Mathf.CeilToInt(localMax.z) + 1);

            for (int x = minC.x; x <= maxC.x; x++)
            {
                if (x < 0 || x >= numChunks.x) continue;
                for (int y = minC.y; y <= maxC.y; y++)
                {
                    if (y < 0 || y >= numChunks.y) continue;
                    for (int z = minC.z; z <= maxC.z; z++)
                    {
                        if (z < 0 || z >= numChunks.z) continue;
                        yield return new Vector3Int(x, y, z);
                    }
                }
            }
        }

        /// <summary>
        /// Sets sharedMesh to null before reassigning, so the collider takes up the changed
        /// geometry even though the same Mesh object is reused. A chunk with no vertices is left
        /// with no collider mesh.
        /// </summary>
        public void BakeColliderDeferred(Chunk chunk)
        {
            if (chunk == null || !generateColliders) return;
            if (!chunk.TryGetComponent<MeshCollider>(out var collider)) return;

            Mesh mesh = chunk.Mesh;
            collider.sharedMesh = null;
            collider.convex = false;
            if (mesh != null && mesh.vertexCount > 0)
                collider.sharedMesh = mesh;
        }

        /// <summary>
        /// Stops at the first missing reference, logs it against this object and returns false.
        /// </summary>
        private bool ValidateReferences()
        {
            if (densityGenerator == null)
            {
                Debug.LogError("MarchingCubesMeshGenerator: no Density Generator assigned.", this);
                return false;
            }
            if (densityGenerator.densityShader == null)
            {
                Debug.LogError("MarchingCubesMeshGenerator: the Density Generator has no compute shader assigned.", this);
                return false;
            }
            if (marchingCubesShader == null)
            {
                Debug.LogError("MarchingCubesMeshGenerator: no Marching Cubes compute shader assigned.", this);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reuses Chunk components already under this object, inactive ones included, matched by
        /// Coord, so an editor rebuild keeps existing GameObjects. Every grid cell then gets a
        /// chunk and a fresh Setup.
        /// </summary>
        private void InitChunks()
        {
            _chunks.Clear();
            _chunksByCoord.Clear();

            var found = new List<Chunk>(GetComponentsInChildren<Chunk>(true));
            for (int x = 0; x < numChunks.x; x++)
            {
                for (int y = 0; y < numChunks.y; y++)
                {
                    for (int z = 0; z < numChunks.z; z++)
                    {
                        var coord = new Vector3Int(x, y, z);
                        Chunk chunk = null;
                        for (int i = 0; i < found.Count; i++)
                        {
                            if (found[i] != null && found[i].Coord == coord)
                            {
                                chunk = found[i];
                                // Removing the match means a second chunk with the same coord
                                // stays in found and is disposed of below.
                                found.RemoveAt(i);
                                break;
                            }
                        }

                        if (chunk == null)
                            chunk = CreateChunk(coord);
                        else
                            RegisterChunk(chunk);

                        chunk.Setup(material, generateColliders);
                    }
                }
            }

            // Leftovers are duplicates or chunks whose coord lies outside the current grid.
            for (int i = 0; i < found.Count; i++)
            {
                if (found[i] != null)
                    found[i].DestroyOrDisable();
            }
        }

        /// <summary>
        /// Requires _chunkHolder to exist. The identity local transform puts the mesh vertices in
        /// this component's local space, the same space as WorldToDensity.
        /// </summary>
        private Chunk CreateChunk(Vector3Int coord)
        {
            var go = new GameObject(string.Format("Chunk ({0}, {1}, {2})", coord.x, coord.y, coord.z));
            go.transform.SetParent(_chunkHolder.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;

            var chunk = go.AddComponent<Chunk>();
            chunk.Coord = coord;
            chunk.Setup(material, generateColliders);
            RegisterChunk(chunk);
            return chunk;
        }

        private void RegisterChunk(Chunk chunk)
        {
            // Duplicate coords are ignored, which keeps _chunks and _chunksByCoord in step; the
            // first chunk registered for a coord wins.
            if (!_chunksByCoord.ContainsKey(chunk.Coord))
            {
                _chunksByCoord.Add(chunk.Coord, chunk);
                _chunks.Add(chunk);
            }
        }

        private void ReleaseEmptyChunk(Chunk chunk)
        {
            if (chunk == null) return;
            _chunksByCoord.Remove(chunk.Coord);
            _chunks.Remove(chunk);
            chunk.DestroyOrDisable();
        }

        /// <summary>
        /// Synchronous path: CopyCount writes the append counter, the number of triangles the
        /// kernel appended, into _triCountBuffer, and GetData blocks until the GPU has finished.
        /// </summary>
        private bool UpdateChunkMesh(Chunk chunk, bool deferColliderBake = false)
        {
            EnsureBuffers();
            // Without deferral the collider is detached now; with deferral it keeps its old mesh
            // until BakeColliderDeferred runs.
            MeshCollider collider = PrepareColliderForRebuild(chunk, deferColliderBake);

            DispatchChunkCompute(chunk);

            ComputeBuffer.CopyCount(_triangleBuffer, _triCountBuffer, 0);
            int[] triCount = new int[1];
            _triCountBuffer.GetData(triCount);
            int numTris = triCount[0];
            if (numTris <= 0)
                return ApplyChunkMesh(chunk, null, 0, collider, deferColliderBake);

            Triangle[] tris = new Triangle[numTris];
            _triangleBuffer.GetData(tris, 0, 0, numTris);

            return ApplyChunkMesh(chunk, tris, numTris, collider, deferColliderBake);
        }

        private MeshCollider PrepareColliderForRebuild(Chunk chunk, bool deferColliderBake)
        {
            MeshCollider collider = null;
            if (generateColliders &&
                chunk.TryGetComponent(out collider) &&
                !deferColliderBake)
                collider.sharedMesh = null;
            return collider;
        }

        private void DispatchChunkCompute(Chunk chunk)
        {
            // Example with the defaults: 30 points give 29 voxels, and ceil(29/8) = 4 groups per
            // axis, so 32 threads per axis. Spacing is 32/29, about 1.103.
            int numVoxelsPerAxis = numPointsPerAxis - 1;
            int numThreadsPerAxis = Mathf.CeilToInt(numVoxelsPerAxis / (float)ThreadGroupSize);
            float pointSpacing = boundsSize / numVoxelsPerAxis;
            Vector3 centre = CentreFromCoord(chunk.Coord);
            Vector3 worldBounds = (Vector3)numChunks * boundsSize;

            densityGenerator.Generate(
                _pointsBuffer,
                numPointsPerAxis,
                boundsSize,
                worldBounds,
                centre,
                offset,
                pointSpacing);

            // Raised after the density fill and before March reads _pointsBuffer, so handlers see
            // the buffer in that window.
            DensityGenerated?.Invoke(_pointsBuffer, numPointsPerAxis, boundsSize, centre, offset, pointSpacing);

            int kernel = marchingCubesShader.FindKernel("March");
            // The append buffer is shared across chunks, so its counter must be reset for each
            // dispatch or triangles would pile up.
            _triangleBuffer.SetCounterValue(0);
            marchingCubesShader.SetBuffer(kernel, "points", _pointsBuffer);
            marchingCubesShader.SetBuffer(kernel, "triangles", _triangleBuffer);
            marchingCubesShader.SetBuffer(kernel, "_triangulationBuffer", _triangulationBuffer);
            marchingCubesShader.SetInt("numPointsPerAxis", numPointsPerAxis);
            marchingCubesShader.SetFloat("isoLevel", isoLevel);
            marchingCubesShader.Dispatch(kernel, numThreadsPerAxis, numThreadsPerAxis, numThreadsPerAxis);
        }

        /// <summary>
        /// Every triangle gets three vertices of its own, with index equal to position; for
        /// example, 2 triangles give 6 vertices and indices 0 to 5. Since no vertex is shared,
        /// RecalculateNormals gives each face flat normals.
        /// </summary>
        private bool ApplyChunkMesh(Chunk chunk, Triangle[] tris, int numTris, MeshCollider collider, bool deferColliderBake)
        {
            Mesh mesh = chunk.Mesh;
            mesh.Clear();

            // An empty result clears the mesh, detaches the collider even when baking is deferred,
            // and returns false so the caller releases the chunk.
            if (numTris <= 0 || tris == null)
            {
                if (collider != null)
                {
                    collider.sharedMesh = null;
                    collider.convex = false;
                }
                return false;
            }

            var vertices = new Vector3[numTris * 3];
            var meshTriangles = new int[numTris * 3];
            for (int i = 0; i < numTris; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    meshTriangles[i * 3 + j] = i * 3 + j;
                    vertices[i * 3 + j] = tris[i][j];
                }
            }

            mesh.vertices = vertices;
            mesh.triangles = meshTriangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            if (collider != null && !deferColliderBake)
            {
                // Nulling first makes reassigning the same Mesh object count as a change.
                collider.sharedMesh = null;
                collider.convex = false;
                collider.sharedMesh = mesh;
            }
            return true;
        }

        private void StartAsyncGenerate()
        {
            // A running loop is stopped so two loops never drive the shared buffers at once.
            if (_asyncBuildRoutine != null)
            {
                StopCoroutine(_asyncBuildRoutine);
                _asyncBuildRoutine = null;
            }

            _generationInProgress = true;
            EnsureBuffers();
            CreateChunkHolder();
            InitChunks();
            _asyncBuildQueue.Clear();
            _asyncBuildQueued.Clear();
            // Queues every grid chunk once, in InitChunks' x, y, z order.
            for (int i = 0; i < _chunks.Count; i++)
            {
                Vector3Int coord = _chunks[i].Coord;
                if (_asyncBuildQueued.Add(coord))
                    _asyncBuildQueue.Add(coord);
            }
            // Makes the loop end in FinishGeneration instead of a partial MeshReady.
            _asyncFullRegen = true;
            _asyncBuildRoutine = StartCoroutine(AsyncBuildLoop());
        }

        /// <summary>Queues a dirty chunk for async mesh rebuild (editor — safe without StartCoroutine).</summary>
        public void EnqueueChunkBuild(Vector3Int coord)
        {
            if (coord.x < 0 || coord.y < 0 || coord.z < 0 ||
                coord.x >= numChunks.x || coord.y >= numChunks.y || coord.z >= numChunks.z)
                return;

            // The HashSet stops a coordinate already waiting from being queued twice.
            if (_asyncBuildQueued.Add(coord))
                _asyncBuildQueue.Add(coord);

            // Outside play mode no loop is started, so the coordinate waits; StartAsyncGenerate
            // clears the queue.
            if (Application.isPlaying && _asyncBuildRoutine == null)
                _asyncBuildRoutine = StartCoroutine(AsyncBuildLoop());
        }

        /// <summary>
        /// Takes coordinates first in, first out, and awaits each chunk's build before the next, so
        /// the shared buffers are never used by two chunks at once. Coordinates queued while it
        /// runs are handled in the same pass.
        /// </summary>
        private IEnumerator AsyncBuildLoop()
        {
            while (_asyncBuildQueue.Count > 0)
            {
                Vector3Int coord = _asyncBuildQueue[0];
                _asyncBuildQueue.RemoveAt(0);
                // Taken out of the set before building, so an edit during this build can queue the
                // chunk again.
                _asyncBuildQueued.Remove(coord);

                Chunk chunk = GetOrCreateChunk(coord);
                if (chunk != null)
                    yield return BuildChunkAsync(chunk);
            }

            _asyncBuildRoutine = null;

            if (_asyncFullRegen)
            {
                _asyncFullRegen = false;
                FinishGeneration();
            }
            else
            {
                // Same notification as EndEdit, but the editor buffers are not released here.
                if (Application.isPlaying && generateColliders)
                    Physics.SyncTransforms();
                LastMeshReadyWasFullRegen = false;
                MeshReady?.Invoke();
            }
        }

        /// <summary>
        /// Mirrors UpdateChunkMesh but polls AsyncGPUReadback once per frame. It reads the count
        /// first, then only the bytes that hold triangles; a readback error is treated like an
        /// empty chunk.
        /// </summary>
        private IEnumerator BuildChunkAsync(Chunk chunk)
        {
            EnsureBuffers();
            // The collider keeps the old mesh while the readbacks are polled; ApplyChunkMesh swaps it.
            MeshCollider collider = PrepareColliderForRebuild(chunk, true);

            DispatchChunkCompute(chunk);
            ComputeBuffer.CopyCount(_triangleBuffer, _triCountBuffer, 0);
            AsyncGPUReadbackRequest countRequest = AsyncGPUReadback.Request(_triCountBuffer);
            while (!countRequest.done)
                yield return null;

            if (countRequest.hasError)
            {
                ApplyChunkMesh(chunk, null, 0, collider, false);
                ReleaseEmptyChunk(chunk);
                yield break;
            }

            int numTris = countRequest.GetData<int>()[0];
            if (numTris <= 0)
            {
                ApplyChunkMesh(chunk, null, 0, collider, false);
                ReleaseEmptyChunk(chunk);
                yield break;
            }

            // Example: 100 triangles request 3600 bytes from offset 0.
            AsyncGPUReadbackRequest triRequest = AsyncGPUReadback.Request(_triangleBuffer, numTris * TriangleStrideBytes, 0);
            while (!triRequest.done)
                yield return null;

            if (triRequest.hasError)
            {
                ApplyChunkMesh(chunk, null, 0, collider, false);
                ReleaseEmptyChunk(chunk);
                yield break;
            }

            // Reads the bytes as 36-byte Triangle structs, matching TriangleStrideBytes.
            Triangle[] tris = triRequest.GetData<Triangle>().ToArray();
            if (!ApplyChunkMesh(chunk, tris, numTris, collider, false))
                ReleaseEmptyChunk(chunk);
        }

        /// <summary>
        /// Centres the grid on the origin of density space. With 8 chunks of 32, coord 0 gives -128
        /// + 0 + 16 = -112 and coord 7 gives -128 + 224 + 16 = 112.
        /// </summary>
        private Vector3 CentreFromCoord(Vector3Int coord)
        {
            return -(Vector3)numChunks * boundsSize / 2f
                   + (Vector3)coord * boundsSize
                   + Vector3.one * boundsSize / 2f;
        }

        private void CreateChunkHolder()
        {
            if (_chunkHolder != null) return;

            // Reuses an existing child named "Chunks", so repeated editor builds do not pile up
            // holders; the transform is forced to identity either way.
            var existing = transform.Find(ChunkHolderName);
            if (existing != null)
                _chunkHolder = existing.gameObject;
            else
            {
                _chunkHolder = new GameObject(ChunkHolderName);
                _chunkHolder.transform.SetParent(transform, false);
            }
            _chunkHolder.transform.localPosition = Vector3.zero;
            _chunkHolder.transform.localRotation = Quaternion.identity;
            _chunkHolder.transform.localScale = Vector3.one;
        }

        /// <summary>
        /// Checks the points buffer only.
        /// </summary>
        public bool BuffersReady => _pointsBuffer != null && _pointsBuffer.IsValid();

        private void EnsureBuffers()
        {
            int numPoints = numPointsPerAxis * numPointsPerAxis * numPointsPerAxis;
            int numVoxelsPerAxis = numPointsPerAxis - 1;
            int numVoxels = numVoxelsPerAxis * numVoxelsPerAxis * numVoxelsPerAxis;
            // Marching cubes makes at most five triangles per voxel. With 30 points that is 27000
            // points, 24389 voxels and room for 121945 triangles, about 4.39 MB at 36 bytes each.
            int maxTriangleCount = numVoxels * 5;

            // The three mesh buffers are reallocated together whenever the resolution changes the
            // point count.
            if (_pointsBuffer == null || numPoints != _pointsBuffer.count)
            {
                ReleaseMeshBuffers();

                _triangleBuffer = new ComputeBuffer(maxTriangleCount, TriangleStrideBytes, ComputeBufferType.Append);
                _pointsBuffer = new ComputeBuffer(numPoints, sizeof(float) * 4, ComputeBufferType.Structured);
                // Created as IndirectArguments because it serves as the CopyCount destination for
                // a single int.
                _triCountBuffer = new ComputeBuffer(1, sizeof(int), ComputeBufferType.IndirectArguments);
            }

            // The triangulation table does not depend on resolution, so it is uploaded once and
            // survives a resize.
            if (_triangulationBuffer == null)
            {
                int[] triangulation = MarchTables.Triangulation;
                _triangulationBuffer = new ComputeBuffer(triangulation.Length, sizeof(int), ComputeBufferType.Structured);
                _triangulationBuffer.SetData(triangulation);
            }
        }

        private void MaybeReleaseEditorBuffers()
        {
            // In edit mode, GPU buffers are not kept between editor operations.
            if (!Application.isPlaying)
                ReleaseBuffers();
        }

        /// <summary>
        /// Kept apart from ReleaseBuffers so a resize frees the size-dependent buffers but keeps
        /// the triangulation table.
        /// </summary>
        private void ReleaseMeshBuffers()
        {
            _triangleBuffer?.Release();
            _pointsBuffer?.Release();
            _triCountBuffer?.Release();
            _triangleBuffer = null;
            _pointsBuffer = null;
            _triCountBuffer = null;
        }

        private void ReleaseBuffers()
        {
            ReleaseMeshBuffers();
            _triangulationBuffer?.Release();
            _triangulationBuffer = null;
        }

        [Tooltip("Draw a wireframe box around every chunk in the Scene view (a debugging aid).\nON: shows the chunk grid.\nOFF: no gizmo (normal).")]
        [SerializeField]
        private bool showBoundsGizmo;

        [Tooltip("Colour of the chunk wireframe gizmo (only used when Show Bounds Gizmo is on).")]
        [SerializeField]
        private Color boundsGizmoColor = new Color(1f, 1f, 1f, 0.25f);
        /// <summary>
        /// Draws every grid cell, including cells whose chunk was released as empty. Centres are
        /// moved to world space, but the cube is axis-aligned and sized in unscaled world units.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (!showBoundsGizmo) return;

            Gizmos.color = boundsGizmoColor;
            var chunkSize = Vector3.one * boundsSize;
            for (int x = 0; x < numChunks.x; x++)
            {
                for (int y = 0; y < numChunks.y; y++)
                {
                    for (int z = 0; z < numChunks.z; z++)
                    {
                        var coord = new Vector3Int(x, y, z);
                        Gizmos.DrawWireCube(transform.TransformPoint(CentreFromCoord(coord)), chunkSize);
                    }
                }
            }
        }

        [Tooltip("Where the terrain shape comes from (usually a Noise Density Generator). Swap it to drive the landscape from your own density source.")]
        [SerializeField]
        private DensityGenerator densityGenerator;

        [Tooltip("The Marching Cubes compute shader that turns the density field into meshes. Wired automatically; use Repair References if it is missing.")]
        [SerializeField]
        private ComputeShader marchingCubesShader;

        [Tooltip("Material every terrain chunk is drawn with. Usually managed from the Coloring section.")]
        [SerializeField]
        private Material material;

        [Tooltip("How many chunks the world is split into along each axis. Total world size = Num Chunks × Bounds Size.\nHigher = a larger world (and more to generate).\nLower = a smaller, cheaper world.")]
        [SerializeField]
        private Vector3Int numChunks = new Vector3Int(8, 8, 8);

        [Tooltip("World size of a single chunk, in metres. Scales the whole landscape.\nHigher = each chunk (and the overall terrain) is bigger.\nLower = a smaller, more compact terrain.")]
        [SerializeField]
        private float boundsSize = 32;

        /// <summary>
        /// At 2 each chunk has a single voxel per axis; buffer memory grows with the cube of this
        /// value.
        /// </summary>
        [Tooltip("Mesh detail: how many sample points fit across one chunk.\nHigher = finer, smoother terrain — but slower to build and heavier on memory.\nLower = chunkier, faster terrain.")]
        [Range(2, 100)]
        [SerializeField]
        private int numPointsPerAxis = 30;

        [Tooltip("The cut-off that decides solid ground from empty air.\nHigher = thins the terrain away (more open space, smaller hills).\nLower = fills more in (more solid rock). 0 is a good default.")]
        [SerializeField]
        private float isoLevel;

        [Tooltip("Shifts where the terrain is sampled from the noise. Move it to slide the landscape to a different part of the pattern without changing the seed.")]
        [SerializeField]
        private Vector3 offset = Vector3.zero;

        [Tooltip("Build mesh colliders so the terrain is solid for physics and raycasts.\nON: required for walking on it and for digging tools (keep this on).\nOFF: purely visual terrain with no collision.")]
        [SerializeField]
        private bool generateColliders = true;

        /// <summary>
        /// Parent of every chunk object; its being non-null is half of the IsGenerated test.
        /// </summary>
        private GameObject _chunkHolder;
        /// <summary>
        /// The list and the dictionary are kept in step by RegisterChunk and ReleaseEmptyChunk.
        /// </summary>
        private readonly List<Chunk> _chunks = new List<Chunk>();
        private readonly Dictionary<Vector3Int, Chunk> _chunksByCoord = new Dictionary<Vector3Int, Chunk>();

        /// <summary>
        /// These compute buffers are shared by every chunk and rebuilt by EnsureBuffers.
        /// </summary>
        private ComputeBuffer _triangleBuffer;
        private ComputeBuffer _pointsBuffer;
        private ComputeBuffer _triCountBuffer;
        private ComputeBuffer _triangulationBuffer;

        /// <summary>
        /// Set for the whole of a full build, immediate or async, and cleared by FinishGeneration
        /// or Clear.
        /// </summary>
        private bool _generationInProgress;
        private Coroutine _asyncBuildRoutine;
        private bool _asyncFullRegen;
        /// <summary>
        /// The list sets build order; the set mirrors it for constant-time duplicate checks.
        /// </summary>
        private readonly List<Vector3Int> _asyncBuildQueue = new List<Vector3Int>();
        private readonly HashSet<Vector3Int> _asyncBuildQueued = new HashSet<Vector3Int>();

        /// <summary>
        /// Must stay three Vector3 back to back, 36 bytes, to match TriangleStrideBytes and the
        /// readback layout; any index other than 0 or 1 returns C.
        /// </summary>
        private struct Triangle
        {
            public Vector3 A;
            public Vector3 B;
            public Vector3 C;

            public Vector3 this[int i] => i switch
            {
                0 => A,
                1 => B,
                _ => C
            };
        }
    }
}
