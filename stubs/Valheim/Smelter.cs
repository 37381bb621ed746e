// Stand-in for the game's smelter: a station that queues ore in its ZDO ("queued", "item0".."itemN"),
// burns fuel ("fuel") and, each m_secPerProduct seconds, spawns the refined item beside it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    public ZNetView m_nview;

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(UpdateSmelter), 1f, 1f);
    }

    /// <summary>Puts one ore at the end of the queue.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void QueueOre(string name, bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        int queued = zdo.GetInt(ZDOVars.s_queued);
        zdo.Set("item" + queued, name);
        zdo.Set(ZDOVars.s_queued, queued + 1);
        if (cheated) zdo.Set(ZDOVars.s_cheatedQueued, true);
    }

    /// <summary>Runs once a second on the owner: with ore queued and fuel enough, the first ore is refined
    /// after m_secPerProduct seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSmelter()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        int queued = zdo.GetInt(ZDOVars.s_queued);
        float fuel = zdo.GetFloat(ZDOVars.s_fuel);
        if (queued == 0 || m_fuelItem != null && fuel < m_fuelPerProduct) return;
        float time = zdo.GetFloat("bakeTimer") + 1f;
        zdo.Set("bakeTimer", time < m_secPerProduct ? time : 0f);
        if (time < m_secPerProduct) return;
        string ore = zdo.GetString("item0");
        for (int i = 1; i < queued; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i));
        zdo.Set("item" + (queued - 1), "");
        zdo.Set(ZDOVars.s_queued, queued - 1);
        if (m_fuelItem != null) zdo.Set(ZDOVars.s_fuel, fuel - m_fuelPerProduct);
        Spawn(ore, 1);
    }

    /// <summary>Drops the product of the ore beside the smelter.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(string ore, int stack)
    {
        ItemConversion conversion = m_conversion.Find(c => c.m_from && Utils.GetPrefabName(c.m_from.gameObject) == ore);
        if (conversion == null) return;
        ItemDrop drop = Instantiate(conversion.m_to.gameObject, transform.position + transform.forward + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
        drop.m_itemData.m_stack = stack;
        ItemDrop.OnCreateNew(drop, m_nview.GetZDO().GetBool(ZDOVars.s_cheatedQueued));
    }
}
