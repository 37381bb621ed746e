// Stand-in for the library's item settings: name, description and the recipe's requirements.
using System;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Configs
{
    /// <summary>
    /// The crafting station is looked up in ZNetScene at once, unlike Jotunn, which resolves it by
    /// name after the prefabs load.
    /// </summary>
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;

        internal void Apply(CustomItem item)
        {
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
            if (Requirements.Length > 0)
                item.Recipe = new Recipe { name = "Recipe_" + item.ItemPrefab.name, m_item = item.ItemDrop, m_resources = Requirements.Select(r => r.GetRequirement()).ToArray(),
                    m_craftingStation = CraftingStation != null ? ZNetScene.instance.GetPrefab(CraftingStation)?.GetComponent<CraftingStation>() : null, m_minStationLevel = MinStationLevel };
        }
    }
}
