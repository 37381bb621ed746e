/*
 * Harmony patches send the game's input, player, teleport, portal and door calls to
 * BoatShortcutInput and BoatTransport. Prefixes on the three button queries can replace the game's
 * answer. Portal and door use are wrapped in paired enter and exit calls. Postfixes pass on the
 * teleport result and rewrite the hover text.
 */
using System;
using Branomex.Shared.Input;
using HarmonyLib;
using UnityEngine;

namespace TeleportBoats;

/// <summary>
/// Joins the transport code to the game: button queries may be hidden while the hotkey is
/// consumed, the local player's frame drives the hotkey and the arrival, the native teleport
/// result starts the arrival wait, portal and door use mark the transition, and their hover
/// texts get the hotkey hint.
/// </summary>
internal static class BoatPatches
{
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
    private static class ButtonDown
    {
        private static bool Prefix(string name, ref bool __result) => Query(name, ButtonQueryKind.Down, ref __result);
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton))]
    private static class ButtonHeld
    {
        private static bool Prefix(string name, ref bool __result) => Query(name, ButtonQueryKind.Held, ref __result);
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonUp))]
    private static class ButtonUp
    {
        private static bool Prefix(string name, ref bool __result) => Query(name, ButtonQueryKind.Up, ref __result);
    }

    /// <summary>
    /// All three button patches use this. When TrySuppress claims the button, the result is forced
    /// to false and returning false skips the game's own query, so the button reads as not pressed.
    /// Otherwise returning true lets the original query run unchanged.
    /// </summary>
    private static bool Query(string name, ButtonQueryKind kind, ref bool result)
    {
        if (!BoatShortcutInput.TrySuppress(name, kind)) return true;
        result = false;
        return false;
    }

    [HarmonyPatch(typeof(Player), "Update")]
    private static class PlayerFrame
    {
        private static void Postfix(Player __instance)
        {
            // Player.Update runs for every player object, but only the local player's frame drives
            // the hotkey and the arrival checks.
            if (__instance != Player.m_localPlayer) return;
            BoatShortcutInput.ProcessPlayerUpdate(__instance);
            BoatTransport.UpdateAfterNativeArrival(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    private static class NativeTeleport
    {
        private static void Postfix(Player __instance, Vector3 pos, Quaternion rot, bool __result)
        {
            // As a postfix this sees the game's return value, so the recorded result shows whether
            // the native teleport was accepted, together with the requested position and rotation.
            if (__instance == Player.m_localPlayer) BoatTransport.RecordNativeResult(__instance, pos, rot, __result);
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    private static class PortalUse
    {
        private static void Prefix() => BoatTransport.EnterPortalTransition();
        /// <summary>
        /// A Harmony finalizer runs whether Teleport returned or threw, so the portal transition is
        /// always exited. Returning the exception unchanged lets it propagate; it is null when
        /// nothing was thrown.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            BoatTransport.ExitPortalTransition();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Teleport), nameof(Teleport.Interact))]
    private static class DungeonDoorUse
    {
        private static void Prefix() => BoatTransport.EnterDungeonTransition();
        /// <summary>
        /// Same pairing for door use: the dungeon transition is exited even when Interact throws.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            BoatTransport.ExitDungeonTransition();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText))]
    private static class PortalHover
    {
        private static void Postfix(TeleportWorld __instance, ref string __result) =>
            __result = BoatTransport.AppendHoverHint(__result, BoatTransitionKind.Portal, __instance);
    }

    [HarmonyPatch(typeof(Teleport), nameof(Teleport.GetHoverText))]
    private static class DungeonDoorHover
    {
        private static void Postfix(Teleport __instance, ref string __result) =>
            __result = BoatTransport.AppendHoverHint(__result, BoatTransitionKind.Dungeon, __instance);
    }
}
