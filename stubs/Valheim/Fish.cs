// Stand-in for the game's fish: every loaded fish, its item (with its quality) and whether it lies
// out of the water.
using System.Collections.Generic;
using UnityEngine;

public class Fish : MonoBehaviour
{
    public static readonly List<Fish> Instances = new List<Fish>();
    public string m_name = "Fish";
    public ItemDrop m_itemDrop;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemDrop = GetComponent<ItemDrop>();
        Instances.Add(this);
    }

    private void OnDestroy() => Instances.Remove(this);

    public string GetHoverName() => m_name;
    public bool IsOutOfWater() => transform.position.y > ZoneSystem.instance.m_waterLevel;
}
