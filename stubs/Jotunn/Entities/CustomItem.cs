// Stand-in for a mod's item in the library: a copy of a game item under a new name, with item data
// of its own, set up from an ItemConfig.
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        private static readonly MethodInfo s_copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        internal Recipe Recipe { get; set; }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            // The copy's data must not be the base item's, so changing one leaves the other as it is.
            ItemDrop.m_itemData = ItemDrop.m_itemData.Clone();
            ItemDrop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)s_copy.Invoke(ItemDrop.m_itemData.m_shared, null);
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            itemConfig.Apply(this);
        }
    }
}
