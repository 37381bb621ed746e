using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx.Configuration;

namespace TallaTix.Efficiencies;

internal static class WoodCutting
{
    /// <summary>
    /// Axe hits carry the woodcutting rank in m_weakSpot as RankTag plus 0 to 100. Values outside
    /// 23000 to 23100 read as rank 0.
    /// </summary>
    private const short RankTag = 23000;
    // The rank rides to the log on the log's own ZDO.
    private const string FallingRank = "rfh.woodcut.fellingRank";

    private static ConfigEntry<bool> autoStumps;
    private static HitData currentChop;

    internal static void Configure(ConfigFile config)
    {
        autoStumps = config.Bind("Wood Cutting", "Auto-cut stumps", true,
            "Clear the new stump when an axe fells its tree.");
    }

    internal static void TagAxeHit(IDestructible target, HitData hit, ItemDrop.ItemData weapon)
    {
        // Only untagged hits (weak spot -1) are tagged, so a real weak spot is never overwritten.
        if ((target is not (TreeBase or TreeLog)) || hit.m_weakSpot != -1 ||
            weapon?.m_shared.m_skillType != Skills.SkillType.Axes || hit.m_damage.m_chop <= 0f) return;
        if (hit.GetAttacker() is not Player player || player != Player.m_localPlayer) return;
        // Clamping keeps the tag inside 23000 to 23100.
        int rank = Mathf.Clamp((int)player.GetSkillLevel(Skills.SkillType.WoodCutting), 0, 100);
        hit.m_weakSpot = (short)(RankTag + rank);
    }

    private static int Rank(HitData hit)
    {
        if (hit is null || hit.m_weakSpot < 23000 || hit.m_weakSpot > 23100) return 0;
        return hit.m_weakSpot - 23000;
    }

    private static readonly HashSet<string> forestryDrops = new()
    {
        "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood", "FirCone", "PineCone",
        "BirchSeeds", "BeechSeeds", "Acorn",
    };

    [HarmonyPatch]
    private static class WoodDamage
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(TreeBase), "RPC_Damage");
            yield return AccessTools.Method(typeof(TreeLog), "RPC_Damage");
        }

        private static void Prefix(HitData hit, out HitData __state)
        {
            // The previous chop is kept and restored by the finalizer, so nested or throwing
            // damage calls never leave a stale tag behind.
            __state = currentChop;
            currentChop = hit.m_weakSpot is >= 23000 and <= 23100 ? hit : null;
        }

        private static void Finalizer(HitData __state) => currentChop = __state;

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo total = AccessTools.Method(typeof(HitData), nameof(HitData.GetTotalDamage));

            foreach (CodeInstruction line in instructions)
            {
                yield return line;
                if (!line.Calls(total)) continue;
                // Passes the tree or log as the second Boost argument, after the total damage
                // already on the stack.
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return CodeInstruction.Call(typeof(WoodDamage), nameof(Boost));
            }
        }

        private static float Boost(float damage, UnityEngine.Component target)
        {
            int rank = WoodCutting.Rank(currentChop);
            if (rank == 0 || damage <= 0f || currentChop.m_damage.m_chop <= 0f) return damage;
            // Rank 100 with 20 chop adds 10 damage, and the doubling chance reaches 25%.
            float boost = damage + currentChop.m_damage.m_chop * rank * 0.005f;
            if (Random.value < rank * 0.0025f) boost *= 2f;
            // The finishing chance runs from 10% at rank 10 to 50% at rank 100. The hit then deals
            // at least the stored health, with m_health as the fallback.
            if (rank >= 10 && Random.value < 0.1f + (rank - 10) * 0.0044444446f)
            {
                float ground = target is TreeBase trunk ? trunk.m_health : ((TreeLog)target).m_health;
                boost = Mathf.Max(boost, target.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, ground));
            }
            return boost;
        }
    }

    [HarmonyPatch]
    private static class Yield
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(TreeBase), "RPC_Damage");
            yield return AccessTools.Method(typeof(TreeLog), "Destroy");
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo getList = AccessTools.Method(typeof(DropTable), nameof(DropTable.GetDropList), System.Type.EmptyTypes);

            foreach (CodeInstruction line in instructions)
            {
                yield return line;
                if (!line.Calls(getList)) continue;
                yield return CodeInstruction.Call(typeof(WoodCutting.Yield), nameof(AddBonus));
            }
        }

        private static List<GameObject> AddBonus(List<GameObject> drops)
        {
            int rank = WoodCutting.Rank(currentChop);
            if (rank == 0) return drops;
            // Rank 73 gives one sure extra per forestry drop plus a 23/50 chance of a second.
            int wholeDrops = rank / 50;
            int chance = rank % 50;
            // Walks backwards from the original last entry, so appended copies are never revisited
            // or multiplied again.
            for (int i = drops.Count - 1; i >= 0; i--)
            {
                GameObject prefab = drops[i];
                if (!prefab || !forestryDrops.Contains(prefab.name)) continue;
                for (int added = 0; added < wholeDrops; added++) drops.Add(prefab);
                if (chance > 0 && Random.value < chance / 50f) drops.Add(prefab);
            }
            return drops;
        }
    }

    [HarmonyPatch(typeof(TreeBase), "SpawnLog")]
    private static class Fell
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo stumpField = AccessTools.Field(typeof(TreeBase), nameof(TreeBase.m_stubPrefab));
            MethodInfo scale = AccessTools.Method(typeof(ZNetView), "SetLocalScale", new[] { typeof(Vector3) });
            bool stump = false;

            foreach (CodeInstruction line in instructions)
            {
                // Once the stump prefab field has been read, every later scale call is treated as
                // the stump.
                if (line.LoadsField(stumpField)) stump = true;
                if (!line.Calls(scale))
                {
                    yield return line;
                    continue;
                }
                yield return new CodeInstruction(stump ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
                yield return CodeInstruction.Call(typeof(WoodCutting.Fell), nameof(ScaleNewPiece));
            }
        }

        private static void ScaleNewPiece(ZNetView piece, Vector3 scale, bool stump)
        {
            // The replaced call still applies the scale first.
            piece.SetLocalScale(scale);
            // Only the owner writes the ZDO or destroys the stump, and only while a tagged chop is
            // in progress.
            if (currentChop is null || !piece.IsValid() || !piece.IsOwner()) return;
            if (stump)
            {
                if (autoStumps.Value) piece.GetComponent<Destructible>()?.Destroy(currentChop);
                return;
            }
            if (WoodCutting.Rank(currentChop) > 0)
                piece.GetZDO().Set(FallingRank, WoodCutting.Rank(currentChop));
        }
    }

    [HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
    private static class FallingImpact
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo damage = AccessTools.Method(typeof(IDestructible), nameof(IDestructible.Damage));
            bool outgoing = true;

            foreach (CodeInstruction line in instructions)
            {
                // Only the first Damage call is replaced, and Hit must make that call itself.
                if (outgoing && line.Calls(damage))
                {
                    outgoing = false;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(WoodCutting.FallingImpact), nameof(Hit));
                }
                else yield return line;
            }
        }

        private static void Hit(IDestructible target, HitData hit, ImpactEffect source)
        {
            if (source.TryGetComponent(out TreeLog log) && source.TryGetComponent(out ZNetView piece) && piece.IsValid())
                hit.m_damage.Modify(1f + Mathf.Clamp(piece.GetZDO().GetInt(FallingRank), 0, 100) * 0.06f);
            target.Damage(hit);
        }
    }
}
