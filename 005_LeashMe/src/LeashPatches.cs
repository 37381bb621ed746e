using HarmonyLib;

namespace LeashMe;

/// <summary>
/// Puts a LeashLink on every tameable, and turns using a tamed animal while holding the leash into
/// leashing or unleashing it. The hover text names the action.
/// </summary>
internal static class LeashPatches
{
    /// <summary>
    /// Leashes the animal unless the leash is too weak for it or already leads as many animals as it
    /// can (led counts them).
    /// </summary>
    public static bool TryLeash(LeashLink link, Player player, ItemDrop.ItemData leash, int led)
    {
        if (!LeashItem.IsStrongEnough(leash, link.Tameable))
        {
            player.Message(MessageHud.MessageType.Center, "$leashme_too_weak");
            return false;
        }

        if (led >= LeashItem.MaxAnimals)
        {
            player.Message(MessageHud.MessageType.Center, "$leashme_limit");
            return false;
        }

        link.RequestLeash(player);
        return true;
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
    private static class AttachLink
    {
        private static void Postfix(Tameable __instance)
        {
            LeashLink.Attach(__instance);
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    private static class HoverText
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            var player = Player.m_localPlayer;
            if (!player || LeashItem.GetHeld(player) == null || !__instance.GetComponent<LeashLink>())
                return;
            if (LeashLink.GetHolder(__instance) == player.GetZDOID())
                __result += Localization.instance.Localize("\n[$KEY_Use] $leashme_detach");
            else if (LeashLink.CanLeash(__instance, player))
                __result += Localization.instance.Localize("\n[$KEY_Use] $leashme_attach");
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
    private static class Use
    {
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, ref bool __result)
        {
            var link = __instance.GetComponent<LeashLink>();
            var player = user as Player;
            var leash = player ? LeashItem.GetHeld(player) : null;
            // without the leash in hand, using the animal does what it always does, unless it is
            // bound (led or tied): then a player's command to it is refused
            if (hold || !link || leash == null || player != Player.m_localPlayer)
                return hold || !link || !LeashLink.IsBound(__instance.m_nview);
            if (LeashLink.GetHolder(__instance) == player.GetZDOID())
                link.RequestRelease();
            else if (LeashLink.CanLeash(__instance, player))
                TryLeash(link, player, leash, LocalLeash.Count);
            else
                return !LeashLink.IsBound(__instance.m_nview);
            __result = true;
            return false;
        }
    }
}
