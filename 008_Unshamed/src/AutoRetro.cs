/*
 * Runs every frame from the plugin's Update and does three throttled jobs. It writes a one-time
 * status report to the log once the profile's evidence is ready. It shows one delayed on-screen
 * message. It also runs an automatic retroactive pass, at most once per session. That pass first
 * makes an informational StatSync.Apply call to see whether anything would be copied, then applies
 * it for real, sweeps for vanilla unlocks, saves the profile and queues a message. Announce and
 * Tick share one pending-message slot through Later and Tell, so a later message replaces an
 * earlier one that hasn't been shown yet.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Unshamed;

internal static class AutoRetro
{
  /// <summary>
  /// Set once the retroactive pass has either run or been ruled out. After that, Tick only drives
  /// Announce and Tell for the rest of the session.
  /// </summary>
  private static bool _done;
  private static bool _announced;
  /// <summary>
  /// Real time before the next retroactive check. It is pushed forward before the readiness checks,
  /// so a check that fails also waits the full interval.
  /// </summary>
  private static float _next;
  /// <summary>
  /// Announce polls every half second until it succeeds once.
  /// </summary>
  private static float _nextAnnounce;

  // Anything we say at the same moment as vanilla's own messages at load is lost, so we
  // say it late instead.
  private static float _tellAt;
  /// <summary>
  /// The one pending message; null means nothing is waiting.
  /// </summary>
  private static string _tell;

  internal static void Tick()
  {
    // These run before the gate below, so the log report and the delayed message still happen when
    // retroactive is off or already done.
    Announce();
    Tell();

    if (_done || !UnshamedPlugin.On(UnshamedPlugin.Retroactive))
      return;
    if (Time.realtimeSinceStartup < _next) return;
    // For example, a check at 10.0 s means the next one is not before 13.0 s.
    _next = Time.realtimeSinceStartup + 3f;
    if (!Game.instance || !Player.m_localPlayer || !Achievements.m_instance) return;

    var profile = Game.instance.GetPlayerProfile();
    if (profile == null || !Evidence.Ready(profile))
      return;
    if (!Eligibility.CanEarn())
    {
      _done = true; // a reverted character is reverted, do not keep re-checking
      UnshamedPlugin.UnshamedLogger.LogInfo($"Retroactive skipped, this character still counts as cheated: {Eligibility.Describe()}");
      return;
    }

    // With informational: true, the call only reports what would be copied. The real Apply on the
    // next lines runs only when that report has something in it.
    var copied = StatSync.Apply(profile, informational: true);
    // Set before the early return, so a character with nothing to copy is not checked again.
    _done = true;
    if (!copied.Any) return;

    StatSync.Apply(profile);
    var unlocked = StatSync.Sweep();
    // Saved after the sweep so the copied stats and vanilla's unlocks are written together.
    profile.Save();
    UnshamedPlugin.UnshamedLogger.LogInfo($"Retroactive copied {copied}, vanilla unlocked {unlocked.Count}");
    foreach (var a in unlocked)
      UnshamedPlugin.UnshamedLogger.LogInfo($"  {a.m_id} - {StatSync.Name(a)}");
    if (unlocked.Count > 0)
      Later($"Unshamed gave back {unlocked.Count} achievement(s) you'd already earned.");
  }

  private static void Later(string text)
  {
    _tell = text;
    // For example, a call at 5.0 s shows the message no sooner than 17.0 s.
    _tellAt = Time.realtimeSinceStartup + 12f;
  }

  private static void Tell()
  {
    // The message waits until its time has passed and both the player and the HUD exist. It is
    // cleared only after it has been shown.
    if (_tell == null || Time.realtimeSinceStartup < _tellAt) return;
    if (!Player.m_localPlayer || !MessageHud.instance) return;
    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, _tell, 0, null, false, true);
    _tell = null;
  }

  /// <summary>
  /// Said once, as soon as the profile is ready.
  /// </summary>
  private static void Announce()
  {
    if (_announced || Time.realtimeSinceStartup < _nextAnnounce) return;
    _nextAnnounce = Time.realtimeSinceStartup + 0.5f;
    if (!Game.instance || !Player.m_localPlayer || !Achievements.m_instance) return;
    var profile = Game.instance.GetPlayerProfile();
    if (!Evidence.Ready(profile)) return;

    // Set before the log lines below, so the report happens once even when the character turns out
    // to be ineligible or has nothing waiting.
    _announced = true;

    int unlocked = StatSync.All().Count(a => a.m_unlocked);
    int total = StatSync.All().Count();
    UnshamedPlugin.UnshamedLogger.LogInfo($"Eligible for achievements: {Eligibility.CanEarn()} ({Eligibility.Describe()})");
    if (Eligibility.VanillaBypass)
      UnshamedPlugin.UnshamedLogger.LogWarning("Vanilla's cheat bypass is on for this character. Items spawned now won't be flagged.");
    UnshamedPlugin.UnshamedLogger.LogInfo($"Achievements {unlocked}/{total} unlocked.");

    if (!Eligibility.CanEarn()) return;

    var waiting = StatSync.Preview(profile);
    if (waiting.Count == 0)
    {
      UnshamedPlugin.UnshamedLogger.LogInfo("Nothing waiting, this character has already been credited with what it earned.");
      return;
    }

    UnshamedPlugin.UnshamedLogger.LogInfo($"{waiting.Count} achievement(s) you already earned are waiting. Run 'unshamed retro' to see them, or 'unshamed retro apply' to take them.");
    foreach (var a in waiting)
      UnshamedPlugin.UnshamedLogger.LogInfo($"  {a.m_id} - {StatSync.Name(a)}");
    // The in-game hint is queued only when the automatic pass is off; when it is on, Tick grants
    // these itself.
    if (!UnshamedPlugin.On(UnshamedPlugin.Retroactive))
      Later($"{waiting.Count} achievement(s) you already earned are waiting.\nPress F5 and type 'unshamed retro' to see them.");
  }
}
