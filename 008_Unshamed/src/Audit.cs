/*
 * Builds the character's audit as a list of display lines. It checks the modded-game flag, the
 * profile's cheat flag with the command names sorted alphabetically, the cheated items carried,
 * the current world's cheat flag and the bypass setting, and it ends with the verdict and
 * explanation from Eligibility.
 */
using System.Collections.Generic;
using System.Linq;

namespace Unshamed;

/// <summary>
/// Everything vanilla holds against the character, check by check. Command names only, never their
/// arguments.
/// </summary>
internal static class Audit
{
  internal static List<string> Run(PlayerProfile profile)
  {
    var commands = CheatFlags.CheatCommandsUsed(profile).OrderBy(c => c).ToList();
    var items = Eligibility.CheatedItems()
      .Select(i => Guide.Fmt.Loc(i.m_shared.m_name, i.m_dropPrefab ? i.m_dropPrefab.name : i.m_shared.m_name)).ToList();
    // When there is no ZNet instance, as on the main menu, there is no world, so the world line
    // shows no name and "no".
    var world = ZNet.instance ? ZNet.instance.GetWorld() : null;
    return new List<string>
    {
      $"Audit of {profile.GetName()}:",
      $"  Modded game (Game.isModded): {Yes(Game.isModded)}",
      $"  Used cheats (m_usedCheats): {Yes(profile.m_usedCheats)}" + (commands.Count > 0 ? $", cheat commands used: {string.Join(", ", commands)}" : ""),
      $"  Cheated items carried: {(items.Count == 0 ? "none" : string.Join(", ", items))}",
      $"  Cheated world{(world != null ? " " + world.m_name : "")}: {Yes(world != null && world.m_cheated)}",
      $"  Vanilla cheat bypass: {Yes(Eligibility.VanillaBypass)}",
      $"Eligible for achievements: {Eligibility.CanEarn()}. {Eligibility.Describe()}"
    };
  }

  /// <summary>
  /// Only set flags get the orange colour tag, which makes them stand out in a console that renders
  /// rich text.
  /// </summary>
  private static string Yes(bool flag) => flag ? "<color=orange>yes</color>" : "no";
}
