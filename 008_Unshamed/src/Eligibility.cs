using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace Unshamed;

/// <summary>
/// Whether this character can earn achievements, and what vanilla holds against it. Vanilla has four
/// checks: a modded game, m_usedCheats, a cheated item carried, a cheated world.
/// </summary>
internal static class Eligibility
{
  private static PlayerProfile Profile => Game.instance ? Game.instance.GetPlayerProfile() : null;

  /// <summary>
  /// The game's own answer, so with Ignore Cheat Flags on it is the patched one.
  /// </summary>
  internal static bool CanEarn() => Achievements.CanGetAchievements(false);

  /// <summary>
  /// Each of the four checks that counts against the character, in words. Empty for a clean one.
  /// </summary>
  internal static List<string> Flags()
  {
    var flags = new List<string>();
    if (Game.isModded) flags.Add("the game is modded");
    if (Profile is { m_usedCheats: true }) flags.Add("the character used cheats");
    int items = CheatedItems().Count;
    if (items > 0) flags.Add($"carrying {items} cheated item(s)");
    if (ZNet.instance && ZNet.instance.GetWorld().m_cheated) flags.Add("the world is marked cheated");
    return flags;
  }

  internal static List<ItemDrop.ItemData> CheatedItems() => Player.m_localPlayer
    ? Player.m_localPlayer.GetInventory().GetAllItems().Where(i => i.m_cheated).ToList()
    : new List<ItemDrop.ItemData>();

  /// <summary>
  /// One line: what vanilla holds against the character and whether that still stops it.
  /// </summary>
  internal static string Describe()
  {
    var flags = Flags();
    if (flags.Count == 0) return "Nothing counts against this character.";
    string list = string.Join(", ", flags);
    return UnshamedPlugin.On(UnshamedPlugin.IgnoreCheatFlags)
      ? $"Vanilla would refuse ({list}), Unshamed ignores that."
      : $"Vanilla refuses: {list}. {(UnshamedPlugin.Enabled.Value == UnshamedPlugin.Toggle.On ? "Ignore Cheat Flags" : "Enabled")} is off.";
  }

  /// <summary>
  /// Vanilla's cheat bypass. While it is on, what this character spawns is not flagged as cheated.
  /// </summary>
  internal static bool VanillaBypass => Profile is { m_cheatBypass: true };

  /// <summary>
  /// Null unless the bypass is on.
  /// </summary>
  internal static string BypassWarning => VanillaBypass
    ? "<color=orange>Vanilla's cheat bypass is on for this character. Items spawned now won't be flagged.</color>"
    : null;
}

/// <summary>
/// Ignore Cheat Flags. Vanilla still runs its four checks, shows its (reworded) message and records
/// everything. Only its answer becomes yes.
/// </summary>
[HarmonyPatch(typeof(Achievements), nameof(Achievements.CanGetAchievements))]
internal static class Achievements_CanGetAchievements_Patch
{
  private static void Postfix(ref bool __result)
  {
    if (UnshamedPlugin.On(UnshamedPlugin.IgnoreCheatFlags)) __result = true;
  }
}
