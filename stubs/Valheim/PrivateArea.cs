// Stand-in for the game's wards: an enabled ward guards the ground within m_radius of it, and
// permits its builder and the players added to its list (kept in its ZDO).
using System.Runtime.CompilerServices;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(UpdateStatus), 0f, 1f);
    }

    /// <summary>The game refreshes the ward's look here; the stand-in has no look.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStatus() { }

    public bool IsEnabled() => m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled");
    public void SetEnabled(bool enabled) => m_nview.GetZDO().Set("enabled", enabled);
    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    public bool IsPermitted(long playerID)
    {
        if (GetComponent<Piece>() is Piece piece && piece && piece.GetCreator() == playerID) return true;
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < zdo.GetInt("permitted"); i++)
            if (zdo.GetLong("pu_id" + i) == playerID) return true;
        return false;
    }

    public void AddPermitted(long playerID)
    {
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt("permitted");
        zdo.Set("pu_id" + count, playerID);
        zdo.Set("permitted", count + 1);
    }
}
