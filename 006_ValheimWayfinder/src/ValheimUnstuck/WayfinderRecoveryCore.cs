namespace ValheimUnstuck;

/// <summary>Plain coordinates kept independent of Unity.</summary>
public struct Spot
{
    public float X, Y, Z;
    public Spot(float x, float y, float z) { X = x; Y = y; Z = z; }
}

/// <summary>One candidate support surface under a coordinate.</summary>
public struct Surface
{
    public float Y;
    /// <summary>
    /// The Y component of the hit normal, 1 for a flat surface.
    /// </summary>
    public float UpNormal;
    public string Kind;
    public Surface(float y, float normal, string kind) { Y = y; UpNormal = normal; Kind = kind; }
}

/// <summary>Character volume and policy supplied by the live adapter.</summary>
public sealed class RecoveryRequest
{
    public Spot Position;
    public float BottomOffset;
    /// <summary>
    /// These defaults apply when the adapter leaves a field unset.
    /// </summary>
    public float Height = 1.8f;
    public float Radius = 0.35f;
    public float WaterLevel = 30f;
    public float MaxLift = 2048f;
    // Radius of the nearby X/Z search used when the same X/Z is blocked.
    public float SearchRadius = 3f;
    public bool Interior;
}

/// <summary>Outcome of a recovery search.</summary>
public sealed class RecoveryResult
{
    /// <summary>
    /// MissingTerrain marks a failure that may succeed later, once terrain has loaded.
    /// </summary>
    public bool Success, AlreadyClear, MissingTerrain;
    public Spot Position;
    public string Message;
    public string Kind;
}
