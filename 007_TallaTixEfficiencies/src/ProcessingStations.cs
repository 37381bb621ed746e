using HarmonyLib;
using TallaTix.Blacksmithing;
using UnityEngine;

namespace TallaTix.Efficiencies;

/// <summary>
/// Turns on the overhaul's processing stations. A player who loads ore or fuel by hand, or whose
/// automatic loading feeds a station, sets the station's processing rank and is rewarded.
/// </summary>
internal static class ProcessingStations
{
    private const float ManualRange = 15f;
    private const float AutoRange = 40f;

    internal static void Configure()
    {
        ForgePlugin.EnableProcessingStations();
        ForgePlugin.ProcessingAutoLoad += AutomaticLoad;
    }

    /// <summary>Detaches the automatic loading handler.</summary>
    internal static void Shutdown()
    {
        ForgePlugin.ProcessingAutoLoad -= AutomaticLoad;
    }

    private static void AutomaticLoad(Smelter machine, Player player)
    {
        Credit(machine, player, true);
    }

    /// <summary>
    /// Within range of the station, sets its processing rank from the player's level and rewards
    /// the player, locally or through an RPC to the player's client.
    /// </summary>
    private static void Credit(Smelter machine, Player player, bool automatic)
    {
        // Automatic loads reach 40 units and hand loads 15, measured from the station.
        if (!player || player.IsDead() || Vector3.Distance(player.transform.position, machine.transform.position) > (automatic ? AutoRange : ManualRange))
            return;
        ZNetView view = player.GetComponent<ZNetView>();
        // No reward when the station's rank could not be set.
        if (!view || !view.IsValid() || !ForgePlugin.SetProcessingRank(machine, Gathering.Level(player)))
            return;
        if (player == Player.m_localPlayer)
            Gathering.Reward(player, automatic);
        else
            machine.GetComponent<ZNetView>().InvokeRPC(view.GetZDO().GetOwner(), RewardRpc, automatic);
    }

    /// <summary>Credits the player whose client sent the load.</summary>
    private static void Manual(Smelter machine, long sender)
    {
        // Finds the player whose ZDO the sender owns. If none matches, nothing is credited.
        foreach (Player player in Player.GetAllPlayers())
        {
            ZNetView view = player.GetComponent<ZNetView>();
            if (view && view.IsValid() && view.GetZDO().GetOwner() == sender)
            {
                Credit(machine, player, false);
                break;
            }
        }
    }

    private static bool Owned(Smelter machine, ZNetView view)
    {
        return ForgePlugin.IsProcessingStation(machine) && view && view.IsValid() && view.IsOwner();
    }

    private const string RewardRpc = "tallatix.processing.loaded";

    /// <summary>
    /// Registers the reward RPC on processing stations; it is accepted only from the station's
    /// owner and within range.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), "Awake")]
    [HarmonyPriority(Priority.Last)]
    private static class Ready
    {
        private static void Postfix(Smelter __instance, ZNetView ___m_nview)
        {
            if (!ForgePlugin.IsProcessingStation(__instance))
                return;
            ___m_nview.Register<bool>(RewardRpc, (sender, automatic) =>
            {
                Player player = Player.m_localPlayer;
                // Only the station's owner may send this. The range is checked again against the
                // local player.
                if (!player || !___m_nview.IsValid() || ___m_nview.GetZDO().GetOwner() != sender ||
                    Vector3.Distance(player.transform.position, __instance.transform.position) > (automatic ? AutoRange : ManualRange))
                {
                    return;
                }
                Gathering.Reward(player, automatic);
            });
        }
    }

    /// <summary>Rewards a manual ore load once the queue grew by exactly one.</summary>
    [HarmonyPatch(typeof(Smelter), "RPC_AddOre")]
    private static class Material
    {
        private static void Prefix(Smelter __instance, ZNetView ___m_nview, out int __state)
        {
            // -1 marks a station that is not owned here or not a processing station, and the
            // postfix then skips it.
            __state = Owned(__instance, ___m_nview) ? ___m_nview.GetZDO().GetInt(ZDOVars.s_queued, 0) : -1;
        }

        private static void Postfix(Smelter __instance, ZNetView ___m_nview, long sender, int __state)
        {
            // Exactly one more queued item. A failed or larger change earns nothing.
            if (__state >= 0 && ___m_nview.GetZDO().GetInt(ZDOVars.s_queued, 0) == __state + 1)
                Manual(__instance, sender);
        }
    }

    /// <summary>Rewards a manual fuel load once the stored fuel rose by exactly one.</summary>
    [HarmonyPatch(typeof(Smelter), "RPC_AddFuel")]
    private static class Fuel
    {
        private static void Prefix(Smelter __instance, ZNetView ___m_nview, out float __state)
        {
            // NaN marks a skipped call. It never compares equal, and stations without fuel are
            // excluded.
            __state = Owned(__instance, ___m_nview) && __instance.m_maxFuel > 0 ? ___m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : float.NaN;
        }

        private static void Postfix(Smelter __instance, ZNetView ___m_nview, long sender, float __state)
        {
            // Exact comparison: only a rise of precisely 1 fuel counts.
            if (!float.IsNaN(__state) && ___m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) == __state + 1f)
                Manual(__instance, sender);
        }
    }
}
