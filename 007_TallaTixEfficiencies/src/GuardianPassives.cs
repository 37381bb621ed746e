/*
 * Remembers which guardian powers each player has attuned and gives them one GuardianBlessing
 * apiece. The set lives per Player object and is saved to the player's custom data as a sorted
 * comma list, which Apply merges back in. A Harmony prefix on SetGuardianPower accepts a comma
 * list, records every valid name and passes only the last one on; the postfix then re-applies
 * blessings for the local player. While the feature is enabled, StartGuardianPower is skipped and
 * reports failure.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TallaTix.Efficiencies;

internal static class GuardianPassives
{
    private const string Key = "rfh.attuned.guardians";
    /// <summary>
    /// Keyed weakly by Player instance, so a set goes away with its player object.
    /// </summary>
    private static readonly ConditionalWeakTable<Player, HashSet<string>> attuned = new ConditionalWeakTable<Player, HashSet<string>>();
    private static ConfigEntry<bool> enabled;
    internal static void Configure(ConfigFile config)
    {
        GuardianBlessing.Configure(config);
        enabled=config.Bind("Guardian powers","Passive powers",true,"Powers attuned at sacrificial stones grant continuous guardian bonuses.");
    }
    private static bool Valid(string s)
    {
        // A name counts only with the GP_ prefix, a loaded ObjectDB and a matching status effect.
        return s.StartsWith("GP_",System.StringComparison.Ordinal) && (bool)ObjectDB.instance && (bool)ObjectDB.instance.GetStatusEffect(s.GetStableHashCode());
    }
    internal static void Apply(Player player)
    {
        HashSet<string> remembered=attuned.GetOrCreateValue(player);
        string saved;
        // Saved names that no longer pass Valid are dropped.
        if(player.m_customData.TryGetValue(Key,out saved))remembered.UnionWith(saved.Split(',').Where(Valid));
        string activePower=player.GetGuardianPowerName();
        if(activePower!=null&&Valid(activePower))remembered.Add(activePower);
        // Nothing is written or added for a player with no powers.
        if(remembered.Count==0)return;
        // Ordinal sorting keeps the saved string the same whatever the set's order.
        player.m_customData[Key]=string.Join(",",remembered.OrderBy(x=>x,System.StringComparer.Ordinal));
        foreach(string power in remembered)
        {
            SEMan manager=player.GetSEMan();int hash=GuardianBlessing.EffectName(power).GetStableHashCode();
            // When disabled the blessings are removed; when enabled one is added only if missing,
            // so repeated calls add no duplicates.
            if(!enabled.Value) manager.RemoveStatusEffect(hash,true);
            else if(!manager.GetStatusEffect(hash)) manager.AddStatusEffect(GuardianBlessing.Template(power),false);
        }
    }
    [HarmonyPatch(typeof(Player),nameof(Player.SetGuardianPower))]
    private static class Attune
    {
        private static void Prefix(Player __instance,ref string name)
        {
            if(string.IsNullOrEmpty(name))return;
            string[] valid=name.Split(',').Where(Valid).ToArray();if(valid.Length==0)return;
            attuned.GetOrCreateValue(__instance).UnionWith(valid);
            // "GP_Eikthyr,GP_Moder" becomes "GP_Moder"; a single name passes through unchanged.
            if(name.Contains(","))name=valid.Last();
        }
        private static void Postfix(Player __instance)
        {
            if(__instance==Player.m_localPlayer)Apply(__instance);
        }
    }
    [HarmonyPatch(typeof(Player),nameof(Player.StartGuardianPower))]
    private static class Activation
    {
        private static bool Prefix(ref bool __result)
        {
            // When disabled, returning true lets the game's own method run.
            if(!enabled.Value)return true;
            __result=false;
            return false;
        }
    }
}
