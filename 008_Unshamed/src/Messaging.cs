using System.Collections.Generic;
using HarmonyLib;

namespace Unshamed;

/// <summary>
/// Rewords the cheat warnings while the flags are ignored. When that is off every message is
/// put back to what vanilla had.
/// </summary>
internal static class Messaging
{
  /// <summary>
  /// What each message becomes when the flags are ignored. When that is off the vanilla text
  /// is restored.
  /// </summary>
  private static readonly Dictionary<string, string> Rewrites = new()
  {
    ["achievements_confirm_cheat"] = "That command is a cheat, please enter 'confirmcheats' in the console to use cheats. <color=orange>Unshamed keeps your achievements working. Vanilla will still mark this character and this world as cheated.</color>",
    ["achievements_permanently_cheated_character"] = "Vanilla has this character marked as cheated. Unshamed ignores that, so achievements still count.",
    ["achievements_permanently_cheated_world"] = "Vanilla has this world marked as cheated. Unshamed ignores that, so achievements still count.",
    ["achievements_temporarily_cheated"] = "You are carrying a cheated item. Unshamed ignores that, so achievements still count.",
    ["achievements_picked_up_cheated_item"] = "Picked up a cheated item. Achievements still count.",
    ["achievements_dropped_cheated_item"] = "No more cheated items in your inventory."
  };

  /// <summary>
  /// What each rewritten key said in the active language before it was replaced, so it can be
  /// put back. Cleared whenever the language is set up again.
  /// </summary>
  private static readonly Dictionary<string, string> Vanilla = new();

  [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
  private static class SetupLanguage_Patch
  {
    private static void Postfix()
    {
      // A new language reloads the translations. Without the clear, the previous language's text
      // would be put back.
      Vanilla.Clear();
      Refresh();
    }
  }

  internal static void Refresh()
  {
    var loc = Localization.m_instance;
    if (loc == null) return;

    // On also checks the master switch, so turning Enabled off restores the vanilla text too.
    bool rewrite = UnshamedPlugin.On(UnshamedPlugin.IgnoreCheatFlags);
    foreach (var row in Rewrites)
    {
      // Keys the active language lacks are left alone.
      if (!loc.m_translations.TryGetValue(row.Key, out var current)) continue;
      // The text is captured only the first time. A later refresh would otherwise store the
      // rewrite as the vanilla text.
      if (!Vanilla.ContainsKey(row.Key)) Vanilla[row.Key] = current;
      loc.m_translations[row.Key] = rewrite ? row.Value : Vanilla[row.Key];
    }
    // Cached lookups would otherwise keep returning the old text.
    loc.m_cache.EvictAll();
  }
}
