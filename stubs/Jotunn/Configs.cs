// Stand-in for the library mod's configuration types of skills, items and their recipes.
using UnityEngine;

namespace Jotunn.Configs
{
    public class SkillConfig
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public float IncreaseStep { get; set; } = 1f;
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}

namespace Jotunn.Extensions
{
    /// <summary>Extension helpers of the library; nothing in the repository calls one.</summary>
    public static class GameObjectExtension { }
}

namespace Jotunn.GUI
{
    /// <summary>GUI helpers of the library; nothing in the repository calls one.</summary>
    public static class GUIUtils { }
}

/// <summary>Tags a setting for the configuration manager window and the library's admin sync.</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
    public bool? ShowRangeAsPercent;
}
