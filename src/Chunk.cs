using UnityEngine;
using UnityEngine.Rendering;

namespace UltimateDestructibleLandscape
{
    /// <summary>
    /// One cell of the landscape grid: a GameObject with its own mesh, drawn with the terrain
    /// material and, while colliders are on, solid through a MeshCollider.
    /// </summary>
    public sealed class Chunk : MonoBehaviour
    {
        [Tooltip("This chunk's cell in the landscape grid. Set by the mesh generator; kept so an editor rebuild reuses the same object.")]
        [SerializeField]
        private Vector3Int coord;

        private Mesh _mesh;

        public Vector3Int Coord
        {
            get { return coord; }
            set { coord = value; }
        }

        /// <summary>
        /// Created on first use and reused for every rebuild. 32-bit indices, since a chunk can
        /// pass 65,535 vertices.
        /// </summary>
        public Mesh Mesh
        {
            get
            {
                if (_mesh == null)
                {
                    _mesh = new Mesh();
                    _mesh.name = gameObject.name;
                    _mesh.indexFormat = IndexFormat.UInt32;
                }
                return _mesh;
            }
        }

        /// <summary>
        /// Activates the chunk and gives it a MeshFilter and MeshRenderer showing its mesh with the
        /// material, plus a MeshCollider only while colliders are on.
        /// </summary>
        public void Setup(Material material, bool generateColliders)
        {
            gameObject.SetActive(true);

            if (!TryGetComponent(out MeshFilter filter))
                filter = gameObject.AddComponent<MeshFilter>();
            filter.sharedMesh = Mesh;

            if (!TryGetComponent(out MeshRenderer meshRenderer))
                meshRenderer = gameObject.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = material;

            bool hasCollider = TryGetComponent(out MeshCollider meshCollider);
            if (generateColliders && !hasCollider)
                gameObject.AddComponent<MeshCollider>();
            else if (!generateColliders && hasCollider)
                DestroyObject(meshCollider);
        }

        /// <summary>
        /// Destroyed in play mode; deactivated outside it, so an editor rebuild can reuse the
        /// object.
        /// </summary>
        public void DestroyOrDisable()
        {
            if (Application.isPlaying)
                Destroy(gameObject);
            else
                gameObject.SetActive(false);
        }

        private static void DestroyObject(Object target)
        {
            if (Application.isPlaying)
                Destroy(target);
            else
                DestroyImmediate(target);
        }
    }
}
