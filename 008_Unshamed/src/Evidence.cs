namespace Unshamed;

/// <summary>
/// Watches for the character to stand in a world. What the profile holds (its stats and cheat
/// marks) is only read once the local player is in a world on that profile.
/// </summary>
internal static class Evidence
{
  /// <summary>
  /// The profile the local player was in a world with at the last tick, or null.
  /// </summary>
  private static PlayerProfile _seen;

  internal static void Tick()
  {
    _seen = Game.instance && Player.m_localPlayer && Achievements.m_instance ? Game.instance.GetPlayerProfile() : null;
  }

  internal static bool Ready(PlayerProfile profile) => profile != null && profile == _seen;
}
