// Stand-in for the library's item manager: adds a mod's item to the game's items and prefabs, and
// its recipe to the game's recipes.
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Raised once the mods' items are in the game.</summary>
        public static event System.Action OnItemsRegistered;

        internal void ItemsRegistered() => PrefabManager.SafeInvoke(OnItemsRegistered);
        internal void Clear() => OnItemsRegistered = null;

        public bool AddItem(CustomItem customItem)
        {
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            if (customItem.Recipe != null) ObjectDB.instance.m_recipes.Add(customItem.Recipe);
            return true;
        }
    }
}
