// Stand-in for the engine's meshes and mesh colliders: a mesh is its bounds, and a mesh collider
// answers physics queries from those bounds placed by its transform.
namespace UnityEngine
{
    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => sharedMesh == null ? base.bounds
            : new Bounds(transform.TransformPoint(sharedMesh.bounds.center), Vector3.Scale(sharedMesh.bounds.size, transform.localScale));
    }
}
