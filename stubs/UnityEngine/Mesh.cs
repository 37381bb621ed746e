// Stand-in for the engine's mesh colliders (the mesh is in Rendering.cs): a mesh collider's world
// bounds are its mesh's bounds placed at its transform.
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => sharedMesh == null
            ? base.bounds
            : new Bounds(transform.TransformPoint(sharedMesh.bounds.center), Vector3.Scale(sharedMesh.bounds.size, transform.localScale));
    }
}
