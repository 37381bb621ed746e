/*
 * Lets admins override regrowth minutes for four berry bushes and four forage pickables. Defaults
 * come from the Berries, Mushrooms and Flowers sections of a PlantEverything config file when one
 * exists. A transpiler makes Pickable.ShouldRespawn read its interval through Interval instead of
 * the field. Picked berry bushes show a regrowth description when hovered. A berry bush left with
 * no usable collider gets a trigger sphere that SetPicked switches on only while the bush is
 * picked.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TallaTix.Efficiencies;

internal static class BerryRegrowth {
  /// <summary>
  /// Keyed by the picked item's prefab name; the entry's section separates berries from forage.
  /// </summary>
  private static readonly Dictionary<string, ConfigEntry<int>> intervals = new();
  internal static void Configure(ConfigFile config) {
    var plantEverything = new Dictionary<string, int>();
    string path = Path.Combine(Paths.ConfigPath, "advize.PlantEverything.cfg");
    if (File.Exists(path)) {
      bool supported = false;
      // Section headers switch parsing on or off. Inside supported sections, non-comment "key =
      // integer" rows are kept, so "BlueberryRespawnTime = 120" gives 120; a later duplicate key
      // overwrites an earlier one.
      foreach (string row in File.ReadLines(path)) {
        string trimmed = row.Trim();
        if (trimmed.StartsWith("[")) supported = trimmed == "[Berries]" || trimmed == "[Mushrooms]" || trimmed == "[Flowers]";
        else if (supported && !trimmed.StartsWith("#") && trimmed.IndexOf('=') is var eq and > 0
            && int.TryParse(trimmed.Substring(eq + 1).Trim(), out var minutes))
          plantEverything[trimmed.Substring(0, eq).Trim()] = minutes;
      }
    }
    foreach (string bush in new[] { "Blueberry", "Raspberry", "Cloudberry", "Lingonberry" }) {
      // A missing key leaves configured at 0, which means the native interval; the default is
      // clamped to 0..1440.
      plantEverything.TryGetValue(bush + "RespawnTime", out int configured);
      intervals[bush == "Blueberry" ? "Blueberries" : bush] = config.Bind("Berry regrowth", bush + " minutes",
        Mathf.Clamp(configured, 0, 1_440), new ConfigDescription(
          "World minutes after picking until fruit can return. Zero uses the bush's native interval.",
          new AcceptableValueRange<int>(0, 1_440),
          new ConfigurationManagerAttributes { IsAdminOnly = true, ShowRangeAsPercent = false }));
    }
    // Each pair is the item prefab key, then the name used for the PlantEverything key and the
    // setting label.
    foreach (var (name, prefab) in new[] { ("Thistle", "Thistle"), ("Mushroom", "Mushroom"),
        ("MushroomYellow", "YellowMushroom"), ("MushroomBlue", "BlueMushroom") }) {
      plantEverything.TryGetValue(prefab + "RespawnTime", out int configured);
      intervals[name] = config.Bind("Forage regrowth", prefab + " minutes",
        Mathf.Clamp(configured, 0, 1_440), new ConfigDescription(
          "Minutes between ripe harvests. Zero uses the native interval.",
          new AcceptableValueRange<int>(0, 1_440),
          new ConfigurationManagerAttributes { IsAdminOnly = true, ShowRangeAsPercent = false }));
    }
  }
  /// <summary>
  /// Only entries in the Berry regrowth section count, and only on pickables whose native interval
  /// is positive.
  /// </summary>
  private static bool IsBush(Pickable pick) => pick.m_respawnTimeMinutes > 0f
    && pick.m_itemPrefab
    && intervals.TryGetValue(pick.m_itemPrefab.name, out var value)
    && value.Definition.Section == "Berry regrowth";
  private static float
  Interval(Pickable pick) {
    float native = pick.m_respawnTimeMinutes;
    // Keeps the native value when it is zero or less, when the item is unknown, or when the
    // setting is 0. For example, native 300 with a setting of 60 gives 60.
    return native <= 0f || !pick.m_itemPrefab
      || !intervals.TryGetValue(pick.m_itemPrefab.name, out var value)
      || value.Value <= 0 ? native : value.Value;
  }
  [HarmonyPatch(typeof(Pickable), "ShouldRespawn")]
  private static class Due {
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions) {
      var interval = AccessTools.Field(typeof(Pickable), nameof(Pickable.m_respawnTimeMinutes));
      foreach (var instruction in instructions) {
        // Every read of m_respawnTimeMinutes becomes a call to Interval. The Pickable that ldfld
        // would consume becomes Interval's argument, so the stack stays balanced.
        if (instruction.LoadsField(interval)) {
          instruction.opcode = OpCodes.Call;
          instruction.operand = AccessTools.Method(typeof(BerryRegrowth), nameof(Interval));
        }
        yield return instruction;
      }
    }
  }
  [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
  private static class Hover {
    private static void Postfix(Pickable __instance, ZNetView ___m_nview, ref string __result) {
      if (!__instance.GetPicked() || !IsBush(__instance) || !___m_nview
        || !___m_nview.IsValid() || !ZNet.instance) return;
      string regrowth = RegrowthTime.Describe(___m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L),
        ZNet.instance.GetTime().Ticks, Interval(__instance), __instance.GetEnabled != 0);
      // When vanilla hover text is empty, the localized name takes its place, so the regrowth line
      // still has a heading.
      string basic = string.IsNullOrEmpty(__result)
        ? Localization.instance.Localize(__instance.GetHoverName()) : __result;
      __result = basic + "\n" + regrowth;
    }
  }
  internal sealed class BareBushTarget : MonoBehaviour {
    /// <summary>
    /// Holds the added sphere so Change can toggle it.
    /// </summary>
    internal SphereCollider Target = null!;
  }
  [HarmonyPatch(typeof(Pickable), "Awake")]
  private static class Setup {
    private static void Postfix(Pickable __instance, ZNetView ___m_nview) {
      if (!___m_nview || !___m_nview.IsValid() || !IsBush(__instance)) return;
      var hidden = __instance.m_hideWhenPicked;
      // Any enabled, active collider outside the hidden-when-picked object, and not an ignored
      // trigger, keeps the bush targetable, so nothing is added.
      foreach (var collider in __instance.GetComponentsInChildren<Collider>(true)) {
        if (!collider.enabled || !collider.gameObject.activeInHierarchy
          || (hidden && collider.transform.IsChildOf(hidden.transform))
          || (collider.isTrigger && !Physics.queriesHitTriggers)) continue;
        return;
      }
      var relay = __instance.gameObject.AddComponent<BareBushTarget>();
      relay.Target = __instance.gameObject.AddComponent<SphereCollider>();
      relay.Target.center = new Vector3(0f, 0.35f, 0f);
      relay.Target.radius = 0.38f;
      relay.Target.isTrigger = true;
      // The sphere starts enabled only if the bush loads already picked.
      relay.Target.enabled = __instance.GetPicked();
    }
  }
  [HarmonyPatch(typeof(Pickable), "SetPicked")]
  private static class Change {
    private static void Postfix(Pickable __instance, bool picked) {
      if (__instance.TryGetComponent(out BareBushTarget relay) && relay.Target)
        relay.Target.enabled = picked;
    }
  }
}
