// Stand-in for the game's production stations: Beehive (fills over time, emptied by a player),
// Smelter (ore queue, fuel, one product per m_secPerProduct seconds), CookingStation (slots that
// cook and burn, fire or fuel) and Fermenter (one batch that ages, then is tapped), with the
// game-wide drop scaling and cheat marks they use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Game
{
    public static int m_worldLevel;
    public static float m_carryWeightRate = 1f;
    public static bool m_noMap;
    public float m_resourceRate = 1f;
    public float m_worldLevelMineHPMultiplier = 1f;

    /// <summary>An amount of a dropped resource scaled by the world's resource rate.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int ScaleDrops(ItemDrop.ItemData item, int amount) => Mathf.Max(1, Mathf.RoundToInt(amount * m_resourceRate));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int ScaleDrops(GameObject drop, int amount) => Mathf.Max(1, Mathf.RoundToInt(amount * m_resourceRate));

    /// <summary>The local player comes into the world at the point (after loading or dying).</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        // Only moves the local player, which must already be set, and calls OnSpawned; the game's
        // SpawnPlayer creates the player from its prefab.
        Player player = Player.m_localPlayer;
        player.transform.position = spawnPoint;
        player.OnSpawned();
        return player;
    }
}

/// <summary>Marks on objects made from things a player spawned with cheats.</summary>
public static class CheatUtils
{
    public static bool IsCheated(ZDO zdo) => zdo != null && zdo.GetBool(ZDOVars.s_cheated);
    public static void SetCheated(ZDO zdo, bool cheated) => zdo.Set(ZDOVars.s_cheated, cheated);
}

/// <summary>Seconds of world time since the object's last update, kept in its ZDO.</summary>
internal static class StationClock
{
    internal static double Delta(ZDO zdo)
    {
        long now = ZNet.instance.GetTime().Ticks;
        long last = zdo.GetLong(ZDOVars.s_lastTime, now);
        zdo.Set(ZDOVars.s_lastTime, now);
        return Math.Max(0.0, (now - last) / (double)TimeSpan.TicksPerSecond);
    }

    internal static Vector3 Around(Transform point, Transform fallback) =>
        (point ? point.position : fallback.position + fallback.forward) + new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), 0.5f, UnityEngine.Random.Range(-0.3f, 0.3f));
}

public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_beehive";
    public ItemDrop m_honeyItem;
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    public float m_maxCover = 0.25f;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public Transform m_spawnPoint;
    public ZNetView m_nview;
    public Piece m_piece;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
        InvokeRepeating(nameof(UpdateBees), 0f, 1f);
    }

    public int GetHoneyLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level);

    /// <summary>A player takes the honey out.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !PrivateArea.CheckAccess(transform.position)) return false;
        if (GetHoneyLevel() > 0) { m_nview.InvokeRPC("RPC_Extract"); return true; }
        user.Message(MessageHud.MessageType.Center, m_name + " $piece_beehive_notready");
        return false;
    }

    public string GetHoverText() => Localization.instance.Localize($"{m_name} ( {m_honeyItem.m_itemData.m_shared.m_name} x {GetHoneyLevel()} )");
    public string GetHoverName() => m_name;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>On the owner: drops the stored units, each scaled by the world's resource rate, and empties the hive.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (!m_nview.IsOwner() || level <= 0) return;
        for (int i = 0; i < level; i++)
        {
            int amount = Game.instance.ScaleDrops(m_honeyItem.m_itemData, 1);
            ItemDrop.DropItem(m_honeyItem.m_itemData, amount, StationClock.Around(m_spawnPoint, transform), Quaternion.identity);
        }
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
    }

    /// <summary>Once a second on the owner: in a fitting biome and not covered, one unit per m_secPerUnit seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBees()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float dt = (float)StationClock.Delta(zdo);
        if (!CheckBiome() || !HaveFreeSpace()) return;
        float product = zdo.GetFloat(ZDOVars.s_product) + dt;
        if (product >= m_secPerUnit)
        {
            int units = (int)(product / m_secPerUnit);
            product -= units * m_secPerUnit;
            zdo.Set(ZDOVars.s_level, Mathf.Clamp(GetHoneyLevel() + units, 0, m_maxHoney));
        }
        zdo.Set(ZDOVars.s_product, product);
    }

    public bool CheckBiome() => (Heightmap.FindBiome(transform.position) & m_biome) != 0;

    /// <summary>A cover limit of zero lets the hive work under a roof.</summary>
    public bool HaveFreeSpace() => m_maxCover <= 0f || GetCover() <= m_maxCover;

    /// <summary>1 under a roof, 0 under open sky.</summary>
    public float GetCover() => Physics.Raycast(transform.position + Vector3.up * 2f, Vector3.up, out _, 30f) ? 1f : 0f;
}

public class Smelter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "$piece_smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 2;
    public float m_secPerProduct = 30f;
    public bool m_spawnStack;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
        InvokeRepeating(nameof(UpdateSmelter), 1f, 1f);
    }

    public ItemConversion GetItemConversion(string itemName) => m_conversion.Find(c => c.m_from && c.m_from.gameObject.name == itemName);
    public bool IsItemAllowed(string itemName) => GetItemConversion(itemName) != null;
    public int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);
    public string GetQueuedOre() => GetQueueSize() > 0 ? m_nview.GetZDO().GetString("item0") : "";
    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);

    public string GetHoverText() => OnHoverAddOre() + (m_maxFuel > 0 ? "\n" + OnHoverAddFuel() : "");
    public string GetHoverName() => m_name;

    /// <summary>Use: puts one ore in. Using an item: fuel goes in as fuel, anything else as ore.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && OnAddOre(user, null);
    /// <summary>
    /// The game's smelter takes ore and fuel, and is emptied, through separate switch objects; here
    /// the station itself takes both, and nothing calls RPC_EmptyProcessed.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) =>
        m_fuelItem && item.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name ? OnAddFuel(user, item) : OnAddOre(user, item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddOre() =>
        Localization.instance.Localize($"{m_name} ({GetQueueSize()}/{m_maxOre})\n[$KEY_Use] $piece_smelter_add");

    public string OnHoverAddFuel() =>
        Localization.instance.Localize($"{m_name} ({m_fuelItem.m_itemData.m_shared.m_name} {Mathf.CeilToInt(GetFuel())}/{m_maxFuel})\n[$KEY_Use] $piece_smelter_add");

    /// <summary>A player puts one ore in by hand: the given item, or the first one the station takes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Humanoid user, ItemDrop.ItemData item)
    {
        item ??= user.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && IsItemAllowed(i.m_dropPrefab.name));
        if (item == null) { user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems"); return false; }
        if (!item.m_dropPrefab || !IsItemAllowed(item.m_dropPrefab.name)) { user.Message(MessageHud.MessageType.Center, "$msg_wontwork"); return false; }
        if (GetQueueSize() >= m_maxOre) { user.Message(MessageHud.MessageType.Center, "$msg_itsfull"); return false; }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name);
        return true;
    }

    /// <summary>A player puts one fuel in by hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel) { user.Message(MessageHud.MessageType.Center, "$msg_wrongitem"); return false; }
        if (!user.GetInventory().HaveItem(fuel)) { user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuel); return false; }
        if (GetFuel() > m_maxFuel - 1) { user.Message(MessageHud.MessageType.Center, "$msg_itsfull"); return false; }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + fuel);
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_AddOre(long sender, string name)
    {
        if (m_nview.IsOwner() && IsItemAllowed(name) && GetQueueSize() < m_maxOre) QueueOre(name, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner() && GetFuel() <= m_maxFuel - 1) SetFuel(GetFuel() + 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueOre(string name, bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        int queued = GetQueueSize();
        zdo.Set("item" + queued, name);
        zdo.Set(ZDOVars.s_queued, queued + 1);
        if (cheated) zdo.Set(ZDOVars.s_cheatedQueued, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveOneOre()
    {
        ZDO zdo = m_nview.GetZDO();
        int queued = GetQueueSize();
        if (queued <= 0) return;
        for (int i = 0; i < queued - 1; i++) zdo.Set("item" + i, zdo.GetString("item" + (i + 1)));
        zdo.Set("item" + (queued - 1), "");
        zdo.Set(ZDOVars.s_queued, queued - 1);
        if (queued == 1) zdo.Set(ZDOVars.s_cheatedQueued, false);
    }

    /// <summary>A finished product: dropped at once, or gathered into one stack for a player to empty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueProcessed(string ore)
    {
        if (!m_spawnStack) { Spawn(ore, 1); return; }
        ZDO zdo = m_nview.GetZDO();
        string stacked = zdo.GetString(ZDOVars.s_spawnOre);
        int amount = zdo.GetInt(ZDOVars.s_spawnAmount);
        if (amount > 0 && stacked != ore) { Spawn(stacked, amount); amount = 0; }
        zdo.Set(ZDOVars.s_spawnOre, ore);
        zdo.Set(ZDOVars.s_spawnAmount, amount + 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_EmptyProcessed(long sender)
    {
        ZDO zdo = m_nview.GetZDO();
        int amount = zdo.GetInt(ZDOVars.s_spawnAmount);
        if (!m_nview.IsOwner() || amount <= 0) return;
        Spawn(zdo.GetString(ZDOVars.s_spawnOre), amount);
        zdo.Set(ZDOVars.s_spawnOre, "");
        zdo.Set(ZDOVars.s_spawnAmount, 0);
    }

    /// <summary>Drops stack products of the ore at the output.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(string ore, int stack)
    {
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion == null || !conversion.m_to) return;
        ItemDrop drop = Instantiate(conversion.m_to.gameObject, StationClock.Around(m_outputPoint, transform), Quaternion.identity).GetComponent<ItemDrop>();
        drop.m_itemData.m_stack = stack;
        drop.Save();
        ItemDrop.OnCreateNew(drop, m_nview.GetZDO().GetBool(ZDOVars.s_cheatedQueued));
    }

    /// <summary>Once a second on the owner: each second of world time with ore queued (and fuel, if it burns fuel) bakes one
    /// second; fuel burns at m_fuelPerProduct per product; a product is done after m_secPerProduct seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSmelter()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float accumulator = Mathf.Min(3600f, zdo.GetFloat(ZDOVars.s_accTime) + (float)StationClock.Delta(zdo));
        while (accumulator >= 1f)
        {
            accumulator -= 1f;
            string ore = GetQueuedOre();
            float fuel = GetFuel();
            if (ore == "" || m_secPerProduct <= 0f || m_maxFuel > 0 && fuel <= 0f) continue;
            if (m_maxFuel > 0) SetFuel(Mathf.Max(0f, fuel - 1f / m_secPerProduct * m_fuelPerProduct));
            float bake = zdo.GetFloat(ZDOVars.s_bakeTimer) + 1f;
            if (bake >= m_secPerProduct)
            {
                bake = 0f;
                RemoveOneOre();
                QueueProcessed(ore);
            }
            zdo.Set(ZDOVars.s_bakeTimer, bake);
        }
        zdo.Set(ZDOVars.s_accTime, accumulator);
    }
}

/// <summary>
/// Unlike the game's cooking station, this one is not Interactable: raw food goes in only through
/// RPC_AddItem, and no player can take cooked or burnt items off.
/// </summary>
public class CookingStation : MonoBehaviour, Hoverable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public enum Status { NotDone, Done, Burnt }

    public string m_name = "$piece_cookingstation";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[0];
    public ItemDrop m_overCookedItem;
    public bool m_canOvercookItems = true;
    public bool m_requireFire = true;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 5000f;
    public float m_fireCheckRadius = 0.5f;
    public Skills.SkillType m_skill = Skills.SkillType.Cooking;
    public PlayerStatType m_cookStat = PlayerStatType.Cooked;
    public bool m_recordCrafter;
    public bool m_spawnFullDurability;
    public Transform m_spawnPoint;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        InvokeRepeating(nameof(UpdateCooking), 0f, 1f);
    }

    public ItemConversion GetItemConversion(string itemName) =>
        m_conversion.Find(c => c.m_from && c.m_from.gameObject.name == itemName) ?? m_conversion.Find(c => c.m_to && c.m_to.gameObject.name == itemName);

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    /// <summary>A fire burns under the station: its own fuel, or a burning fire place right below it; a station
    /// that needs no fire always cooks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsFireLit() => m_useFuel ? GetFuel() > 0f
        : !m_requireFire || Physics.OverlapSphere(transform.position, m_fireCheckRadius + 1f).Any(c => c.GetComponentInParent<Fireplace>() is Fireplace f && f.IsBurning());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string HoverText() =>
        Localization.instance.Localize(m_name + (m_useFuel ? $" ({Mathf.CeilToInt(GetFuel())}/{m_maxFuel})" : "") + "\n[$KEY_Use] $piece_cstand_cook");

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot);
        cookedTime = zdo.GetFloat("slot" + slot);
        status = (Status)zdo.GetInt("slotstatus" + slot);
        cheated = zdo.GetBool(ZDOVars.s_cheatedQueued + slot);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot, cookedTime);
        zdo.Set("slotstatus" + slot, (int)status);
        zdo.Set(ZDOVars.s_cheatedQueued + slot, cheated);
    }

    /// <summary>On the owner: puts the raw item into the first free slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        if (!m_nview.IsOwner() || m_conversion.Find(c => c.m_from && c.m_from.gameObject.name == itemName) == null) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (m_nview.GetZDO().GetString("slot" + i) != "") continue;
            SetSlot(i, itemName, 0f, Status.NotDone, cheated);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, itemName);
            return;
        }
    }

    /// <summary>
    /// Shows nothing here; the game puts the item's model on the slot.
    /// </summary>
    public void RPC_SetSlotVisual(long sender, int slot, string item) { }

    public void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner() && GetFuel() <= m_maxFuel - 1) m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    /// <summary>Once a second on the owner: items over a fire cook for the seconds that passed; a done item that stays on
    /// twice its cooking time burns. Fuel burns while something cooks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCooking()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        bool fire = IsFireLit();
        float dt = (float)StationClock.Delta(m_nview.GetZDO());
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string itemName, out float cookedTime, out Status status, out bool cheated);
            ItemConversion conversion = GetItemConversion(itemName);
            if (itemName == "" || status == Status.Burnt || !fire || conversion == null) continue;
            cookedTime += dt;
            if (m_canOvercookItems && cookedTime > conversion.m_cookTime * 2f && m_overCookedItem)
                SetSlot(i, m_overCookedItem.gameObject.name, cookedTime, Status.Burnt, cheated);
            else if (status == Status.NotDone && cookedTime > conversion.m_cookTime)
                SetSlot(i, conversion.m_to.gameObject.name, cookedTime, Status.Done, cheated);
            else
                SetSlot(i, itemName, cookedTime, status, cheated);
        }
        if (m_useFuel && fire && IsCooking()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
    }

    /// <summary>Whether a slot holds an item that still cooks: raw, or done and able to burn.</summary>
    private bool IsCooking() => Enumerable.Range(0, m_slots.Length).Any(i =>
    {
        GetSlot(i, out string itemName, out _, out Status status, out _);
        return itemName != "" && (status == Status.NotDone || status == Status.Done && m_canOvercookItems && m_overCookedItem);
    });

    public string GetHoverText() => HoverText();
    public string GetHoverName() => m_name;
}

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "$piece_fermenter";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public float m_fermentationDuration = 2400f;
    public Transform m_outputPoint;
    public bool m_hasRoof;
    public bool m_exposed;
    public ZNetView m_nview;
    private string m_delayedTapItem = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
        InvokeRepeating(nameof(SlowUpdate), 2f, 2f);
    }

    public ItemConversion GetItemConversion(int nameHash) => m_conversion.Find(c => c.m_from && c.m_from.gameObject.name.GetStableHashCode() == nameHash);
    public bool IsReady() => m_nview.GetZDO().GetInt(ZDOVars.s_content) != 0 && GetFermentationTime() > m_fermentationDuration;

    /// <summary>Seconds since the batch went in; -1 when empty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public double GetFermentationTime()
    {
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_startTime);
        return start == 0L ? -1.0 : (ZNet.instance.GetTime().Ticks - start) / (double)TimeSpan.TicksPerSecond;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCover(float dt, bool forceUpdate = false)
    {
        // Roof comes from one upward ray and m_exposed is always false here, while the game
        // measures cover around the fermenter and also refuses it when too little of it is
        // covered.
        m_hasRoof = Physics.Raycast(transform.position + Vector3.up * 2f, Vector3.up, out _, 30f);
        m_exposed = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlowUpdate() => UpdateCover(2f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + (IsReady() ? "\n[$KEY_Use] $piece_fermenter_tap" : ""));

    /// <summary>A player puts a mead base in: only under a roof and into an empty fermenter.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        UpdateCover(0f, true);
        if (!m_hasRoof || m_exposed || m_nview.GetZDO().GetInt(ZDOVars.s_content) != 0 || item?.m_dropPrefab == null
            || GetItemConversion(item.m_dropPrefab.name.GetStableHashCode()) == null) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name.GetStableHashCode(), item.m_cheated);
        return true;
    }

    /// <summary>A player taps a finished batch.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsReady()) return false;
        m_nview.InvokeRPC("RPC_Tap");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_AddItem(long sender, int nameHash, bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        if (!m_nview.IsOwner() || zdo.GetInt(ZDOVars.s_content) != 0 || GetItemConversion(nameHash) == null) return;
        zdo.Set(ZDOVars.s_content, nameHash);
        zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
        zdo.Set(ZDOVars.s_cheatedQueued, cheated);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || !IsReady()) return;
        ZDO zdo = m_nview.GetZDO();
        m_delayedTapItem = GetItemConversion(zdo.GetInt(ZDOVars.s_content)).m_from.gameObject.name;
        zdo.Set(ZDOVars.s_content, 0);
        zdo.Set(ZDOVars.s_startTime, 0L);
        Invoke(nameof(DelayedTap), 1.5f);
    }

    /// <summary>The bottles of the tapped batch drop out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedTap()
    {
        ItemConversion conversion = GetItemConversion(m_delayedTapItem.GetStableHashCode());
        if (conversion == null) return;
        int count = conversion.m_producedItems;
        for (int i = 0; i < count; i++)
            Instantiate(conversion.m_to.gameObject, StationClock.Around(m_outputPoint, transform), Quaternion.identity);
    }

    public string GetHoverName() => m_name;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => AddItem(user, item);
}
