// Stand-in for the game's cooking stations: slots in the ZDO ("slotN" item name and cook time,
// "slotstatusN" 0 cooking, 1 done, 2 overcooked), cooked once a second on the owner; a station
// with m_useFuel cooks only while it has "fuel" and burns it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 60f;
    public bool m_recordCrafter;
    public Transform m_spawnPoint;
    public bool m_spawnFullDurability;
    public bool m_canOvercookItems;
    public ItemDrop m_overCookedItem;
    public ZNetView m_nview;

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(UpdateCooking), 1f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCooking()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float fuel = zdo.GetFloat(ZDOVars.s_fuel);
        if (m_useFuel && fuel <= 0f) return;
        bool cooking = false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = zdo.GetString("slot" + i);
            int status = zdo.GetInt("slotstatus" + i);
            ItemConversion conversion = m_conversion.Find(c => (status == 0 ? c.m_from : c.m_to) is ItemDrop d && d && Utils.GetPrefabName(d.gameObject) == item);
            if (item == "" || conversion == null || status == 2 || status == 1 && !(m_canOvercookItems && m_overCookedItem)) continue;
            cooking = true;
            float time = zdo.GetFloat("slot" + i) + 1f;
            zdo.Set("slot" + i, time);
            if (status == 0 && time >= conversion.m_cookTime) { zdo.Set("slot" + i, Utils.GetPrefabName(conversion.m_to.gameObject)); zdo.Set("slotstatus" + i, 1); }
            else if (status == 1 && time >= conversion.m_cookTime * 2f) { zdo.Set("slot" + i, Utils.GetPrefabName(m_overCookedItem.gameObject)); zdo.Set("slotstatus" + i, 2); }
        }
        if (m_useFuel && cooking) zdo.Set(ZDOVars.s_fuel, Math.Max(0f, fuel - 1f / m_secPerFuel));
    }
}
