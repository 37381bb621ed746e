/*
 * Defines the components and helper records that track smelters, cooking stations, fires, chests,
 * ground drops and wards for the automation in Plugin, plus reflection handles into private game
 * members. Each MonoBehaviour registers itself with Plugin.Instance in Awake, into a position
 * grid, an id dictionary or a ward list, and removes itself in OnDestroy. StationEntry decides
 * what a station accepts and produces, credits one unit of input into a smelter queue or a cooking
 * slot, checking the ZDO afterwards, and ejects finished cooking slots as new drops. Output
 * records a spawned drop and rechecks it has not changed before it is moved. Api resolves private
 * members once; Validate checks their exact signatures and throws on the first mismatch.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SELDAZO.Autosmelter {
    /// <summary>
    /// Undo record for an inventory. Restore empties the list GetAllItems returns and re-adds the
    /// same item objects with their recorded stack counts, so items added since the snapshot
    /// disappear and stack changes on kept items are reverted.
    /// </summary>
    internal sealed class InventorySnapshot {
        readonly List<ItemDrop.ItemData> items;
        readonly int[] stacks;

        internal InventorySnapshot(Inventory inv) {
            items = new List<ItemDrop.ItemData>(inv.GetAllItems());
            stacks = new int[items.Count];
            // Counts are copied separately because the item objects themselves are shared and
            // their m_stack can change after the snapshot.
            for (int i = 0; i < items.Count; i++) stacks[i] = items[i].m_stack;
        }

        internal void Restore(Inventory inv) {
            inv.GetAllItems().Clear();
            for (int i = 0; i < items.Count; i++) {
                items[i].m_stack = stacks[i];
                inv.GetAllItems().Add(items[i]);
            }
        }
    }

    /// <summary>
    /// Reports ready only after ownership of the view has been held for at least one real-time
    /// second under an unchanged owner revision. For example, gaining ownership at t=10.0 returns
    /// false and starts the timer, t=10.5 still returns false (0.5 &lt; 1), and t=11.0 returns
    /// true; losing ownership resets everything.
    /// </summary>
    internal sealed class Authority {
        ushort revision;
        bool owned;
        float since;

        internal bool Ready(ZNetView v) {
            if (!Plugin.Owned(v)) {
                owned = false;
                return false;
            }
            // A changed revision while owned means ownership moved away and back, so the
            // one-second wait restarts.
            if (!owned || revision != v.GetZDO().OwnerRevision) {
                owned = true;
                revision = v.GetZDO().OwnerRevision;
                since = Time.realtimeSinceStartup;
                return false;
            }
            return Time.realtimeSinceStartup - since >= 1f;
        }
    }

    public sealed class StationEntry : MonoBehaviour {
        internal Smelter Station;
        internal ZNetView View;
        internal float Next;
        internal bool SearchPending;
        ZDOID id;
        internal CookingStation Cooking;
        internal Fireplace Fire;
        internal string LastInput = "not processed";
        internal readonly Grid<ChestEntry>.Cursor InputCursor = new Grid<ChestEntry>.Cursor();
        internal readonly Grid<ChestEntry>.Cursor OutputCursor = new Grid<ChestEntry>.Cursor();
        internal readonly Grid<GroundEntry>.Cursor GroundCursor = new Grid<GroundEntry>.Cursor();
        internal readonly Authority Authority = new Authority();

        void Awake() {
            Station = GetComponent<Smelter>();
            Cooking = GetComponent<CookingStation>();
            Fire = GetComponent<Fireplace>();
            View = GetComponent<ZNetView>();
            // The id is set only for a valid view; otherwise it keeps its default value, and
            // OnDestroy looks up that default.
            if (View != null && View.IsValid()) id = View.GetZDO().m_uid;
            Plugin.Instance.Add(this);
        }

        void OnDestroy() {
            StationEntry current;
            // Removes the mapping only if it still points at this instance, so a newer entry
            // registered under the same id stays.
            if (Plugin.Instance != null && Plugin.Instance.StationsById.TryGetValue(id, out current) && object.ReferenceEquals(current, this))
                Plugin.Instance.StationsById.Remove(id);
        }

        /// <summary>
        /// A station is worked on only if its type is supported, it is active, and Authority
        /// reports stable ownership.
        /// </summary>
        internal bool Safe() { return Available && gameObject.activeInHierarchy && Authority.Ready(View); }
        /// <summary>
        /// Smelters always qualify; cooking stations only when their prefab passes the slot or
        /// food-fuel policy; fireplaces only when they are cooking fires that can be refilled and
        /// do not burn forever.
        /// </summary>
        internal bool Available => Station != null ||
            (Cooking != null && (Policy.AllowedSlotStation(Plugin.Prefab(Cooking.gameObject)) || Policy.FoodFuelStation(Plugin.Prefab(Cooking.gameObject)))) ||
            (Fire != null && Policy.CookingFire(Plugin.Prefab(Fire.gameObject)) && Fire.m_canRefill && !Fire.m_infiniteFuel);
        /// <summary>
        /// Picks the fuel item by priority: smelter, then a cooking station that uses fuel, then a
        /// refillable finite fire; null means there is nothing to fuel.
        /// </summary>
        internal ItemDrop FuelItem => Station != null ? Station.m_fuelItem :
            Cooking != null && Cooking.m_useFuel ? Cooking.m_fuelItem :
            Fire != null && Fire.m_canRefill && !Fire.m_infiniteFuel ? Fire.m_fuelItem :
            null;
        /// <summary>
        /// A cooking station without fuel falls through to the fire branch, which returns 0 when
        /// there is no Fireplace.
        /// </summary>
        internal float MaxFuel => Station != null ? Station.m_maxFuel :
            Cooking != null && Cooking.m_useFuel ? Cooking.m_maxFuel :
            Fire == null ? 0f : Fire.m_maxFuel;
        /// <summary>
        /// Scans the ZDO strings "slot0", "slot1", ... and returns the first empty one. With three
        /// slots where slot0 holds an item and slot1 is empty, the result is 1; it is -1 when the
        /// station has no cooking slots or all are filled.
        /// </summary>
        internal int FreeSlot() {
            if (Cooking == null || Cooking.m_slots == null) return -1;
            for (int i = 0; i < Cooking.m_slots.Length; i++)
                if (View.GetZDO().GetString("slot" + i, "") == "") return i;
            return -1;
        }
        /// <summary>
        /// Smelters compare the ZDO "queued" count with m_maxOre; cooking stations need slot policy
        /// approval and a free slot, and anything else has no input space.
        /// </summary>
        internal bool HasInputSpace => Station != null ?
            View.GetZDO().GetInt("queued", 0) < Station.m_maxOre :
            Cooking != null && Policy.AllowedSlotStation(Plugin.Prefab(Cooking.gameObject)) && FreeSlot() >= 0;

        internal bool Accepts(string prefab) {
            // A cooking station that is Available only through the food-fuel policy still rejects
            // all input here.
            if (Cooking != null && !Policy.AllowedSlotStation(Plugin.Prefab(Cooking.gameObject))) return false;
            if (Station != null) {
                // Conversions missing a source or a result are skipped, so only complete recipes
                // make a prefab acceptable.
                foreach (Smelter.ItemConversion c in Station.m_conversion)
                    if (c != null && c.m_from != null && c.m_to != null && Plugin.Prefab(c.m_from.gameObject) == prefab) return true;
            } else if (Cooking != null) {
                foreach (CookingStation.ItemConversion c in Cooking.m_conversion)
                    if (c != null && c.m_from != null && c.m_to != null && Plugin.Prefab(c.m_from.gameObject) == prefab) return true;
            }
            return false;
        }

        internal bool Produces(string prefab) {
            if (Cooking != null && !Policy.AllowedSlotStation(Plugin.Prefab(Cooking.gameObject))) return false;
            if (Station != null) {
                foreach (Smelter.ItemConversion c in Station.m_conversion)
                    if (c != null && c.m_to != null && Plugin.Prefab(c.m_to.gameObject) == prefab) return true;
            } else if (Cooking != null) {
                foreach (CookingStation.ItemConversion c in Cooking.m_conversion)
                    if (c != null && c.m_to != null && Plugin.Prefab(c.m_to.gameObject) == prefab) return true;
                // The overcooked result also counts as produced when overcooking is enabled, so
                // TryEject can also remove burnt items.
                if (Cooking.m_canOvercookItems && Cooking.m_overCookedItem != null && Plugin.Prefab(Cooking.m_overCookedItem.gameObject) == prefab) return true;
            }
            return false;
        }

        void SetSlot(int slot, string name, float time, int status, bool cheated) {
            CookingSlot.Write(View.GetZDO(), slot, name, time, status, cheated);
        }

        /// <summary>
        /// Returns an undo action for the slot that AddInput will fill next, or a no-op when no
        /// slot can be written. It must be taken before AddInput, because both use the first free
        /// slot.
        /// </summary>
        internal Action SnapshotInput() {
            if (Cooking == null || !Policy.AllowedSlotStation(Plugin.Prefab(Cooking.gameObject)))
                return delegate { };
            int slot = FreeSlot();
            if (slot < 0) return delegate { };
            return new CookingSlot(View.GetZDO(), slot).Restore;
        }

        internal void AddInput(ItemDrop.ItemData item) {
            string prefab = Plugin.Prefab(item.m_dropPrefab);
            // Space and acceptance are checked again here, so a state change since the caller's
            // check raises an exception instead of crediting input.
            if (!HasInputSpace || !Accepts(prefab))
                throw new InvalidOperationException("Station no longer accepts input");
            if (Station != null) {
                ZDO z = View.GetZDO();
                // QueueOre is called through reflection, then checked: the queue must grow by
                // exactly one and the new entry must hold the prefab. For example, with queued=2
                // the result must be queued=3 and "item2" equal to the prefab.
                int count = z.GetInt("queued", 0);
                Api.Queue.Invoke(Station, new object[] { prefab, item.m_cheated });
                if (z.GetInt("queued", 0) != count + 1 || z.GetString("item" + count, "") != prefab)
                    throw new InvalidOperationException("QueueOre failed exact input credit");
            } else {
                int slot = FreeSlot();
                // A cooking slot is written with time 0 and status 0, then read back to confirm
                // the prefab landed.
                SetSlot(slot, prefab, 0f, 0, item.m_cheated);
                if (View.GetZDO().GetString("slot" + slot, "") != prefab)
                    throw new InvalidOperationException("Cooking slot failed exact input credit");
            }
        }

        /// <summary>
        /// Ejects at most one finished item per call and returns true when it spawned one.
        /// </summary>
        internal bool TryEject() {
            if (Cooking == null || !Policy.AllowedSlotStation(Plugin.Prefab(Cooking.gameObject)) || !Safe() || Cooking.m_slots == null) return false;
            ZDO z = View.GetZDO();
            for (int i = 0; i < Cooking.m_slots.Length; i++) {
                string slotItem = z.GetString("slot" + i, "");
                int status = z.GetInt("slotstatus" + i, 0);
                // Only slots with status 1 or 2 are taken; empty slots and status 0, which
                // AddInput writes, are left in place.
                if (slotItem == "" || (status != 1 && status != 2)) continue;
                if (!Produces(slotItem)) continue;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(slotItem);
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null) continue;
                // Read before the slot is cleared, because SetSlot overwrites the cheated flag.
                bool cheated = z.GetBool(ZDOVars.s_cheatedQueued + i, false);
                CookingSlot before = new CookingSlot(z, i);
                long playerID = z.GetLong(ZDOVars.s_playerID + i, 0L);
                // Without a spawn point, the item appears 0.25 units above its own slot.
                Vector3 spawnPosition = Cooking.m_spawnPoint != null ? Cooking.m_spawnPoint.position : Cooking.m_slots[i].position + Vector3.up * 0.25f;
                GameObject clone = null;
                // The slot is cleared before spawning so the same item cannot be ejected twice. If
                // spawning fails before a clone exists, the captured slot state is restored; once
                // a clone exists, the slot stays cleared and the exception is rethrown.
                SetSlot(i, "", 0f, 0, false);
                try {
                    clone = UnityEngine.Object.Instantiate(prefab, spawnPosition, Quaternion.identity);
                    ItemDrop item = clone.GetComponent<ItemDrop>();
                    item.m_itemData.m_stack = 1;
                    if (Cooking.m_spawnFullDurability) item.m_itemData.m_durability = item.m_itemData.m_shared.m_maxDurability;
                    // The crafter is recorded only when the stored player id matches a player
                    // currently in the player list.
                    if (Cooking.m_recordCrafter && playerID != 0L)
                        foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
                            if (player.m_characterID.UserID == playerID) { item.m_itemData.m_crafterID = playerID; item.m_itemData.m_crafterName = player.m_name; break; }
                    ItemDrop.OnCreateNew(item, cheated);
                    // Hands the new drop to Plugin, linked to this station.
                    Plugin.Instance.Capture(item, this);
                } catch {
                    if (clone == null) before.Restore();
                    throw;
                }
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Registers the chest's position in Plugin.Instance.Chests with radius 0. The network view
    /// comes from Container's private m_nview through reflection.
    /// </summary>
    public sealed class ChestEntry : MonoBehaviour {
        internal Container Chest;
        internal ZNetView View;
        internal OwnerHandoff Handoff;

        void Awake() {
            Chest = GetComponent<Container>();
            View = (ZNetView)Api.ChestView.GetValue(Chest);
            // The handoff gets the chest and no drop; it is detached when the chest is destroyed.
            Handoff = new OwnerHandoff(View, Chest, null);
            Refresh();
        }
        internal void Refresh() {
            if (Plugin.Instance == null) return;
            Vector3 p = transform.position;
            Plugin.Instance.Chests.Put(this, p.x, p.z, 0f);
        }
        void OnDestroy() {
            if (Handoff != null) Handoff.Detach();
            if (Plugin.Instance != null) Plugin.Instance.Chests.Remove(this);
        }
    }

    /// <summary>
    /// Registers a dropped item by id and in the Ground grid, but only when its network view is
    /// valid; Born holds the real time of creation.
    /// </summary>
    public sealed class GroundEntry : MonoBehaviour {
        internal ItemDrop Drop;
        internal ZNetView View;
        internal OwnerHandoff Handoff;
        internal double Born;
        ZDOID id;

        void Awake() {
            Drop = GetComponent<ItemDrop>();
            View = GetComponent<ZNetView>();
            Born = Time.realtimeSinceStartup;
            if (View != null && View.IsValid()) {
                id = View.GetZDO().m_uid;
                Plugin.Instance.DropsById[id] = this;
                Handoff = new OwnerHandoff(View, null, Drop);
                Refresh();
            }
        }
        internal void Refresh() {
            if (Plugin.Instance == null) return;
            Vector3 p = transform.position;
            Plugin.Instance.Ground.Put(this, p.x, p.z, 0f);
            // While the plugin is running, each refresh also calls ResumeOutput for this drop.
            if (Plugin.Running) Plugin.Instance.ResumeOutput(Drop);
        }
        void OnDestroy() {
            if (Handoff != null) Handoff.Detach();
            if (Plugin.Instance != null) {
                // The drop is cancelled in Plugin before it leaves the grid and the id map.
                Plugin.Instance.Cancel(Drop);
                Plugin.Instance.Ground.Remove(this);
                GroundEntry current;
                if (Plugin.Instance.DropsById.TryGetValue(id, out current) && object.ReferenceEquals(current, this))
                    Plugin.Instance.DropsById.Remove(id);
            }
        }
    }

    /// <summary>
    /// Sorts a ward by radius into one collection: a NaN, infinite or negative radius goes to
    /// UnsafeWards, a radius above 128 goes to LargeWards, and anything else goes into the Wards
    /// grid with that radius. Each refresh first removes the ward from the other collections; for
    /// example, r=200 removes it from Wards and UnsafeWards and adds it to LargeWards.
    /// </summary>
    public sealed class WardEntry : MonoBehaviour {
        internal PrivateArea Ward;
        void Awake() { Ward = GetComponent<PrivateArea>(); Refresh(); }
        internal void Refresh() {
            if (Plugin.Instance == null) return;
            float r = Ward.m_radius;
            Plugin.Instance.LargeWards.Remove(this);
            if (float.IsNaN(r) || float.IsInfinity(r) || r < 0f) {
                Plugin.Instance.Wards.Remove(this);
                Plugin.Instance.UnsafeWards.Add(this);
                return;
            }
            Plugin.Instance.UnsafeWards.Remove(this);
            if (r > 128f) {
                Plugin.Instance.Wards.Remove(this);
                Plugin.Instance.LargeWards.Add(this);
                return;
            }
            Vector3 p = transform.position;
            Plugin.Instance.Wards.Put(this, p.x, p.z, r);
        }
        void OnDestroy() {
            if (Plugin.Instance != null) {
                Plugin.Instance.Wards.Remove(this);
                Plugin.Instance.UnsafeWards.Remove(this);
                Plugin.Instance.LargeWards.Remove(this);
            }
        }
    }

    /// <summary>
    /// Record of a spawned drop waiting to be moved. It captures an item clone, the stack count,
    /// the owner revision and the station position at creation, and schedules the first attempt at
    /// Born plus Delay.
    /// </summary>
    internal sealed class Output {
        internal readonly ItemDrop Drop;
        internal readonly StationEntry Station;
        internal readonly ZNetView View;
        internal readonly ItemDrop.ItemData Identity;
        internal readonly ushort OwnerRevision;
        internal readonly double Born;
        internal readonly double Delay;
        internal readonly Vector3 Origin;
        internal int Expected;
        internal float Next, Retry = 1f;
        internal bool Cancelled, WaitingHandoff, MoreCandidates;
        internal Output(ItemDrop d, StationEntry s, ZNetView v) {
            Drop = d; Station = s; View = v;
            Identity = d.m_itemData.Clone(); Expected = d.m_itemData.m_stack;
            OwnerRevision = v.GetZDO().OwnerRevision; Born = Time.realtimeSinceStartup;
            // OutputDelay is read once here, so a later change affects only outputs created
            // afterwards.
            Delay = Plugin.Instance.OutputDelay; Next = (float)(Born + Delay);
            Origin = s.transform.position;
        }
        /// <summary>
        /// Every condition must hold. The record must not be cancelled, and the drop and an active
        /// station must still exist. The view must be owned with the same revision. The drop must
        /// not be a piece or picked up, and its stack must still equal a positive Expected. The
        /// item must match Identity and pass OutputProof. The station must have moved less than 0.1
        /// units (a move of exactly 0.1 gives sqrMagnitude 0.01 and fails). The drop must lie
        /// within OutputRange of Origin.
        /// </summary>
        internal bool Valid() {
            return !Cancelled && Drop != null && Station != null && Station.gameObject.activeInHierarchy &&
                Plugin.Owned(View) && View.GetZDO().OwnerRevision == OwnerRevision && !Drop.IsPiece() &&
                !Drop.m_itemData.m_pickedUp && Drop.m_itemData.m_stack == Expected && Expected > 0 &&
                Plugin.Same(Drop.m_itemData, Identity) &&
                OutputProof.Matches(Drop, Expected, true) &&
                (Station.transform.position - Origin).sqrMagnitude < 0.01f &&
                Policy.InRange((Drop.transform.position - Origin).sqrMagnitude, Plugin.Instance.OutputRange);
        }
    }

    /// <summary>
    /// Reflection handles are resolved once, when the type is initialised, and are null if a member
    /// is missing. Validate checks name, static-ness and exact field or return types, throwing
    /// MissingMemberException on the first mismatch.
    /// </summary>
    internal static class Api {
        internal static readonly FieldInfo ChestView = AccessTools.Field(typeof(Container), "m_nview");
        internal static readonly FieldInfo ChestRevision = AccessTools.Field(typeof(Container), "m_lastRevision");
        internal static readonly FieldInfo StationView = AccessTools.Field(typeof(Smelter), "m_nview");
        internal static readonly MethodInfo ChestLoad = AccessTools.Method(typeof(Container), "Load", Type.EmptyTypes);
        internal static readonly MethodInfo ChestSave = AccessTools.Method(typeof(Container), "Save", Type.EmptyTypes);
        internal static readonly MethodInfo ChestAccess = AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) });
        internal static readonly MethodInfo Queue = AccessTools.Method(typeof(Smelter), "QueueOre", new Type[] { typeof(string), typeof(bool) });
        internal static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), "Changed", new Type[] { typeof(bool), typeof(bool) });
        internal static readonly MethodInfo WardEnabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled", Type.EmptyTypes);
        internal static readonly MethodInfo WardInside = AccessTools.Method(typeof(PrivateArea), "IsInside", new Type[] { typeof(Vector3), typeof(float) });
        internal static readonly MethodInfo WardPermitted = AccessTools.Method(typeof(PrivateArea), "IsPermitted", new Type[] { typeof(long) });
        internal static void Validate() {
            RequireField(typeof(Container), "m_nview", typeof(ZNetView));
            // The chest revision must be exactly uint; a wider or signed type fails.
            RequireField(typeof(Container), "m_lastRevision", typeof(uint));
            RequireField(typeof(Smelter), "m_nview", typeof(ZNetView));
            RequireMethod(typeof(Container), "Load", typeof(bool), false);
            RequireMethod(typeof(Container), "Save", typeof(void), false);
            RequireMethod(typeof(Container), "CheckAccess", typeof(bool), false, typeof(long));
            RequireMethod(typeof(Smelter), "QueueOre", typeof(void), false, typeof(string), typeof(bool));
            RequireMethod(typeof(Inventory), "Changed", typeof(void), false, typeof(bool), typeof(bool));
            RequireMethod(typeof(PrivateArea), "IsEnabled", typeof(bool), false);
            RequireMethod(typeof(PrivateArea), "IsInside", typeof(bool), false, typeof(Vector3), typeof(float));
            RequireMethod(typeof(PrivateArea), "IsPermitted", typeof(bool), false, typeof(long));
            // Awake must exist as a parameterless instance method on each of these four types.
            foreach (Type t in new Type[] { typeof(Smelter), typeof(Container), typeof(PrivateArea), typeof(ItemDrop) })
                RequireMethod(t, "Awake", typeof(void), false);
            RequireMethod(typeof(Container), "CheckForChanges", typeof(void), false);
            RequireMethod(typeof(PrivateArea), "UpdateStatus", typeof(void), false);
            RequireMethod(typeof(ItemDrop), "AutoStackItems", typeof(void), false);
            RequireMethod(typeof(ItemDrop), "SlowUpdate", typeof(void), false);
            RequireMethod(typeof(ItemDrop), "Load", typeof(void), false);
            // SaveToZDO and OnCreateNew are the only members here that must be static.
            RequireMethod(typeof(ItemDrop), "SaveToZDO", typeof(void), true, typeof(ItemDrop.ItemData), typeof(ZDO), typeof(int));
            RequireMethod(typeof(ItemDrop), "OnCreateNew", typeof(void), true, typeof(ItemDrop), typeof(bool));
            RequireMethod(typeof(Smelter), "Spawn", typeof(void), false, typeof(string), typeof(int));
            RequireMethod(typeof(CookingStation), "Awake", typeof(void), false);
            RequireMethod(typeof(CookingStation), "UpdateCooking", typeof(void), false);
            RequireField(typeof(CookingStation), "m_slots", typeof(Transform[]));
            RequireField(typeof(CookingStation), "m_conversion", typeof(List<CookingStation.ItemConversion>));
            RequireField(typeof(CookingStation), "m_useFuel", typeof(bool));
            RequireField(typeof(CookingStation), "m_recordCrafter", typeof(bool));
            RequireField(typeof(CookingStation), "m_fuelItem", typeof(ItemDrop));
            RequireField(typeof(CookingStation), "m_maxFuel", typeof(int));
            RequireMethod(typeof(Fireplace), "Awake", typeof(void), false);
            RequireField(typeof(Fireplace), "m_canRefill", typeof(bool));
            RequireField(typeof(Fireplace), "m_infiniteFuel", typeof(bool));
            RequireField(typeof(Fireplace), "m_fuelItem", typeof(ItemDrop));
            RequireField(typeof(Fireplace), "m_maxFuel", typeof(float));
        }
        /// <summary>
        /// Requires an instance field whose declared type equals the expected type exactly, so a
        /// subclass or base type fails.
        /// </summary>
        static void RequireField(Type owner, string name, Type expected) {
            FieldInfo f = AccessTools.Field(owner, name);
            if (f == null || f.IsStatic || f.FieldType != expected)
                throw new MissingMemberException("Unsupported game API: " + owner.FullName + "." + name + " must be an instance field of type " + expected.FullName);
        }
        /// <summary>
        /// Looks up the overload by exact parameter types, then requires a matching static flag and
        /// an identical return type; the error lists the parameters' short type names.
        /// </summary>
        static void RequireMethod(Type owner, string name, Type result, bool isStatic, params Type[] args) {
            MethodInfo m = AccessTools.Method(owner, name, args, null);
            if (m == null || m.IsStatic != isStatic || m.ReturnType != result)
                throw new MissingMemberException("Unsupported game API: " + owner.FullName + "." + name + "(" + string.Join(",", Array.ConvertAll(args, t => t.Name)) + ") must return " + result.Name + "; static=" + isStatic);
        }
    }
}
