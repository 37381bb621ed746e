using HarmonyLib;
using UnityEngine;

namespace LeashMe;

/// <summary>
/// Leashed animals go through a portal with their holder: they are moved to where the holder lands.
/// A portal whose opening is lower than one of them is refused. Through a dungeon door, which moves
/// the holder without a distant teleport, they are placed in front of where the holder lands. While
/// the holder lands, the leash does not break for distance.
/// </summary>
internal static class LeashPortal
{
    private const float LandingSeconds = 3f;

    private static Player s_lander;
    private static float s_landingUntil;

    public static bool IsLanding(Player player)
    {
        return player.IsTeleporting() || player == s_lander && Time.time < s_landingUntil;
    }

    private static bool Fits(LeashLink link, TeleportWorld portal)
    {
        var opening = portal.GetComponentInChildren<TeleportWorldTrigger>().GetComponent<Collider>().bounds;
        return link.Tameable.m_character.GetComponent<Collider>().bounds.size.y <= opening.size.y;
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    private static class ThroughPortal
    {
        private static bool Prefix(TeleportWorld __instance, Player player)
        {
            if (player != Player.m_localPlayer || LocalLeash.Links.TrueForAll(link => Fits(link, __instance)))
                return true;
            player.Message(MessageHud.MessageType.Center, "$leashme_portal_too_big");
            return false;
        }

        private static void Postfix(Player player)
        {
            if (player != Player.m_localPlayer || !player.IsTeleporting())
                return;
            s_lander = player;
            s_landingUntil = Time.time + LandingSeconds;
            foreach (var link in LocalLeash.Links)
                link.MoveTo(player.m_teleportTargetPos, player.m_teleportTargetRot, true);
        }
    }

    [HarmonyPatch(typeof(Teleport), nameof(Teleport.Interact))]
    private static class ThroughDoor
    {
        private static void Postfix(Humanoid character)
        {
            if (character is not Player player || player != Player.m_localPlayer || !player.IsTeleporting())
                return;
            s_lander = player;
            s_landingUntil = Time.time + LandingSeconds;
            foreach (var link in LocalLeash.Links)
                link.PlaceAt(player.m_teleportTargetPos, player.m_teleportTargetRot);
        }
    }
}
