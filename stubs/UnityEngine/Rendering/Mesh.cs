// Stand-in for the Unity engine (see README.md): Mesh (its bounds) and GameObject.CreatePrimitive.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        public Mesh()
        {
        }

        /// <summary>The box around the mesh in its own space.</summary>
        public Bounds bounds { get; set; }
    }

    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public sealed partial class GameObject
    {
        private static readonly Dictionary<PrimitiveType, Mesh> _primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material _defaultMaterial;

        /// <summary>A new object with the primitive's mesh, the pipeline's default material and the matching collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMesh(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = DefaultMaterial();
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>();
                    break;
            }
            return go;
        }

        // The built-in meshes: a unit cube and sphere, capsule and cylinder two units high, a 10x10 plane and a unit quad.
        private static Mesh PrimitiveMesh(PrimitiveType type)
        {
            if (_primitiveMeshes.TryGetValue(type, out Mesh mesh) && mesh != null)
            {
                return mesh;
            }
            Vector3 size;
            switch (type)
            {
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    size = new Vector3(1f, 2f, 1f);
                    break;
                case PrimitiveType.Plane:
                    size = new Vector3(10f, 0f, 10f);
                    break;
                case PrimitiveType.Quad:
                    size = new Vector3(1f, 1f, 0f);
                    break;
                default:
                    size = Vector3.one;
                    break;
            }
            mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            mesh.isAsset = true;
            _primitiveMeshes[type] = mesh;
            return mesh;
        }

        // The game renders with the Universal Render Pipeline, whose default material is "Lit".
        private static Material DefaultMaterial()
        {
            if (_defaultMaterial == null)
            {
                _defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
                _defaultMaterial.isAsset = true;
            }
            return _defaultMaterial;
        }
    }
}
