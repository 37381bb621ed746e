// Stand-in for the game's harvestables: a Pickable gives an item and counts a stat when picked;
// a TreeBase counts a stat when felled and needs a tool of at least its tier.
using UnityEngine;

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public PlayerStatType m_harvestStat;

    public string GetHoverName() => m_itemPrefab && m_itemPrefab.GetComponent<ItemDrop>() is ItemDrop drop ? drop.m_itemData.m_shared.m_name : name;
}

public class TreeBase : MonoBehaviour
{
    public PlayerStatType m_treeStatType = PlayerStatType.TreeChops;
    public int m_minToolTier;
}
