// Stand-in for the game's fires: a fire that can be refilled burns one unit of its "fuel" every
// m_secPerFuel seconds, unless its fuel is infinite.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 30f;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(UpdateFireplace), 1f, 1f);
    }

    private void UpdateFireplace()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_infiniteFuel) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Math.Max(0f, m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) - 1f / m_secPerFuel));
    }

    public bool IsBurning() => m_infiniteFuel || m_nview && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f;
}
