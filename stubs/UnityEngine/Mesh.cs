// Stand-in for Unity's engine: meshes, their renderers and colliders, and a physics scene whose raycasts really
// intersect rays with the triangles every enabled MeshCollider baked (front faces only, as Unity's default; this
// project has no trigger colliders).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        internal Vector3[] _vertices = new Vector3[0];
        internal int[] _triangles = new int[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                if (indexFormat == IndexFormat.UInt16 && value.Length > 65535)
                {
                    Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices.");
                    return;
                }
                _vertices = (Vector3[])value.Clone();
            }
        }

        /// <summary>Setting the triangles recalculates the bounds, as in Unity.</summary>
        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            set
            {
                // This stub throws an ArgumentException on an index out of range, whereas Unity
                // logs an error and leaves the triangles unchanged. It also accepts a length that
                // is not a multiple of three, which Unity rejects with a logged error; here any
                // leftover one or two indices are skipped by the three-at-a-time loops.
                foreach (int index in value)
                {
                    if (index < 0 || index >= _vertices.Length) throw new ArgumentException("Mesh.triangles: some indices are referencing out of bounds vertices.");
                }
                _triangles = (int[])value.Clone();
                RecalculateBounds();
            }
        }

        public Vector2[] uv
        {
            get => (Vector2[])_uv.Clone();
            // Any length is accepted here, whereas Unity logs an error and ignores an array whose
            // length differs from the vertex count.
            set => _uv = (Vector2[])value.Clone();
        }

        public Vector3[] normals => (Vector3[])_normals.Clone();

        public void Clear()
        {
            _vertices = new Vector3[0];
            _triangles = new int[0];
            _normals = new Vector3[0];
            _uv = new Vector2[0];
            bounds = default;
        }

        /// <summary>Area-weighted face normals averaged per vertex; unshared vertices get flat face normals.</summary>
        public void RecalculateNormals()
        {
            var normals = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                normals[a] += face;
                normals[b] += face;
                normals[c] += face;
            }
            for (int i = 0; i < normals.Length; i++)
            {
                normals[i] = normals[i].normalized;
            }
            _normals = normals;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }

        /// <summary>
        /// The submesh argument is ignored and the length of the one index list is returned,
        /// whereas Unity counts only that submesh's indices and reports an error for a submesh
        /// index out of range.
        /// </summary>
        public uint GetIndexCount(int submesh) => (uint)_triangles.Length;

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(_vertices);
        }

        public void GetTriangles(List<int> triangles, int submesh)
        {
            triangles.Clear();
            triangles.AddRange(_triangles);
        }

        /// <summary>Stand-in only: the world-space box around a local box under a transform.</summary>
        internal static Bounds ToWorld(Bounds local, Matrix4x4 localToWorld)
        {
            var b = new Bounds(localToWorld.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                b.Encapsulate(localToWorld.MultiplyPoint3x4(corner));
            }
            return b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }

        /// <summary>The world-space box around the mesh this renderer draws.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = this is SkinnedMeshRenderer skinned ? skinned.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : Mesh.ToWorld(mesh.bounds, transform.localToWorldMatrix);
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class MeshCollider : Collider
    {
        private Mesh _sharedMesh;
        internal Vector3[] _bakedVertices = new Vector3[0];
        internal int[] _bakedTriangles = new int[0];
        internal Bounds _bakedBounds;

        /// <summary>
        /// The shape is baked on assignment, as in Unity: later changes to the Mesh reach the collider only when
        /// it is assigned again. The Mesh replaces its arrays on every set, so keeping them is enough.
        /// </summary>
        public Mesh sharedMesh
        {
            get => _sharedMesh;
            set
            {
                _sharedMesh = value;
                if (value == null) return;
                _bakedVertices = value._vertices;
                _bakedTriangles = value._triangles;
                _bakedBounds = value.bounds;
            }
        }
        /// <summary>
        /// Nothing in this stub reads this flag: raycasts test the baked triangles either way,
        /// whereas Unity tests a convex collider against its convex hull.
        /// </summary>
        public bool convex { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;

        /// <summary>Colliders are read from their transforms at query time, so there is nothing left to sync.</summary>
        public static void SyncTransforms()
        {
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The nearest hit along the ray.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit hit in CastAll(origin, direction, maxDistance, layerMask))
            {
                if (!found || hit.distance < hitInfo.distance) hitInfo = hit;
                found = true;
            }
            return found;
        }

        /// <summary>One hit per collider, in no promised order; returns how many were stored.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (RaycastHit hit in CastAll(origin, direction, maxDistance, layerMask))
            {
                if (count == results.Length) break;
                results[count++] = hit;
            }
            return count;
        }

        private static IEnumerable<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            Vector3 dir = direction.normalized;
            foreach (GameObject go in UnityHost.SceneObjects.ToArray())
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (MeshCollider collider in go.GetComponents<MeshCollider>())
                {
                    if (!collider.enabled || collider.sharedMesh == null) continue;
                    if (IntersectCollider(collider, origin, dir, maxDistance, out RaycastHit hit)) yield return hit;
                }
            }
        }

        /// <summary>
        /// Works in the collider's local space, where the ray is origin' + dir' t with the same t as in world
        /// space: the local box is tested first, then every front-facing triangle.
        /// </summary>
        private static bool IntersectCollider(MeshCollider collider, Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Matrix4x4 toWorld = collider.transform.localToWorldMatrix;
            Matrix4x4 toLocal = toWorld.inverse;
            Vector3 o = toLocal.MultiplyPoint3x4(origin);
            Vector3 d = toLocal.MultiplyVector(dir);
            if (!RayHitsBox(collider._bakedBounds, o, d, maxDistance)) return false;

            Vector3[] v = collider._bakedVertices;
            int[] tris = collider._bakedTriangles;
            float best = maxDistance;
            int bestTriangle = -1;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = v[tris[i]], e1 = v[tris[i + 1]] - a, e2 = v[tris[i + 2]] - a;
                if (Vector3.Dot(d, Vector3.Cross(e1, e2)) >= 0f) continue;
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                float inv = 1f / det;
                Vector3 s = o - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(d, q) * inv;
                if (w < 0f || u + w > 1f) continue;
                float t = Vector3.Dot(e2, q) * inv;
                if (t >= 0f && t <= best)
                {
                    best = t;
                    bestTriangle = i / 3;
                }
            }
            if (bestTriangle < 0) return false;

            int k = bestTriangle * 3;
            Vector3 wa = toWorld.MultiplyPoint3x4(v[tris[k]]);
            Vector3 normal = Vector3.Cross(toWorld.MultiplyPoint3x4(v[tris[k + 1]]) - wa, toWorld.MultiplyPoint3x4(v[tris[k + 2]]) - wa).normalized;
            hit = new RaycastHit { point = origin + dir * best, normal = normal, distance = best, collider = collider };
            return true;
        }

        private static bool RayHitsBox(Bounds box, Vector3 o, Vector3 d, float maxDistance)
        {
            float tMin = 0f, tMax = maxDistance;
            Vector3 min = box.min, max = box.max;
            for (int axis = 0; axis < 3; axis++)
            {
                float slabO = o[axis], slabD = d[axis];
                if (Mathf.Abs(slabD) < 1e-12f)
                {
                    if (slabO < min[axis] || slabO > max[axis]) return false;
                    continue;
                }
                float t1 = (min[axis] - slabO) / slabD, t2 = (max[axis] - slabO) / slabD;
                tMin = Mathf.Max(tMin, Mathf.Min(t1, t2));
                tMax = Mathf.Min(tMax, Mathf.Max(t1, t2));
                if (tMin > tMax) return false;
            }
            return true;
        }
    }
}
