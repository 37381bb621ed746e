/*
 * Lets building placement draw materials from storage within StationCrafting.Range as well as from
 * the player's inventory. Count and Has replace the inventory checks inside
 * Player.HaveRequirements and add cached chest totals. The Display postfix shows those combined
 * totals on cost rows. In UpdatePlacement, Place plans items from the inventory and then from
 * chests, requests chest ownership, debits and places, and reports through a new local whether it
 * paid. Pay then skips vanilla consumption when it did. A range of 0 leaves every part on vanilla
 * behavior.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TallaTix.Efficiencies {
    internal static class BuildingSupply {
        /// <summary>
        /// viewer, radius and expires key the cached totals. A different player, a different range
        /// or passing expires makes the next Count rescan, and setting expires to 0 forces a
        /// rescan.
        /// </summary>
        private static Player viewer;
        private static int radius;
        private static float expires;
        /// <summary>
        /// Summed stack sizes in nearby storage, keyed by item shared name. The player's own
        /// inventory is never included here; Count adds it separately.
        /// </summary>
        private static readonly Dictionary<string, int> totals = new();
        private static bool payingCheated;

        private static IEnumerable<CraftStorage> Nearby(Player p, bool owned) {
            return CraftStorage.Loaded.Where(s => s && s.Available(p, p.transform.position, StationCrafting.Range, owned));
        }

        /// <summary>
        /// Stands in for Inventory.CountItems. Chests are added only for the local player's own
        /// inventory, with any quality (-1), world filtering on and a nonzero range. Every other
        /// call gets the plain inventory count.
        /// </summary>
        private static int Count(Inventory inventory, string name, int quality, bool world) {
            int local = inventory.CountItems(name, quality, world);
            Player p = Player.m_localPlayer;
            if (!p || p.GetInventory() != inventory || StationCrafting.Range == 0 || quality != -1 || !world) return local;
            // Rebuilds at most once every 0.35 s of unscaled time, so counts within that window
            // reuse one scan of the chests.
            if (viewer != p || radius != StationCrafting.Range || Time.unscaledTime >= expires) {
                totals.Clear();
                viewer = p;
                radius = StationCrafting.Range;
                expires = Time.unscaledTime + 0.35f;
                foreach (CraftStorage s in Nearby(p, false)) {
                    foreach (ItemDrop.ItemData item in s.Chest.GetInventory().GetAllItems()) {
                        if (item.m_worldLevel < Game.m_worldLevel) continue;
                        string key = item.m_shared.m_name;
                        totals.TryGetValue(key, out int have);
                        // Sums in long and clamps, so 2,000,000,000 plus a stack of 500,000,000
                        // stores int.MaxValue instead of wrapping negative.
                        totals[key] = (int)Math.Min(int.MaxValue, (long)have + item.m_stack);
                    }
                }
            }
            totals.TryGetValue(name, out int remote);
            return (int)Math.Min(int.MaxValue, (long)local + remote);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class Requirements {
            // Each replacement is a static method that takes the Inventory as its first parameter,
            // so the stack layout of the instance call fits unchanged.
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) {
                return Transpilers.MethodReplacer(Transpilers.MethodReplacer(code,
                    AccessTools.Method(typeof(Inventory), nameof(Inventory.CountItems)),
                    AccessTools.Method(typeof(BuildingSupply), nameof(Count))),
                    AccessTools.Method(typeof(Inventory), nameof(Inventory.HaveItem), new[] { typeof(string), typeof(bool) }),
                    AccessTools.Method(typeof(BuildingSupply), nameof(Has)));
            }
        }

        private static bool Has(Inventory inventory, string name, bool world) {
            return Count(inventory, name, -1, world) > 0;
        }

        // Cost text must help because placement now accepts nearby storage.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
        private static class Display {
            /// <summary>
            /// Replaces the amount text with the combined count. For example, 3 carried plus 7 in a
            /// chest against a cost of 5 shows 10/5 in white. A shortfall keeps the color vanilla
            /// set.
            /// </summary>
            private static void Postfix(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, bool __result) {
                if (!__result || quality != 0 || player != Player.m_localPlayer || StationCrafting.Range == 0) return;
                int have = Count(player.GetInventory(), req.m_resItem.m_itemData.m_shared.m_name, -1, true);
                TMP_Text text = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
                int need = req.GetAmount(0);
                text.text = $"{have}/{need}";
                if (have >= need) text.color = Color.white;
            }
        }

        // Only commitment debits; probes and cursor motion stay side-effect free.
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
        private static class Build {
            /// <summary>
            /// TryPlacePiece calls become Place, with the address of a new bool local pushed as its
            /// out argument. ConsumeResources calls become Pay, with that local's value pushed
            /// last. The original call instructions are dropped.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, ILGenerator generator) {
                LocalBuilder paid = generator.DeclareLocal(typeof(bool));
                var place = AccessTools.Method(typeof(Player), nameof(Player.TryPlacePiece));
                var pay = AccessTools.Method(typeof(Player), nameof(Player.ConsumeResources));
                foreach (CodeInstruction i in code) {
                    if (!i.Calls(place) && !i.Calls(pay)) {
                        yield return i;
                        continue;
                    }
                    bool placing = i.Calls(place);
                    CodeInstruction value = new(placing ? OpCodes.Ldloca : OpCodes.Ldloc, paid);
                    // Labels move to the inserted load, so branches that targeted the original
                    // call still reach the replacement.
                    value.MoveLabelsFrom(i);
                    yield return value;
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(BuildingSupply), placing ? nameof(Place) : nameof(Pay)));
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static class Provenance {
            private static bool Cheated(Inventory inv, Piece.Requirement[] req, int quality, bool world) {
                return payingCheated || inv.ItemCheated(req, quality, world);
            }

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) {
                return Transpilers.MethodReplacer(code,
                    AccessTools.Method(typeof(Inventory), nameof(Inventory.ItemCheated), new[] { typeof(Piece.Requirement[]), typeof(int), typeof(bool) }),
                    AccessTools.Method(typeof(Provenance), nameof(Cheated)));
            }
        }

        private static bool Place(Player player, Piece piece, out bool paid) {
            paid = false;
            // Remote players, a zero range, the no-cost cheat and the piece's free-build global
            // key all use vanilla placement with paid false, so Pay lets vanilla consume.
            if (player != Player.m_localPlayer || StationCrafting.Range == 0 || player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return player.TryPlacePiece(piece);
            Dictionary<string, int> needed = new();
            foreach (Piece.Requirement r in piece.m_resources) {
                // Missing items, upgrader resources and non-positive amounts are skipped. Rows for
                // the same item merge, so rows of 2 and 3 need 5, and checked throws on overflow.
                if (!r.m_resItem || r.m_upgraderResource || r.GetAmount(0) <= 0) continue;
                string key = r.m_resItem.m_itemData.m_shared.m_name;
                needed.TryGetValue(key, out int soFar);
                needed[key] = checked(soFar + r.GetAmount(0));
            }
            StationCrafting.Plan plan = new();
            // Plans up to the remaining need from each stack. With 5 needed, a 3-stack plans 3,
            // then a 10-stack plans 2 and removes the name.
            void Take(Inventory inventory, CraftStorage storage) {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems()) {
                    string key = item.m_shared.m_name;
                    if (item.m_worldLevel < Game.m_worldLevel || !needed.TryGetValue(key, out int left)) continue;
                    int take = Math.Min(left, item.m_stack);
                    if (take <= 0) continue;
                    plan.Lines.Add((new StationCrafting.Source { Inventory = inventory, Stack = item, Storage = storage }, take));
                    if (take == left) needed.Remove(key); else needed[key] = left - take;
                    if (needed.Count == 0) return;
                }
            }

            Take(player.GetInventory(), null);
            // If the inventory alone covers the cost, the plan is discarded and vanilla placement
            // and consumption handle it.
            if (needed.Count == 0) return player.TryPlacePiece(piece);
            foreach (CraftStorage s in Nearby(player, false).OrderByDescending(s => s.View.IsOwner()).ThenBy(s => (player.transform.position - s.transform.position).sqrMagnitude)) {
                s.RefreshInventory();
                Take(s.Chest.GetInventory(), s);
                if (needed.Count == 0) break;
            }
            // The cached count said there was enough but the scan fell short, so expiring the
            // cache makes the next Count reflect what was just found.
            if (needed.Count != 0) {
                expires = 0;
                player.Message(MessageHud.MessageType.Center, "Building materials changed or storage is busy.");
                return false;
            }
            // Ownership is requested for each planned chest. Placement waits for another attempt
            // unless all of them are now available as owned.
            foreach (CraftStorage s in plan.Lines.Select(l => l.Item1.Storage).Where(s => s).Distinct()) s.RequestBuildOwner(player);
            if (plan.Lines.Any(l => l.Item1.Storage && !l.Item1.Storage.Available(player, player.transform.position, StationCrafting.Range, true))) {
                player.Message(MessageHud.MessageType.Center, "Waiting for chest ownership. Place again.");
                return false;
            }
            // Committed records the placement result. The finally block then clears the flag,
            // expires the cache and finishes the plan on every path, including a failed debit.
            try {
                payingCheated = plan.Cheated;
                if (!plan.Debit()) return false;
                paid = player.TryPlacePiece(piece);
                plan.Committed = paid;
                return paid;
            } finally {
                payingCheated = false;
                expires = 0;
                plan.Finish();
            }
        }

        /// <summary>
        /// When Place reported paid, the plan's debit already took the materials, so vanilla
        /// consumption is skipped.
        /// </summary>
        private static void Pay(Player player, Piece.Requirement[] req, int quality, int itemQuality, int multiplier, bool paid) {
            if (!paid) player.ConsumeResources(req, quality, itemQuality, multiplier);
        }
    }
}
