// Stand-in for the game's fires: a fire that can be refilled burns one unit of its "fuel" every
// m_secPerFuel seconds, unless its fuel is infinite; it burns while it has fuel. A player adds fuel.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fireplace : MonoBehaviour, Interactable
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

    /// <summary>A fire burns while it has fuel, or always when its fuel is infinite.</summary>
    public bool IsBurning() => m_infiniteFuel || m_nview && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f;

    /// <summary>A player puts one of the fire's fuel items in, while it has room.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_canRefill || item?.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name || m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > m_maxFuel - 1f) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) + 1f);
        return true;
    }

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && user.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name) is ItemDrop.ItemData fuel && UseItem(user, fuel);
}
