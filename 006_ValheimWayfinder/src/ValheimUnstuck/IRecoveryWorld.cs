namespace ValheimUnstuck
{
    /// <summary>One read-only terrain/collider observation.</summary>
    public interface IRecoveryWorld
    {
        /// <summary>Exact terrain height. False means no terrain answer.</summary>
        bool Terrain(float x, float z, out float height);
        /// <summary>Colliders intersecting the supplied vertical band.</summary>
        System.Collections.Generic.IEnumerable<Surface> Surfaces(float x, float z, float top, float bottom);
        /// <summary>Shared capsule occupancy test for a candidate landing.</summary>
        bool Clear(Spot root, RecoveryRequest body);
    }
}
