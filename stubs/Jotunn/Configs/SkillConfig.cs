// Stand-in for the library mod's skill settings, the configuration manager's setting tags, and
// two namespaces the code imports.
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
