using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace Unshamed;

/// <summary>
/// What the console sees of a character. Used to explain why vanilla would refuse.
/// </summary>
internal static class CheatFlags
{
  /// <summary>
  /// The known commands that are cheats. Names only, none of the arguments, those can be
  /// coordinates you'd rather not publish alongside a screenshot.
  /// </summary>
  internal static IEnumerable<string> CheatCommandsUsed(PlayerProfile profile) =>
    profile.m_playerStats[0].m_knownCommands.Keys
      .Where(k => Terminal.commands.TryGetValue(k.ToLower(), out var c) && c.IsCheat);
}

/// <summary>
/// A console command that doesn't need a console. If you don't know commands exist, nothing
/// the mod does is ever found.
/// </summary>
[HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
internal static class Commands
{
  /// <summary>
  /// Static, so the command is registered once per process no matter how many terminals initialise.
  /// </summary>
  private static bool _registered;

  private static void Postfix()
  {
    if (_registered) return; // InitTerminal can run more than once
    _registered = true;

    // These subcommand names have to stay in step with the cases in Run.
    new Terminal.ConsoleCommand(
      "unshamed",
      "status | audit | list | retro [apply [n|id ...]] | guide [id] | recon",
      Run,
      false,
      false,
      false,
      false,
      false,
      false,
      () => new List<string> { "status", "audit", "list", "retro", "guide", "recon" },
      false,
      false,
      false);
  }

  /// <summary>
  /// In the terminal AND the log, the log without the rich text tags.
  /// </summary>
  private static void Out(Terminal.ConsoleEventArgs args, string line)
  {
    args.Context.AddString(line);
    UnshamedPlugin.UnshamedLogger.LogInfo(Strip(line));
  }

  /// <summary>
  /// Removes anything between angle brackets, including a literal tag typed in a filter or id. For
  /// example "&lt;color=green&gt;[x]&lt;/color&gt; foo" becomes "[x] foo".
  /// </summary>
  private static string Strip(string line) => Regex.Replace(line, "<[^>]+>", "");

  private static void Run(Terminal.ConsoleEventArgs args)
  {
    // With no argument the command shows status. Subcommands match in any case.
    var sub = args.Length > 1 ? args[1].ToLower() : "status";
    switch (sub)
    {
      case "status": Status(args); break;
      case "audit":  Report(args, Audit.Run); break;
      case "list":   List(args); break;
      case "retro":  Retroactive(args); break;
      case "guide":  GuideCommand(args); break;
      case "recon":  Out(args, $"Wrote {Recon.Run()}"); break;
      default: Out(args, $"Don't know '{sub}'. Try status, audit, list, retro, guide or recon."); break;
    }
  }

  /// <summary>
  /// Unity's bool conversion treats a destroyed Game as missing, so that case gives null too.
  /// </summary>
  private static PlayerProfile Profile => Game.instance ? Game.instance.GetPlayerProfile() : null;

  private static void Report(Terminal.ConsoleEventArgs args, Func<PlayerProfile, List<string>> build)
  {
    var profile = Profile;
    if (profile == null) { Out(args, "No profile loaded yet."); return; }
    foreach (var line in build(profile))
      Out(args, line);
  }

  private static void Status(Terminal.ConsoleEventArgs args)
  {
    var profile = Profile;
    if (profile == null) { Out(args, "No profile loaded yet."); return; }

    Out(args, $"Eligible for achievements: {Eligibility.CanEarn()}");
    Out(args, $"   {Eligibility.Describe()}");

    // Printed only when BypassWarning is not null.
    if (Eligibility.BypassWarning is { } bypass)
      Out(args, bypass);

    var all = StatSync.All().ToList();
    Out(args, all.Count == 0
      ? "Achievements: none loaded yet, get into a world first."
      : $"Achievements: {all.Count(a => a.m_unlocked)} / {all.Count} unlocked");

    var waiting = StatSync.Apply(profile, informational: true);
    Out(args, waiting.Any ? $"Retroactive: {waiting} waiting, run 'unshamed retro'" : "Retroactive: nothing to copy forward");
  }

  /// <summary>
  /// The whole vanilla list, because a list that only says what Unshamed gave you is not
  /// something you can check against. Filter with a word if you want less.
  /// </summary>
  private static void List(Terminal.ConsoleEventArgs args)
  {
    var all = StatSync.All().ToList();
    if (all.Count == 0) { Out(args, "No achievements loaded. Get into a world first."); return; }

    // The optional third word is a case-insensitive substring of the id. An empty filter shows
    // everything.
    string filter = args.Length > 2 ? args[2].ToLower() : "";
    foreach (var a in all.Where(a => filter.Length == 0 || a.m_id.ToLower().Contains(filter)))
      Out(args, $"{(a.m_unlocked ? "<color=green>[x]</color>" : "[ ]")} {a.m_id} ({a.m_difficultyRequirement}) - {StatSync.Name(a)}");
    Out(args, $"{all.Count(a => a.m_unlocked)} / {all.Count} unlocked");
  }

  /// <summary>
  /// Why one of them is what it is. guide with no id writes the guide for all of them.
  /// </summary>
  private static void GuideCommand(Terminal.ConsoleEventArgs args)
  {
    if (Profile == null || !Achievements.m_instance)
    {
      Out(args, "Achievements aren't loaded yet. Get into a world first.");
      return;
    }

    // args[0] is the command and args[1] is "guide", so fewer than three means no id was given.
    if (args.Length < 3)
    {
      Out(args, $"Wrote {Guide.GuideDump.Write()}");
      return;
    }

    var a = StatSync.Find(args[2]);
    if (a == null) { Out(args, $"Don't know '{args[2]}'. 'unshamed list' has the ids."); return; }

    Out(args, $"<color=yellow>{StatSync.Name(a)}</color> ({a.m_id})");
    // The split is on '\n' and each line has '\r' trimmed, so text with either line ending prints
    // as separate lines.
    foreach (var line in Guide.AchievementsPanel.Compose(a, rich: false).Split('\n'))
      Out(args, line.TrimEnd('\r'));
    foreach (var req in Guide.Requirements.Sorted(a))
      Out(args, $"  {(req.Met ? "<color=green>[x]</color>" : "[ ]")} {req.Label} ({req.Progress})");
  }

  private static void Retroactive(Terminal.ConsoleEventArgs args)
  {
    var profile = Profile;
    if (profile == null) { Out(args, "No profile loaded yet."); return; }
    if (!Achievements.m_instance) { Out(args, "Achievements aren't loaded yet. Get into a world first."); return; }

    if (!Eligibility.CanEarn())
    {
      Out(args, "<color=orange>This character still counts as cheated, so vanilla would refuse the unlocks.</color>");
      Out(args, $"   {Eligibility.Describe()}");
      return;
    }

    // Nothing new may unlock while stats still differ. That case is reported separately so the
    // user knows why nothing happens.
    var would = StatSync.Preview(profile);
    if (would.Count == 0)
    {
      var waiting = StatSync.Apply(profile, informational: true);
      Out(args, waiting.Any
        ? $"Nothing new would unlock, though there is still {waiting} to copy forward."
        : "Nothing to copy forward and nothing new to unlock.");
      return;
    }

    // Bare 'retro' just lists.
    bool takeIt = args.Length > 2 && args[2].ToLower() == "apply";
    if (!takeIt)
    {
      Out(args, $"{would.Count} achievement(s) your character already earned:");
      for (int i = 0; i < would.Count; i++)
        Out(args, $"  <color=yellow>{i + 1,2}</color> {would[i].m_id,-28} {StatSync.Name(would[i])}");
      Out(args, "'unshamed retro apply' takes all of them.");
      Out(args, "'unshamed retro apply 1 3 4' or 'unshamed retro apply <id>' takes only those.");
      return;
    }

    var chosen = Pick(args, would, out var unknown);
    foreach (var bad in unknown) Out(args, $"<color=orange>Don't know '{bad}', skipping it.</color>");
    if (chosen.Count == 0) { Out(args, "Nothing selected, nothing done."); return; }

    var wanted = new StatSync.Wanted(chosen);
    // The order matters: copy the stats, let vanilla sweep for unlocks, then save, so the saved
    // profile holds both.
    var result = StatSync.Apply(profile, wanted: wanted);
    var unlocked = StatSync.Sweep();
    profile.Save();

    Out(args, $"Copied {result}.");
    Out(args, $"Vanilla unlocked {unlocked.Count}:");
    foreach (var a in unlocked)
      Out(args, $"   {a.m_id} - {StatSync.Name(a)}");
    // This is measured against the preview. For example, 5 waiting with 2 unlocked leaves 3, and a
    // chosen one that failed to unlock also counts as left.
    int left = would.Count - unlocked.Count;
    if (left > 0)
      Out(args, $"{left} left on the table, run 'unshamed retro' again to see them.");
  }

  /// <summary>Bad input is reported, not swallowed, since a typo that did nothing would look like a bug.</summary>
  private static List<Achievement> Pick(Terminal.ConsoleEventArgs args, List<Achievement> would, out List<string> unknown)
  {
    unknown = new List<string>();
    // Args holds "unshamed", "retro" and "apply" first, so the selection starts at index 3. Empty
    // tokens from doubled spaces are dropped. "unshamed retro apply 1 3" gives ["1", "3"].
    var tokens = args.Args.Skip(3).Where(t => t.Length > 0).ToList();
    // No selection means all of them.
    if (tokens.Count == 0) return would;

    var picked = new List<Achievement>();
    foreach (var token in tokens)
    {
      // Numbers are tried first, so an id made only of digits can only be picked by its number.
      if (int.TryParse(token, out var n))
      {
        // Numbers are 1-based, matching the printed list. An out-of-range number is reported, not
        // clamped.
        if (n >= 1 && n <= would.Count) picked.Add(would[n - 1]);
        else unknown.Add(token);
        continue;
      }

      var byId = would.FirstOrDefault(a => string.Equals(a.m_id, token, StringComparison.OrdinalIgnoreCase));
      if (byId != null) picked.Add(byId);
      else unknown.Add(token);
    }

    // Naming the same achievement twice, as in "1 1" or a number plus its id, picks it once, kept
    // in first-mentioned order.
    return picked.Distinct().ToList();
  }
}
