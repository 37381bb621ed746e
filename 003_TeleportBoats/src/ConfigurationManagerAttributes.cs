using System;
using BepInEx.Configuration;

/// <summary>
/// Display hints that a configuration manager reads from a setting's tags.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    public bool? IsAdvanced;
    public Action<ConfigEntryBase> CustomDrawer;
}
