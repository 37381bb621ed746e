/*
 * Adds a craftable stock lead and lets a player tether a tameable animal so it follows them.
 * Register builds the item once vanilla prefabs exist, and a patch on Tameable.Awake gives each
 * networked tameable a StockLead component, a per-instance RPC and, when it has a BaseAI, an entry
 * in a weak lookup table. Hotbar use, interaction and Tameable.UseItem all send the same RPC. The
 * network owner's Request validates it and writes the holder's player ID into the animal's ZDO
 * under the Handler key, where 0 means free. Every UpdateAI postfix reads that key to draw the
 * rope, release the lead when a drop condition holds, or steer the animal toward the holder.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

#nullable disable

namespace TallaTix.Efficiencies
{
    internal sealed class StockLead : MonoBehaviour
    {
        private const string Prefab = "RFH_StockLead";
        private const string Rpc = "rfh.stocklead";
        /// <summary>
        /// ZDO key holding the player ID of whoever holds the lead; 0 means nobody does.
        /// </summary>
        private static readonly int Handler = "rfh.lead.handler".GetStableHashCode();
        /// <summary>
        /// Lets the UpdateAI postfix find the component from its BaseAI; the weak table does not
        /// keep destroyed AIs alive.
        /// </summary>
        private static readonly ConditionalWeakTable<BaseAI, StockLead> animals = new();
        /// <summary>
        /// Bound once so Steer can call BaseAI.Follow directly through AccessTools, whatever its
        /// access level.
        /// </summary>
        private static readonly Action<BaseAI, GameObject, float> follow = AccessTools.MethodDelegate<Action<BaseAI, GameObject, float>>(
            AccessTools.Method(typeof(BaseAI), nameof(BaseAI.Follow)));
        /// <summary>
        /// One rope material shared by the coil mesh and every tether line; it is created in
        /// Register.
        /// </summary>
        private static Material cord;
        private ZNetView view;
        private Character animal;
        private Player handler;
        private LineRenderer tether;
        private Transform hand;

        internal static void Configure()
        {
            // Must run before vanilla prefabs become available, because Register only runs from
            // this event.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private static void Register()
        {
            var config = new ItemConfig
            {
                Name = "Stock lead",
                Description = "Keep on your hotbar and press Use on a tameable animal. Upgrade for starred animals. Use again to release.",
                CraftingStation = "piece_workbench",
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig("LeatherScraps", 4, 2, true),
                    new RequirementConfig("Resin", 1, 1, true)
                }
            };
            // Clones the Club prefab as a base, then overrides its data so it becomes a single,
            // durability-free item with quality 1 to 3.
            var lead = new CustomItem(Prefab, "Club", config);
            var shared = lead.ItemDrop.m_itemData.m_shared;
            shared.m_maxQuality = 3;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_useDurability = false;
            shared.m_maxStackSize = 1;
            shared.m_weight = 1f;
            // Falls back to the prefab root when the club has no "attach" child.
            var attach = lead.ItemPrefab.transform.Find("attach") ?? lead.ItemPrefab.transform;
            cord = MakeRopeMaterial();
            // Hides every club renderer, including inactive ones, so only the generated coil
            // shows.
            foreach (var renderer in lead.ItemPrefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            var coil = new GameObject("Braided leather coil");
            coil.transform.SetParent(attach, false);
            coil.AddComponent<MeshFilter>().sharedMesh = MakeCoil();
            coil.AddComponent<MeshRenderer>().sharedMaterial = cord;
            // Reads the whole embedded resource as bytes for AssetUtils.LoadImage; the sprite's
            // pivot is at its centre.
            using var stream = typeof(StockLead).Assembly.GetManifestResourceStream("Hearthwright.StockLead.png");
            using var reader = new BinaryReader(stream);
            var icon = AssetUtils.LoadImage(reader.ReadBytes((int)stream.Length));
            shared.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f)) };
            ItemManager.Instance.AddItem(lead);
            // Unsubscribes so later prefab reloads do not register the item a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
        }

        private static Material MakeRopeMaterial()
        {
            var helper = new GameObject("Rope material source");
            // Borrows the default sprite material through a throwaway SpriteRenderer, then
            // destroys the helper at once.
            var material = new Material(helper.AddComponent<SpriteRenderer>().sharedMaterial) { name = "Hearthwright twisted flax" };
            UnityEngine.Object.DestroyImmediate(helper);
            var texture = new Texture2D(64, 32, TextureFormat.RGBA32, true) { name = "Twisted flax fibres", wrapMode = TextureWrapMode.Repeat };
            var pixels = new Color32[64 * 32];
            for (int row = 0; row < 32; row++)
                for (int column = 0; column < 64; column++)
                {
                    // Maps the 64x32 texture to the rope's length and circumference; the
                    // half-pixel offset centres each row.
                    float along = column / 64f, around = (row + .5f) / 32f;
                    // Two diagonal bands wrap around the rope and give the twisted-strand look;
                    // fibres adds a finer diagonal ripple.
                    float warp = .5f + .5f * Mathf.Cos(Mathf.PI * 2 * (2f * along + around));
                    float fibres = .5f + .5f * Mathf.Cos(Mathf.PI * 2 * (10f * along + 5f * around));
                    // Peaks at the middle row to shade the rope as round: row 0 gives about 0.05,
                    // so it is nearly the dark colour, while rows 15 and 16 give almost 1.
                    float highlight = Mathf.Sin(Mathf.PI * around);
                    pixels[row * 64 + column] = Color.Lerp(new Color32(105, 68, 39, 255), new Color32(233, 196, 141, 255), highlight * (.28f + .57f * warp + .15f * fibres));
                }
            texture.SetPixels32(pixels);
            // Builds mipmaps and drops the CPU-side pixel copy, so the texture can no longer be
            // read or edited afterwards.
            texture.Apply(true, true);
            material.mainTexture = texture;
            return material;
        }

        private static Mesh MakeCoil()
        {
            // 97 rings of 8 vertices make 96 tube segments; along runs from 0 to 1, so the angle
            // covers 3.25 turns of an ellipse 0.14 by 0.205 that rises 0.085.
            const int sections = 97, sidesPerSection = 8;
            var vertices = new Vector3[sections * sidesPerSection];
            // 96 segments × 8 sides × 2 triangles × 3 indices = 4608 entries.
            var triangles = new int[(sections - 1) * sidesPerSection * 6];
            var uvs = new Vector2[vertices.Length];
            for (int section = 0; section < sections; section++)
            {
                float along = section / 96f;
                float angle = along * Mathf.PI * 6.5f;
                var circle = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                var centre = new Vector3(.14f * circle.x, .205f * circle.y, .085f * along);
                for (int side = 0; side < sidesPerSection; side++)
                {
                    float radial = 2f * Mathf.PI * side / sidesPerSection;
                    int vertex = section * sidesPerSection + side;
                    // Side 7 wraps to side 0, which closes the tube.
                    int next = section * sidesPerSection + (side + 1) % sidesPerSection;
                    // The texture repeats 6 times along the coil.
                    uvs[vertex] = new(along * 6f, side / 8f);
                    // Each ring is a circle of radius 0.014 in the plane spanned by the outward
                    // direction and the coil's axis.
                    vertices[vertex] = centre + .014f * (Mathf.Cos(radial) * circle + Mathf.Sin(radial) * Vector3.forward);
                    // The last ring has no ring after it, so it emits no triangles; this is why 96
                    // segments fill the index array exactly.
                    if (section == sections - 1) continue;
                    int t = vertex * 6;
                    // Two triangles form the quad between this ring and the next.
                    triangles[t] = vertex; triangles[t + 1] = vertex + sidesPerSection; triangles[t + 2] = next;
                    triangles[t + 3] = next; triangles[t + 4] = vertex + sidesPerSection; triangles[t + 5] = next + sidesPerSection;
                }
            }
            var mesh = new Mesh { name = "Hearthwright stock lead", vertices = vertices, uv = uvs, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
        private static class RegisterAnimal
        {
            /// <summary>
            /// Only tameables with a valid network view get a marker, so every later marker.view
            /// check relies on this.
            /// </summary>
            private static void Postfix(Tameable __instance)
            {
                var view = __instance.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) return;
                var marker = __instance.gameObject.AddComponent<StockLead>();
                marker.view = view;
                marker.animal = __instance.GetComponent<Character>();
                var ai = __instance.GetComponent<BaseAI>();
                if (ai) animals.Add(ai, marker);
                // The RPC carries the requesting player's ZDOID and the lead quality.
                view.Register<ZDOID, int>(Rpc, marker.Request);
            }
        }

        /// <summary>
        /// Quality 3 handles any level, and otherwise quality must reach the level: a level-2
        /// animal needs quality 2, and a level-4 animal needs quality 3.
        /// </summary>
        private static bool StrongEnough(int quality, int level) => quality >= 3 || quality >= level;

        /// <summary>
        /// Picks the highest-quality lead in the top inventory row (the hotbar), or null when there
        /// is none.
        /// </summary>
        private static ItemDrop.ItemData ReadyLead(Player player)
        {
            ItemDrop.ItemData ready = null;
            foreach (var item in player.GetInventory().GetAllItems())
                if (item.m_gridPos.y == 0 && item.m_dropPrefab && item.m_dropPrefab.name == Prefab && (ready == null || item.m_quality > ready.m_quality)) ready = item;
            return ready;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static class Hotbar
        {
            /// <summary>
            /// Only a hotbar use of the lead by a player who is hovering a tameable is redirected
            /// to Tameable.UseItem, and then the original use is skipped; every other case runs
            /// unchanged.
            /// </summary>
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
            {
                if (fromInventoryGui || !item?.m_dropPrefab || item.m_dropPrefab.name != Prefab || __instance is not Player player) return true;
                var target = player.GetHoverObject();
                var tameable = target ? target.GetComponentInParent<Tameable>() : null;
                if (!tameable || !(inventory ?? player.GetInventory()).ContainsItem(item)) return true;
                tameable.UseItem(player, item);
                return false;
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        private static class LeadInteraction
        {
            /// <summary>
            /// Only a plain press is handled: the holder releases, a player with a hotbar lead
            /// attaches, and anyone else falls through to the normal interaction.
            /// </summary>
            private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
            {
                if (hold || alt || user is not Player player) return true;
                var marker = __instance.GetComponent<StockLead>();
                if (!marker || !marker.view.IsValid()) return true;
                if (marker.view.GetZDO().GetLong(Handler) == player.GetPlayerID())
                {
                    // Quality 1 is enough here, because Request releases for the current holder
                    // without checking strength.
                    marker.view.InvokeRPC(Rpc, player.GetComponent<ZNetView>().GetZDO().m_uid, 1);
                    __result = true;
                    return false;
                }
                var stock = ReadyLead(player);
                if (stock == null) return true;
                __result = __instance.UseItem(player, stock);
                return false;
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static class LeadHint
        {
            /// <summary>
            /// Shows the lead action only to the holder or to a player carrying a hotbar lead.
            /// </summary>
            private static void Postfix(Tameable __instance, ref string __result)
            {
                var player = Player.m_localPlayer;
                if (!player) return;
                var marker = __instance.GetComponent<StockLead>();
                if (!marker || !marker.view.IsValid()) return;
                bool holding = marker.view.GetZDO().GetLong(Handler) == player.GetPlayerID();
                if (!holding && ReadyLead(player) == null) return;
                string petAction = Localization.instance.Localize("$hud_pet");
                string action = holding ? "Release lead" : "Attach lead";
                // Replaces the pet prompt when it is present; the length check matters because
                // string.Replace throws on an empty search string.
                if (petAction.Length > 0 && __result.Contains(petAction)) __result = __result.Replace(petAction, action);
                else __result += Localization.instance.Localize("\n[$KEY_Use] " + action);
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
        private static class Use
        {
            /// <summary>
            /// Any use of the lead by a player is reported as handled, but this client only sends a
            /// request, and the owner's Request makes the final decision.
            /// </summary>
            private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                if (!item.m_dropPrefab || item.m_dropPrefab.name != Prefab || user is not Player player) return true;
                __result = true;
                var marker = __instance.GetComponent<StockLead>();
                if (!marker || !marker.view.IsValid()) return false;
                // The strength check applies only to a free animal; the holder may always release.
                long holder = marker.view.GetZDO().GetLong(Handler);
                if (holder != 0 && holder != player.GetPlayerID())
                    player.Message(MessageHud.MessageType.Center, "Another handler holds this lead.");
                else if (holder == 0 && !StrongEnough(item.m_quality, marker.animal.GetLevel()))
                    player.Message(MessageHud.MessageType.Center, "Upgrade the stock lead for this animal.");
                else
                    marker.view.InvokeRPC(Rpc, player.GetComponent<ZNetView>().GetZDO().m_uid, item.m_quality);
                return false;
            }
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateAI))]
        private static class Steer
        {
            /// <summary>
            /// Runs after each UpdateAI and does nothing for animals without a marker.
            /// </summary>
            private static void Postfix(BaseAI __instance, float dt, ref bool __result)
            {
                if (!animals.TryGetValue(__instance, out var marker) || !marker.view.IsValid()) return;
                long handlerId = marker.view.GetZDO().GetLong(Handler);
                if (handlerId == 0) { marker.ClearLine(); return; }
                // Looks the player up again only when the cache is empty or belongs to a different
                // ID.
                if (!marker.handler || marker.handler.GetPlayerID() != handlerId) marker.handler = Player.GetPlayer(handlerId);
                var player = marker.handler;
                // Squared distance; a missing player counts as infinitely far away, which forces a
                // release.
                float distance = player ? (player.transform.position - marker.transform.position).sqrMagnitude : float.PositiveInfinity;
                if (!player || player.IsDead() || marker.animal.IsDead() || distance > 80f * 80f)
                {
                    // Any peer clears the line locally, but only the owner writes the release to
                    // the ZDO.
                    if (marker.view.IsOwner()) marker.view.GetZDO().Set(Handler, 0L);
                    marker.ClearLine();
                    return;
                }
                marker.Draw(player);
                // Steers only when the original UpdateAI returned true and the handler is over 4 m
                // away (squared, 16).
                if (__result && distance > 4f * 4f)
                {
                    follow(__instance, player.gameObject, dt);
                    __result = false;
                }
            }
        }

        /// <summary>
        /// Acts only on the owner, for quality 1 to 3, when the sender owns the named player's ZDO
        /// and that player is alive and within 6 m (squared, 36).
        /// </summary>
        private void Request(long sender, ZDOID id, int quality)
        {
            if (!view.IsOwner() || quality < 1 || quality > 3) return;
            var player = ZNetScene.instance.FindInstance(id)?.GetComponent<Player>();
            if (!player || player.IsDead() || player.GetComponent<ZNetView>().GetZDO().GetOwner() != sender || (player.transform.position - transform.position).sqrMagnitude > 36f) return;
            var zdo = view.GetZDO();
            long holder = zdo.GetLong(Handler);
            // Toggles: the holder releases, a free animal attaches if strong enough, and a lead
            // held by someone else is left unchanged.
            if (holder == player.GetPlayerID()) zdo.Set(Handler, 0L);
            else if (holder == 0 && StrongEnough(quality, animal.GetLevel())) zdo.Set(Handler, player.GetPlayerID());
        }

        private void Draw(Player player)
        {
            // The LineRenderer with 13 points is created on first draw and reused until ClearLine
            // destroys it.
            if (!tether)
            {
                var child = new GameObject("Stock lead tether");
                child.transform.SetParent(transform, false);
                tether = child.AddComponent<LineRenderer>();
                tether.sharedMaterial = cord;
                tether.startColor = tether.endColor = Color.white;
                tether.startWidth = .046f;
                tether.endWidth = .039f;
                tether.positionCount = 13;
                tether.textureScale = new Vector2(7f, 1f);
                tether.generateLightingData = false;
                tether.numCornerVertices = 3;
                tether.numCapVertices = 3;
                tether.textureMode = LineTextureMode.Tile;
            }
            // The visibly attached, relaxed lead runs from this wild neck to the handler's hand.
            var neck = animal.GetCenterPoint();
            // Pushes the anchor forward by 60% of the centre's height above the root, clamped to
            // 0.12–1.2 m; a centre 1 m up gives 0.6 m.
            var anchor = neck + animal.transform.forward * Mathf.Clamp((neck.y - transform.position.y) * .6f, .12f, 1.2f);
            // The hand is cached; without one, a point 0.24 m right of the player's centre is
            // used.
            if (!hand) hand = player.GetVisEquipment()?.m_rightHand;
            var handPoint = hand ? hand.position : player.GetCenterPoint() + player.transform.right * .24f;
            // Slack shrinks with distance: 1 m or less sags 0.32, 3 m sags 0.19, and 5 m or more
            // sags 0.06.
            float sag = Mathf.Lerp(.32f, .06f, Mathf.InverseLerp(1f, 5f, Vector3.Distance(anchor, handPoint)));
            for (int i = 0; i < tether.positionCount; i++)
            {
                float t = (float)i / (tether.positionCount - 1);
                // 4t(1−t) is 0 at both ends and 1 at the midpoint, so the middle point hangs the
                // full sag below the straight line.
                tether.SetPosition(i, Vector3.Lerp(anchor, handPoint, t) - Vector3.up * (4f * t * (1f - t) * sag));
            }
        }

        /// <summary>
        /// Resets the cached handler and hand as well as the line, so the next Draw rebuilds
        /// everything from scratch.
        /// </summary>
        private void ClearLine()
        {
            if (tether)
            {
                Destroy(tether.gameObject);
                tether = null;
            }
            handler = null;
            hand = null;
        }
    }
}
