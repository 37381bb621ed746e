/*
 * Scales a tamed animal's maximum health and outgoing attack damage by a handler rank stored on
 * its ZDO under "rfh.handler.rank", clamped to 0..100. SetRank stores the rank and calls Refresh,
 * which works out the unscaled baseline and passes it to Apply. Apply writes the scaled maximum
 * and keeps the animal's current health fraction. Two ZDO floats hold the baseline and the last
 * applied maximum, so a later pass can tell its own scaled value from one the game has just set.
 * Harmony patches run this again on Awake, on taming and inside SetupMaxHealth, and scale damage
 * in Attack.ModifyDamage; only the network owner writes.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TallaTix.Efficiencies;

internal static class AnimalCombat
{
  private const string BaseHealth = "rfh.handler.baseHealth";
  private const string AppliedHealth = "rfh.handler.appliedHealth";
  private static ConfigEntry<int> healthCap;
  private static ConfigEntry<int> damageCap;

  internal static void Configure(ConfigFile config, ConfigurationManagerAttributes attributes)
  {
    var range = new AcceptableValueRange<int>(0, 100);
    healthCap = config.Bind("Animal Handling", "Maximum tame health bonus percent", 50,
      new ConfigDescription("Extra maximum health at handler level 100. Scales linearly with the animal's recorded handler level.", range, attributes));
    damageCap = config.Bind("Animal Handling", "Maximum tame damage bonus percent", 25,
      new ConfigDescription("Extra attack damage at handler level 100. Zero disables this bonus.", range, attributes));
    // Only the health cap needs a rescan of loaded characters, because the damage cap is read
    // again on every hit.
    healthCap.SettingChanged += delegate
    {
      foreach (Character candidate in Character.GetAllCharacters()) Refresh(candidate);
    };
  }

  internal static void SetRank(Component animal, ZNetView view, int rank)
  {
    view.GetZDO().Set("rfh.handler.rank", Mathf.Clamp(rank, 0, 100));
    Refresh(animal.GetComponent<Character>());
  }

  /// <summary>
  /// The rank and percent are multiplied as integers before the float division; rank 40 with 50
  /// percent gives 1 + 2000/10000 = 1.2, and rank 100 with 50 percent gives 1.5.
  /// </summary>
  private static float Factor(int rank, int percent)
  {
    return 1f + Mathf.Clamp(rank, 0, 100) * percent / 10000f;
  }

  private static void Refresh(Character animal)
  {
    if (!animal || animal.IsPlayer()) return;
    ZNetView view = animal.GetComponent<ZNetView>();
    if (!view || !view.IsValid() || !view.IsOwner()) return;
    ZDO zdo = view.GetZDO();
    float current = animal.GetMaxHealth();
    float priorApplied = zdo.GetFloat(AppliedHealth, 0f);
    // Skips animals that were never scaled and are not tamed with a positive rank, so untouched
    // creatures get no ZDO keys.
    if (priorApplied <= 0f && (!animal.IsTamed() || zdo.GetInt("rfh.handler.rank", 0) <= 0)) return;
    // If the live maximum still equals the stored applied value, it is this code's own result, so
    // the stored baseline is reused. With baseline 200 and factor 1.5, the applied value is 300,
    // and a rerun gives 300 again instead of 450.
    float baseline = priorApplied > 0f && current == priorApplied
      ? zdo.GetFloat(BaseHealth, current) : current;
    Apply(animal, view, baseline);
  }

  private static void Apply(Character animal, ZNetView view, float baseline)
  {
    ZDO zdo = view.GetZDO();
    float factor = animal.IsTamed() ? Factor(zdo.GetInt("rfh.handler.rank", 0), healthCap.Value) : 1f;
    float target = baseline * factor;
    float current = animal.GetMaxHealth();
    // A factor of exactly 1 (untamed, rank 0 or cap 0) drops both keys, so Refresh no longer
    // treats the animal as scaled.
    if (factor != 1f)
    {
      if (zdo.GetFloat(BaseHealth, 0f) != baseline) zdo.Set(BaseHealth, baseline);
      if (zdo.GetFloat(AppliedHealth, 0f) != target) zdo.Set(AppliedHealth, target);
    }
    else if (zdo.GetFloat(AppliedHealth, 0f) > 0f)
    {
      zdo.RemoveFloat(BaseHealth.GetStableHashCode());
      zdo.RemoveFloat(AppliedHealth.GetStableHashCode());
    }

    // Returning when the maximum is zero or below avoids a division by zero in the ratio.
    if (current == target || current <= 0f) return;
    // Health keeps its fraction: 150 of 300 gives 0.5, so a new maximum of 360 leaves 180 health.
    float ratio = Mathf.Clamp01(animal.GetHealth() / current);
    animal.SetMaxHealth(target);
    animal.SetHealth(target * ratio);
  }

  [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
  private static class NativeMaximum
  {
    /// <summary>
    /// Each SetMaxHealth call inside SetupMaxHealth becomes a static call to Set. The Character and
    /// float already on the stack become Set's two arguments, so the stack effect is unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
      MethodInfo setter = AccessTools.Method(typeof(Character), "SetMaxHealth");
      foreach (CodeInstruction instruction in instructions)
      {
        if (instruction.Calls(setter))
        {
          instruction.opcode = System.Reflection.Emit.OpCodes.Call;
          instruction.operand = AccessTools.Method(typeof(NativeMaximum), nameof(Set));
        }
        yield return instruction;
      }
    }

    /// <summary>
    /// baseline is the maximum the game computed. Owners of eligible or previously scaled animals
    /// get it scaled; all others get it unchanged.
    /// </summary>
    private static void Set(Character animal, float baseline)
    {
      ZNetView view = animal.GetComponent<ZNetView>();
      if (!animal.IsPlayer() && view && view.IsValid() && view.IsOwner()
          && ((animal.IsTamed() && view.GetZDO().GetInt("rfh.handler.rank", 0) > 0)
            || view.GetZDO().GetFloat(AppliedHealth, 0f) > 0f))
        AnimalCombat.Apply(animal, view, baseline);
      else
        animal.SetMaxHealth(baseline);
    }
  }

  [HarmonyPatch(typeof(Character), "Awake")]
  private static class Loaded
  {
    private static void Postfix(Character __instance) { AnimalCombat.Refresh(__instance); }
  }

  [HarmonyPatch(typeof(Character), "RPC_SetTamed")]
  private static class Tamed
  {
    private static void Postfix(Character __instance) { AnimalCombat.Refresh(__instance); }
  }

  [HarmonyPatch(typeof(Attack), "ModifyDamage")]
  private static class AttackBonus
  {
    /// <summary>
    /// Damage is multiplied by the damage cap factor, for example 1.25 at rank 100 with a 25
    /// percent cap.
    /// </summary>
    private static void Postfix(Humanoid ___m_character, HitData hitData)
    {
      if (!___m_character || ___m_character.IsPlayer() || !___m_character.IsTamed()) return;
      ZNetView view = ___m_character.GetComponent<ZNetView>();
      if (!view || !view.IsValid() || !view.IsOwner()) return;
      float factor = Factor(view.GetZDO().GetInt("rfh.handler.rank", 0), damageCap.Value);
      if (factor != 1f) hitData.m_damage.Modify(factor);
    }
  }
}
