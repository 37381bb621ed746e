namespace Unshamed;

/// <summary>
/// The plugin's build information.
/// </summary>
internal static class MyPluginInfo
{
  public const string PLUGIN_VERSION = UnshamedPlugin.ModVersion;
}
