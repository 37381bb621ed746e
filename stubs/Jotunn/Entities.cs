// Stand-in for the library mod's custom entities: an item, piece or prefab cloned from a game
// prefab under a new name.
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; FixReference = fixReference; }
        public GameObject Prefab { get; }
        public bool FixReference { get; }
    }

    public class CustomItem
    {
        /// <summary>Clones the base item; the config's name, description and recipe are applied.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(basePrefabName);
            if (!source) throw new System.ArgumentException("No prefab " + basePrefabName);
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, source);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_shared = ItemDrop.m_itemData.m_shared.Clone();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            if (itemConfig.Name != null) ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
            if (itemConfig.Requirements.Length == 0) return;
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = "Recipe_" + name;
            Recipe.m_item = ItemDrop;
            Recipe.m_minStationLevel = itemConfig.MinStationLevel;
            GameObject station = itemConfig.CraftingStation != null ? PrefabManager.Instance.GetPrefab(itemConfig.CraftingStation) : null;
            Recipe.m_craftingStation = station ? station.GetComponent<CraftingStation>() : null;
            Recipe.m_resources = itemConfig.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover,
            }).ToArray();
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public Recipe Recipe { get; }
    }

    public class CustomPiece
    {
        /// <summary>Clones the base piece for the named build table.</summary>
        public CustomPiece(string name, string baseName, string pieceTable)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(baseName);
            if (!source) throw new System.ArgumentException("No prefab " + baseName);
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, source);
            Piece = PiecePrefab.GetComponent<Piece>();
            PieceTable = pieceTable;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
    }
}
