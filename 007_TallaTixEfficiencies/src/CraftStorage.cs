/*
 * Attaches a helper component to each networked container so chests can supply crafting, building
 * and feed troughs, and lets another peer take over a chest's ownership. Register adds the
 * component during Container.Awake, tracks it in Loaded and registers three ownership RPCs. Each
 * Request method does nothing if this peer owns the chest, claims it if unowned, or else asks the
 * current owner by RPC. The matching Grant handler re-checks access and range on the owner, sends
 * the chest's ZDO to the requester and hands over ownership.
 */
using System;
using System.Collections.Generic;
using Jotunn.Extensions;
using HarmonyLib;
using UnityEngine;

namespace TallaTix.Efficiencies;

internal sealed class CraftStorage : MonoBehaviour
{
    /// <summary>
    /// Registered instances; each removes itself when destroyed.
    /// </summary>
    internal static readonly HashSet<CraftStorage> Loaded = new();
    internal Container Chest;
    internal ZNetView View;
    private const string Request = "RFH_CraftStorage";

    /// <summary>
    /// Open-instance delegates to private Container and PrivateArea methods, built once by
    /// reflection.
    /// </summary>
    private static readonly Func<Container, long, bool> access =
        AccessTools.MethodDelegate<Func<Container, long, bool>>(
            AccessTools.Method(typeof(Container), "CheckAccess"));

    private static readonly Func<Container, bool> load =
        AccessTools.MethodDelegate<Func<Container, bool>>(
            AccessTools.Method(typeof(Container), "Load"));

    private static readonly Func<PrivateArea, bool> enabledWard =
        AccessTools.MethodDelegate<Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "IsEnabled"));

    private static readonly Func<PrivateArea, Vector3, float, bool> inside =
        AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(
            AccessTools.Method(typeof(PrivateArea), "IsInside"));

    private static readonly Func<PrivateArea, long, bool> permitted =
        AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(
            AccessTools.Method(typeof(PrivateArea), "IsPermitted"));

    private static readonly AccessTools.FieldRef<List<PrivateArea>> wards =
        AccessTools.StaticFieldRefAccess<List<PrivateArea>>(AccessTools.Field(typeof(PrivateArea), "m_allAreas"));

    [HarmonyPatch(typeof(Container), "Awake")]
    private static class Register
    {
        private static void Postfix(Container __instance, ZNetView ___m_nview)
        {
            // Feed troughs, containers with a missing or invalid net view or no inventory, and
            // objects already carrying the component are skipped, so each container registers at
            // most once.
            if (__instance.GetComponent<FeedTrough>() || !___m_nview || !___m_nview.IsValid() || __instance.GetInventory() == null ||
                __instance.GetComponent<CraftStorage>())
            {
                return;
            }

            var storage = __instance.gameObject.AddComponent<CraftStorage>();
            storage.Chest = __instance;
            storage.View = ___m_nview;
            CraftStorage.Loaded.Add(storage);
            storage.View.Register<long, ZDOID, int>(CraftStorage.Request, storage.Grant);
            storage.View.Register<ZDOID>("RFH_TroughSupply", storage.GrantTrough);
            storage.View.Register<long>("RFH_BuildSupply", storage.GrantBuild);
        }
    }

    private void OnDestroy() => CraftStorage.Loaded.Remove(this);

    private bool Allowed(Player player)
    {
        // Denied when the view is gone, the chest is open here or flagged in use on its ZDO, its
        // wagon is in use, or the container's own check rejects the player ID.
        if (!this.View || !this.View.IsValid() || this.Chest.IsInUse() ||
            this.View.GetZDO().GetInt(ZDOVars.s_inUse) != 0 ||
            this.Chest.m_wagon && this.Chest.m_wagon.InUse() ||
            !CraftStorage.access(this.Chest, player.GetPlayerID()))
        {
            return false;
        }

        // Tombstones may only be used by the player recorded as owner.
        if (this.GetComponent<TombStone>() &&
            this.View.GetZDO().GetLong(ZDOVars.s_owner) != player.GetPlayerID())
        {
            return false;
        }

        return !this.Chest.m_checkGuardStone || CraftStorage.WardAllows(this.transform.position, player);
    }

    internal static bool WardAllows(Vector3 position, Player player)
    {
        // The local player uses the game's static ward check; anyone else is checked against the
        // ward list directly.
        if (player == Player.m_localPlayer)
        {
            return PrivateArea.CheckAccess(position);
        }

        bool inside = false;
        // Only enabled wards covering the position count. Being creator or permitted on any one
        // allows; being inside wards that all refuse denies; being outside every ward allows.
        foreach (var area in CraftStorage.wards())
        {
            if (!area || !CraftStorage.enabledWard(area) || !CraftStorage.inside(area, position, 0f))
            {
                continue;
            }

            inside = true;
            if (area.GetComponent<Piece>().GetCreator() == player.GetPlayerID() ||
                CraftStorage.permitted(area, player.GetPlayerID()))
            {
                return true;
            }
        }

        return !inside;
    }

    internal bool Available(Player player, Vector3 center, int meters, bool owned)
    {
        // Compares squared distances: with meters 20 the chest must lie within a sqrMagnitude of
        // 400 of center. With owned set, this peer must already own the chest.
        return meters > 0 && (this.transform.position - center).sqrMagnitude <= meters * meters &&
            this.Allowed(player) && (!owned || this.View.IsOwner());
    }

    internal void RefreshInventory() => CraftStorage.load(this.Chest);

    internal void RequestOwner(Player player)
    {
        if (this.View.IsOwner())
        {
            return;
        }

        if (!this.View.HasOwner())
        {
            this.View.ClaimOwnership();
            return;
        }

        ZNetView station = player.GetCurrentCraftingStation().GetComponent<ZNetView>();
        if (station && station.IsValid())
        {
            // The station's ID and StationCrafting.Range travel with the request so the owner can
            // verify range itself.
            this.View.InvokeRPC(CraftStorage.Request, player.GetPlayerID(), station.GetZDO().m_uid,
                StationCrafting.Range);
        }
    }

    internal void RequestBuildOwner(Player player)
    {
        if (this.View.IsOwner())
        {
            return;
        }

        if (!this.View.HasOwner())
        {
            this.View.ClaimOwnership();
            return;
        }

        this.View.InvokeRPC("RFH_BuildSupply", player.GetPlayerID());
    }

    private void GrantBuild(long sender, long id)
    {
        Player player = Player.GetPlayer(id);
        ZNetView requester = player ? player.GetComponent<ZNetView>() : null;
        // The sender must own the named player's ZDO, and the chest must be within
        // StationCrafting.Range of that player and owned by this peer.
        if (!requester || !requester.IsValid() || requester.GetZDO().GetOwner() != sender ||
            !this.Available(player, player.transform.position, StationCrafting.Range, true))
        {
            return;
        }

        // The ZDO is sent before ownership changes so the new owner receives the chest's data when
        // it takes over.
        ZDOMan.instance.ForceSendZDO(sender, this.View.GetZDO().m_uid);
        this.View.GetZDO().SetOwner(sender);
    }

    internal void RequestTroughOwner(ZNetView trough)
    {
        if (this.View.IsOwner())
        {
            return;
        }

        if (!this.View.HasOwner())
        {
            this.View.ClaimOwnership();
            return;
        }

        this.View.InvokeRPC("RFH_TroughSupply", trough.GetZDO().m_uid);
    }

    private void GrantTrough(long sender, ZDOID troughId)
    {
        if (!this.View.IsValid() || !this.View.IsOwner())
        {
            return;
        }

        GameObject troughObject = ZNetScene.instance.FindInstance(troughId);
        // The target must be a feed trough whose ZDO the sender owns.
        ZNetView troughView = troughObject && troughObject.GetComponent<FeedTrough>() ?
            troughObject.GetComponent<ZNetView>() : null;
        if (!troughView || !troughView.IsValid() || troughView.GetZDO().GetOwner() != sender)
        {
            return;
        }

        // Access is judged for the trough's creator, not the sender: no matching player, a
        // refusing ward at the trough, or a chest beyond AnimalHandling.ChestRange of it denies
        // the transfer.
        Player owner = Player.GetPlayer(troughObject.GetComponent<Piece>().GetCreator());
        if (!owner || !CraftStorage.WardAllows(troughObject.transform.position, owner) ||
            !this.Available(owner, troughObject.transform.position,
            AnimalHandling.ChestRange.Value, true))
        {
            return;
        }

        ZDOMan.instance.ForceSendZDO(sender, this.View.GetZDO().m_uid);
        this.View.GetZDO().SetOwner(sender);
    }

    private void Grant(long sender, long id, ZDOID stationId, int meters)
    {
        Player player = Player.GetPlayer(id);
        ZNetView requester = player ? player.GetComponent<ZNetView>() : null;
        // Only the current owner grants, and only to a sender that owns the named player and
        // passes Allowed.
        if (!requester || !requester.IsValid() || requester.GetZDO().GetOwner() != sender || !this.View.IsOwner() || !this.Allowed(player))
        {
            return;
        }

        GameObject stationObject = ZNetScene.instance.FindInstance(stationId);
        CraftingStation station = stationObject ? stationObject.GetComponent<CraftingStation>() : null;
        // The player must be in use range of the named station, the requested range 1 to 240
        // meters, and the chest within that range of the station.
        if (!station || !station.InUseDistance(player) || meters < 1 || meters > 240 ||
            (station.transform.position - this.transform.position).sqrMagnitude > meters * meters)
        {
            return;
        }

        ZDO storage = this.View.GetZDO();
        ZDOMan.instance.ForceSendZDO(sender, storage.m_uid);
        storage.SetOwner(sender);
    }
}
