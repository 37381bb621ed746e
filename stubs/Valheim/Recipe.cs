// Stand-in for the game's crafting recipes: the item made and what it takes, where, and how many
// one craft gives.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();

    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public bool m_noCraftOnlyUpgrade;

    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + quality - 1;
    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;

    /// <summary>Items one craft gives. A recipe that takes any one ingredient gives more for a better one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0;
        singleReqItem = null;
        int amount = m_amount;
        Player player = Player.m_localPlayer;
        if (m_requireOnlyOneIngredient && player)
        {
            singleReqItem = player.GetFirstRequiredItem(player.GetInventory(), this, quality, out need, out int extra, craftMultiplier);
            if (singleReqItem != null) amount += Mathf.CeilToInt((singleReqItem.m_quality - 1) * m_amount * m_qualityResultAmountMultiplier) + extra;
        }
        return amount * craftMultiplier;
    }
}
