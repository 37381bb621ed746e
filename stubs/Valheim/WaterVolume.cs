// Stand-in for the game's water: a volume is a collider whose top is a calm water surface.
using System.Collections.Generic;
using UnityEngine;

public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();
    public Collider m_collider;

    private void Awake()
    {
        m_collider = GetComponent<Collider>();
        Instances.Add(this);
    }

    private void OnDestroy() => Instances.Remove(this);

    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => m_collider.bounds.max.y;
}
