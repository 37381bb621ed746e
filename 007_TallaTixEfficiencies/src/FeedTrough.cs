/*
 * Turns a cloned wooden chest into a feeding trough piece whose inventory takes only food that
 * tameable creatures eat. TryFeed takes a tame animal's AI and walks the loaded troughs; one that
 * this client owns serves the animal through Serve, which can first restock from the nearest
 * reachable storage through Fill, and any other trough gets an ownership request. Each confirmed
 * meal raises a Pending counter on the trough's ZDO. CollectXp, run every four seconds on each
 * client, turns that counter into Animal Handling for the builder. Harmony prefixes keep non-food
 * out of trough inventories and move a legacy byte-array stock into the container's items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using JetBrains.Annotations;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TallaTix.Efficiencies;

/// <summary>A feeding trough: it holds only animal food, tame animals nearby eat from it, it restocks from the nearest chest in range,
/// and each meal banks a point of Animal Handling for the trough's builder.</summary>
[PublicAPI]
internal sealed class FeedTrough : MonoBehaviour
{
	/// <summary>
	/// ZDO key of the legacy byte-array stock; only LegacyStock reads it, when it migrates that
	/// stock.
	/// </summary>
	private const string Contents = "rfh.trough.food";
	/// <summary>
	/// ZDO counter of meals served but not yet awarded; Serve raises it and CollectXp drains it on
	/// the owner.
	/// </summary>
	private const string Pending = "rfh.trough.meals";
	/// <summary>
	/// Name of the RPC that asks the current owner to hand the trough over; Grant handles it.
	/// </summary>
	private const string OwnerRpc = "rfh.trough.request";

	/// <summary>
	/// Inventories of the live troughs, added in Start and removed in OnDestroy; Accept and
	/// DragFood restrict only these to food.
	/// </summary>
	private static readonly HashSet<Inventory> troughInventories = new();
	/// <summary>
	/// Delegate to Container's non-public Load, called before Serve reads the stock.
	/// </summary>
	private static readonly Func<Container, bool> refresh =
		AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
	/// <summary>
	/// Troughs whose view was valid at Start; HasPen and TryFeed scan this list.
	/// </summary>
	private static readonly List<FeedTrough> loaded = new();
	private static readonly HashSet<string> foods = new();
	/// <summary>
	/// The scene that built the foods cache; a different ZNetScene.instance makes IsFood rebuild
	/// it.
	/// </summary>
	private static ZNetScene foodScene;

	private Container chest;
	private ZNetView view;
	private Piece piece;
	/// <summary>
	/// Earliest unscaled time for the next ownership RPC, so Request sends at most one per second.
	/// </summary>
	private float nextRequest;

	private ZDO Data => view.GetZDO();

	/// <summary>
	/// Runs once: it unsubscribes itself from OnVanillaPrefabsAvailable after adding the piece.
	/// </summary>
	internal static void Register()
	{
		var custom = new CustomPiece("RFH_FeedTrough", "piece_chest_wood", "Hammer");
		var prefab = custom.Piece.gameObject;
		var container = prefab.GetComponent<Container>();
		if (!container) throw new InvalidOperationException("Wooden chest has no container template.");
		container.m_width = 4;
		container.m_height = 2;
		container.m_name = "Feeding trough";
		custom.Piece.m_name = "Feeding trough";
		custom.Piece.m_description = "Stock livestock food by hand or supply it from nearby chests. Each meal trains Animal Handling.";

		var beam = PrefabManager.Instance.GetPrefab("wood_beam");
		var fresh = beam.GetComponent<WearNTear>().m_new;
		// Picks the visible mesh with the largest bounds from the beam, or from its m_new state
		// when that exists, as the board template.
		var template = (fresh ? fresh : beam).GetComponentsInChildren<MeshFilter>(true)
			.Where(filter => filter.sharedMesh && filter.TryGetComponent<MeshRenderer>(out var shown) && shown.enabled && shown.sharedMaterial)
			.OrderByDescending(filter => filter.sharedMesh.bounds.size.sqrMagnitude)
			.First();
		var mesh = template.sharedMesh;
		var materials = template.GetComponent<MeshRenderer>().sharedMaterials;
		var bounds = mesh.bounds;

		foreach (var hidden in prefab.GetComponentsInChildren<MeshRenderer>(true)) hidden.enabled = false;

		var boards = new GameObject("Hearthwright trough boards");
		AddBoard("Bottom", new Vector3(0f, 0.25f, 0f), new Vector3(1.55f, 0.12f, 0.48f));
		foreach (var side in new[] { -1, 1 })
		{
			AddBoard("Side", new Vector3(0f, 0.45f, side * 0.3f), new Vector3(1.58f, 0.46f, 0.09f), side * 15);
			AddBoard("End", new Vector3(side * 0.75f, 0.43f, 0f), new Vector3(0.1f, 0.46f, 0.7f));
			AddBoard("Foot", new Vector3(side * 0.52f, 0.12f, 0f), new Vector3(0.16f, 0.24f, 0.66f));
		}

		// The boards are parented to the prefab in finally, so they stay on the piece even if icon
		// rendering throws.
		try
		{
			var icon = RenderManager.Instance.Render(boards, RenderManager.IsometricRotation);
			if (icon) custom.Piece.m_icon = icon;
		}
		finally
		{
			boards.transform.SetParent(prefab.transform, false);
		}

		var collider = prefab.AddComponent<BoxCollider>();
		collider.center = new Vector3(0f, 0.37f, 0f);
		collider.size = new Vector3(1.65f, 0.64f, 0.8f);
		prefab.AddComponent<FeedTrough>();
		PieceManager.Instance.AddPiece(custom);
		PrefabManager.OnVanillaPrefabsAvailable -= Register;

		// Ties go to x, then y, so a cube returns Vector3.right.
		static Vector3 LongestAxis(Vector3 size) =>
			size.x >= size.y && size.x >= size.z ? Vector3.right : size.y >= size.z ? Vector3.up : Vector3.forward;

		void AddBoard(string name, Vector3 position, Vector3 size, float tilt = 0f)
		{
			var board = new GameObject(name);
			board.transform.SetParent(boards.transform, false);
			// Aligns the mesh's longest axis with the board's longest axis, then scales each mesh
			// axis so the bounds match size. For example, a beam 2 long on x with a board 1.55 on
			// x gives no turn and an x scale of 0.775.
			var turn = Quaternion.FromToRotation(LongestAxis(bounds.size), LongestAxis(size));
			var local = Quaternion.Inverse(turn) * size;
			var scale = new Vector3(Mathf.Abs(local.x) / bounds.size.x, Mathf.Abs(local.y) / bounds.size.y, Mathf.Abs(local.z) / bounds.size.z);
			var rotation = Quaternion.Euler(tilt, 0f, 0f) * turn;
			board.transform.localRotation = rotation;
			board.transform.localScale = scale;
			// Subtracts the rotated, scaled bounds centre so the mesh centre lands on position;
			// tilt pitches about x after the turn.
			board.transform.localPosition = position - rotation * Vector3.Scale(bounds.center, scale);
			board.AddComponent<MeshFilter>().sharedMesh = mesh;
			board.AddComponent<MeshRenderer>().sharedMaterials = materials;
		}
	}

	private void Start()
	{
		view = GetComponent<ZNetView>();
		piece = GetComponent<Piece>();
		// An instance with an invalid view never joins loaded or troughInventories and never
		// starts CollectXp.
		if (!view || !view.IsValid()) return;
		chest = GetComponent<Container>();
		troughInventories.Add(chest.GetInventory());
		loaded.Add(this);
		view.Register<long, ZDOID>(OwnerRpc, Grant);
		// First run after 2 s, then every 4 s.
		InvokeRepeating(nameof(CollectXp), 2f, 4f);
	}

	private void OnDestroy()
	{
		loaded.Remove(this);
		if (chest) troughInventories.Remove(chest.GetInventory());
	}

	/// <summary>The builder, when near, collects the meals banked on the trough as Animal Handling, and the trough learns their rank.</summary>
	private void CollectXp()
	{
		var player = Player.m_localPlayer;
		// Only the creator's client, alive and within 40 m (1600 is 40 squared), collects.
		if (!player || player.IsDead() || !view.IsValid() || player.GetPlayerID() != piece.GetCreator() ||
		    (player.transform.position - transform.position).sqrMagnitude > 1600f) return;
		var pending = Data.GetInt(Pending);
		if (!view.IsOwner())
		{
			// A non-owner within 5 m asks for ownership and collects on a later tick once it owns
			// the trough.
			if (pending > 0 && Near(player)) Request(player.GetPlayerID(), ZDOID.None);
			return;
		}

		// At most 8 meals per call, and Pending is written after each award. For example, 11
		// pending awards 8 and leaves 3 for the next tick.
		for (var meal = 0; meal < Math.Min(8, pending); meal++)
		{
			AnimalHandling.Award(player);
			Data.Set(Pending, pending - meal - 1);
		}

		var rank = AnimalHandling.Level(player);
		// Stores the builder's rank on the trough; Serve reads it, with a floor of 1, for
		// SavesMeal and SetRank.
		if (Data.GetInt("rfh.handler.rank") != rank) Data.Set("rfh.handler.rank", rank);
	}

	/// <summary>
	/// Other inventories accept anything, and a null item passes, as in a swap onto an empty slot.
	/// </summary>
	private static bool Accept(Inventory target, ItemDrop.ItemData item) => !troughInventories.Contains(target) || item == null || IsFood(item);

	/// <summary>Food is whatever a tameable creature eats; the list is rebuilt whenever the scene changes.</summary>
	private static bool IsFood(ItemDrop.ItemData item)
	{
		if (!item.m_dropPrefab || !ZNetScene.instance) return false;
		// Foods are matched by the shared display name, gathered from every tameable MonsterAI's
		// consume list.
		if (foodScene != ZNetScene.instance)
		{
			foods.Clear();
			foreach (var prefab in ZNetScene.instance.m_prefabs)
			{
				var ai = prefab ? prefab.GetComponent<MonsterAI>() : null;
				if (!ai || !prefab.GetComponent<Tameable>() || ai.m_consumeItems == null) continue;
				foreach (var food in ai.m_consumeItems)
					if (food) foods.Add(food.m_itemData.m_shared.m_name);
			}

			foodScene = ZNetScene.instance;
		}

		return foods.Contains(item.m_shared.m_name);
	}

	private bool Near(Player player) =>
		player && !player.IsDead() && Vector3.Distance(player.transform.position, transform.position) <= 5f;

	private bool NearAnimal(MonsterAI ai) =>
		ai && Vector3.Distance(ai.transform.position, transform.position) <= AnimalHandling.FeedRange.Value;

	/// <summary>Hands the trough to a nearby player or to the owner of a nearby tame animal.</summary>
	private void Grant(long sender, long playerId, ZDOID animalId)
	{
		// Runs on the owner and refuses while the chest is open or flagged in use.
		if (!view.IsValid() || !view.IsOwner() || chest.IsInUse() || Data.GetInt(ZDOVars.s_inUse) != 0) return;
		if (animalId == ZDOID.None)
		{
			var player = Player.GetPlayer(playerId);
			var playerView = player ? player.GetComponent<ZNetView>() : null;
			// A player requester must own that player's ZDO, stand within 5 m and be allowed by
			// the ward.
			if (!playerView || !playerView.IsValid() || playerView.GetZDO().GetOwner() != sender || !Near(player) ||
			    !CraftStorage.WardAllows(transform.position, player)) return;
		}
		else
		{
			var instance = ZNetScene.instance.FindInstance(animalId);
			var ai = instance ? instance.GetComponent<MonsterAI>() : null;
			var animalView = ai ? ai.GetComponent<ZNetView>() : null;
			// An animal requester must own a tameable animal's ZDO, and the animal must be within
			// FeedRange.
			if (!NearAnimal(ai) || !ai.GetComponent<Tameable>() || !animalView || !animalView.IsValid() ||
			    animalView.GetZDO().GetOwner() != sender) return;
		}

		// Pushes the current ZDO to the sender before passing ownership.
		ZDOMan.instance.ForceSendZDO(sender, Data.m_uid);
		Data.SetOwner(sender);
	}

	private void Request(long playerId, ZDOID animalId)
	{
		// With no owner at all, it claims ownership locally without an RPC.
		if (!view.HasOwner())
		{
			view.ClaimOwnership();
			return;
		}

		if (Time.unscaledTime < nextRequest) return;
		nextRequest = Time.unscaledTime + 1f;
		view.InvokeRPC(OwnerRpc, playerId, animalId);
	}

	/// <summary>Moves up to `wanted` of a food into the trough; both inventories are restored if the move fails.</summary>
	private bool Fill(Inventory trough, Inventory source, ItemDrop.ItemData food, int wanted)
	{
		// The portion is capped at both wanted and the source stack, and capacity is checked
		// before the snapshots are taken.
		var portion = food.Clone();
		portion.m_stack = Math.Min(wanted, food.m_stack);
		if (portion.m_stack <= 0 || !trough.CanAddItem(portion, portion.m_stack)) return false;
		var amount = portion.m_stack;
		var sourceBefore = new CauldronBatch.Snapshot(source);
		var troughBefore = new CauldronBatch.Snapshot(trough);
		var moved = false;
		// moved becomes true only if both steps succeed; a false result or an exception restores
		// both inventories.
		try
		{
			return moved = source.RemoveItem(food, amount) && trough.AddItem(portion);
		}
		finally
		{
			if (!moved)
			{
				sourceBefore.Restore();
				troughBefore.Restore();
			}
		}
	}

	internal static bool HasPen(Tameable animal)
	{
		foreach (var trough in loaded)
		{
			// Compares squared distances against the squared FeedRange.
			if (trough && trough.view.IsValid() &&
			    (animal.transform.position - trough.transform.position).sqrMagnitude <= AnimalHandling.FeedRange.Value * AnimalHandling.FeedRange.Value)
				return true;
		}

		return false;
	}

	internal static void TryFeed(MonsterAI ai)
	{
		if (loaded.Count == 0) return;
		var animal = ai.GetComponent<Tameable>();
		var animalView = ai.GetComponent<ZNetView>();
		// Only the client that owns the animal's ZDO feeds it.
		if (!animal || !animalView || !animalView.IsValid() || !animalView.IsOwner()) return;
		foreach (var trough in loaded)
		{
			if (!trough || !trough.view.IsValid() || !trough.NearAnimal(ai) || !trough.chest || trough.chest.IsInUse() ||
			    trough.Data.GetInt(ZDOVars.s_inUse) != 0) continue;
			// A trough this client does not own gets a request naming the animal, with player id
			// 0; an owned one serves, and the first success ends the loop.
			if (!trough.view.IsOwner()) trough.Request(0L, animalView.GetZDO().m_uid);
			else if (trough.Serve(ai, animal, animalView)) return;
		}
	}

	/// <summary>Feeds a hungry animal from the trough, restocking it first from the nearest chest in range when it holds nothing the animal eats.</summary>
	private bool Serve(MonsterAI ai, Tameable animal, ZNetView animalView)
	{
		if (!animal.IsHungry()) return false;
		// Reloads the container so the stock matches the ZDO before it is read.
		refresh(chest);
		var stock = chest.GetInventory();
		var meal = Meal(stock);
		if (meal == null)
		{
			var owner = Player.GetPlayer(piece.GetCreator());
			var range = AnimalHandling.ChestRange.Value;
			// A ChestRange of 0 turns restocking off; the builder must also be loaded here and
			// allowed by the ward.
			if (range == 0 || !owner || !CraftStorage.WardAllows(transform.position, owner)) return false;
			CraftStorage nearest = null;
			var best = float.PositiveInfinity;
			foreach (var storage in CraftStorage.Loaded)
			{
				if (!storage || !storage.Available(owner, transform.position, range, false) || storage.Chest.m_autoDestroyEmpty) continue;
				var distance = (storage.transform.position - transform.position).sqrMagnitude;
				// Keeps the closest storage that holds something this animal eats.
				if (!(distance >= best) && Meal(storage.Chest.GetInventory()) != null)
				{
					nearest = storage;
					best = distance;
				}
			}

			if (!nearest) return false;
			// Restocking waits until this client owns that storage; returning false leaves it to a
			// later feeding attempt.
			if (!nearest.View.IsOwner())
			{
				nearest.RequestTroughOwner(view);
				return false;
			}

			nearest.RefreshInventory();
			var source = nearest.Chest.GetInventory();
			var food = Meal(source);
			// Moves at most 5 items per restock.
			if (food == null || !Fill(stock, source, food, 5)) return false;
		}

		meal = Meal(stock);
		if (meal == null) return false;
		// The matching consume item is found by prefab name, because the eat call takes the
		// prefab.
		var consumed = ai.m_consumeItems.Find(food => food && meal.m_dropPrefab && food.name == meal.m_dropPrefab.name);
		if (!consumed) return false;
		var lastFed = animalView.GetZDO().GetLong(ZDOVars.s_tameLastFeeding);
		// lastFed is read before eating, and Serving is set only around the eat call and cleared
		// even on exceptions.
		AnimalHandling.Serving = true;
		try
		{
			AnimalHandling.eat.Invoke(animal, consumed);
		}
		finally
		{
			AnimalHandling.Serving = false;
		}

		// Without a new feeding timestamp, nothing is charged, ranked or banked.
		if (!HusbandryRules.ConfirmedMeal(lastFed, animalView.GetZDO().GetLong(ZDOVars.s_tameLastFeeding))) return false;
		var rank = Math.Max(1, Data.GetInt("rfh.handler.rank"));
		// SavesMeal can let the meal go without removing an item.
		if (!AnimalHandling.SavesMeal(rank)) stock.RemoveItem(meal, 1);
		AnimalCombat.SetRank(animal, animalView, rank);
		Data.Set(Pending, Data.GetInt(Pending) + 1);
		// Collects at once, so a builder standing nearby does not wait for the next tick.
		CollectXp();
		return true;

		// Returns the first item with a positive stack whose drop prefab name is in the animal's
		// consume list.
		ItemDrop.ItemData Meal(Inventory inventory) =>
			inventory.GetAllItems().FirstOrDefault(item => item.m_stack > 0 && item.m_dropPrefab &&
			                                               ai.m_consumeItems.Any(food => food && food.name == item.m_dropPrefab.name));
	}

	/// <summary>A slot that accepts nothing but food.</summary>
	[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
		[typeof(Inventory), typeof(ItemDrop.ItemData)])]
	private static class QuickFood
	{
		/// <summary>
		/// Returning false skips the original move.
		/// </summary>
		[UsedImplicitly]
		private static bool Prefix(Inventory __instance, ItemDrop.ItemData item) => FeedTrough.Accept(__instance, item);
	}

	/// <summary>A drag into a trough, or a swap out of one, only moves food.</summary>
	[HarmonyPatch(typeof(InventoryGrid), "DropItem")]
	private static class DragFood
	{
		/// <summary>
		/// The target must accept the dragged item, and when the source is a trough, the item at
		/// pos that swaps back must also pass.
		/// </summary>
		[UsedImplicitly]
		private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos)
			=> FeedTrough.Accept(__instance.GetInventory(), item) && (!troughInventories.Contains(fromInventory) ||
			                                                          FeedTrough.Accept(fromInventory,
				                                                          __instance.GetInventory().GetItemAt(pos.x, pos.y)));
	}

	/// <summary>Once per trough, on its owner: the legacy byte-array food list becomes the container's items if it has none yet.</summary>
	[HarmonyPatch(typeof(Container), "Load")]
	private static class LegacyStock
	{
		/// <summary>
		/// Only on the owner and only for troughs; the rfh.trough.slots flag makes it run once, and
		/// the old bytes are copied only when no items are stored yet.
		/// </summary>
		[UsedImplicitly]
		private static void Prefix(Container __instance, ZNetView ___m_nview)
		{
			if (!___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner() || !__instance.GetComponent<FeedTrough>()) return;
			var data = ___m_nview.GetZDO();
			if (data.GetBool("rfh.trough.slots")) return;
			var old = data.GetByteArray(Contents);
			if (old is { Length: > 0 } && data.GetByteArray(ZDOVars.s_items) == null) data.Set(ZDOVars.s_items, old);
			data.Set("rfh.trough.slots", true);
		}
	}
}
