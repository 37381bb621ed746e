// Stand-in for the game's crafting and building: recipes and their requirements, crafting
// stations, build tables, the inventory window (chest open/close, moving items, the crafting
// timer and DoCrafting, the achievements list), popups, and the player's requirement, payment and
// placement calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class ZoneSystem
{
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.ContainsKey(key);
}

public class DLCMan : MonoBehaviour
{
    public static DLCMan instance;
    public readonly HashSet<string> m_installed = new HashSet<string>();
    private void Awake() { instance = this; }
    public bool IsDLCInstalled(string name) => m_installed.Contains(name);
}

public partial class Piece
{
    public Sprite m_icon;
    public bool m_enabled = true;
    public bool m_cultivatedGroundOnly;
    public Heightmap.Biome m_onlyInBiome;

    public bool IsPlacedByPlayer() => GetCreator() != 0L;
    public void SetCreator(long uid, string platformUserID) => SetCreator(uid);
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
}

public partial class ObjectDB
{
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s && s.name.GetStableHashCode() == nameHash);
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_workbench";
    public float m_useDistance = 2f;
    public bool m_upgrader;
    public int m_level = 1;
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    private void Update() => CustomUpdate(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime) { }

    /// <summary>
    /// checkExtensions is ignored and the fixed m_level field is returned; in the game, extensions
    /// attached to the station raise its level.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => m_level;
    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;

    public bool CheckUsable(Player player, bool showMessage)
    {
        // Only the ward-access check is made here and the player argument is unused; the game also
        // refuses a station that needs a roof or a fire and lacks it.
        if (PrivateArea.CheckAccess(transform.position, 0f, showMessage)) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[$KEY_Use] $piece_use");

    public string GetHoverName() => m_name;

    /// <summary>Using the station opens the inventory window at it.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || !CheckUsable(player, true)) return false;
        player.m_currentStation = this;
        InventoryGui.instance.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        // anchor and fixedPosition are ignored in this stub, which only stores the two texts; the
        // game uses them to place the tooltip on screen.
        m_topic = topic;
        m_text = text;
    }
}

public class PopupBase { }

/// <summary>A question with Yes and No; the pressed answer runs its callback.</summary>
public class YesNoPopup : PopupBase
{
    public delegate void PopupButtonCallback();
    public readonly string m_header, m_text;
    public readonly PopupButtonCallback m_yes, m_no;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true, bool showTime = false)
    {
        // localizeText and showTime are ignored here and the texts are kept as given, while the
        // game localizes them when asked to.
        m_header = header; m_text = text; m_yes = yesCallback; m_no = noCallback;
    }
}

/// <summary>The stack of popups in front of the game.</summary>
public static class UnifiedPopup
{
    public static readonly Stack<PopupBase> s_popups = new Stack<PopupBase>();
    public static void Push(PopupBase popup) => s_popups.Push(popup);
    public static void Pop() { if (s_popups.Count > 0) s_popups.Pop(); }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }
    public Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    /// <summary>A dragged stack is dropped on slot pos: moved there when the slot is empty or holds the same item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(InventoryGrid fromGrid, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos)
    {
        if (!m_inventory.AddItem(item, item.m_stack, pos.x, pos.y)) return false;
        fromInventory.RemoveItem(item);
        return true;
    }
}

/// <summary>The inventory window: the player's grid, an open chest's grid, and crafting.</summary>
public class InventoryGui : MonoBehaviour
{
    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item) { Recipe = recipe; ItemData = item; }
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
    }

    public static InventoryGui instance;
    public Button m_craftButton;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public float m_craftDuration = 2f;
    public int m_craftBonusAmount = 1;
    public float m_craftBonusChance;
    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;
    public RecipeDataPair m_selectedRecipe;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_craftVariant;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;
    public bool m_touchMultiCrafting;
    public float m_craftTimer = -1f;
    private bool m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_playerGrid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>();
        m_containerGrid = new GameObject("ContainerGrid").AddComponent<InventoryGrid>();
        m_craftButton = new GameObject("Craft", typeof(RectTransform)).AddComponent<Button>();
        new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>().transform.SetParent(m_craftButton.transform, false);
        Transform tabs = new GameObject("Tabs", typeof(RectTransform)).transform;
        m_tabCraft = Tab(tabs, "Craft", 0f);
        m_tabUpgrade = Tab(tabs, "Upgrade", 150f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (Player.m_localPlayer && m_visible) UpdateRecipe(Player.m_localPlayer, Time.deltaTime);
        if (Player.m_localPlayer && m_visible) UpdateCraftingPanel();
    }

    public static bool IsVisible() => instance && instance.m_visible;

    /// <summary>Opens the window, with the chest when one is given.</summary>
    public void Show(Container container)
    {
        m_visible = true;
        m_playerGrid.m_inventory = Player.m_localPlayer.GetInventory();
        m_currentContainer = container;
        if (!container) return;
        m_containerGrid.m_inventory = container.GetInventory();
        container.SetInUse(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_visible = false;
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_craftTimer = -1f;
    }

    /// <summary>A click on a slot; with the move modifier the stack goes to the other side (player and chest).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (item == null || mod != InventoryGrid.Modifier.Move || !m_currentContainer) return;
        Inventory target = grid.GetInventory() == m_currentContainer.GetInventory() ? Player.m_localPlayer.GetInventory() : m_currentContainer.GetInventory();
        target.MoveItemToThis(grid.GetInventory(), item);
    }

    /// <summary>
    /// A right-click does nothing in this stub; in the game a right-click on a slot uses or equips
    /// the item.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos) { }

    /// <summary>Shows "have/need" of one requirement under the element.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        if (req == null || !req.m_resItem) return false;
        Transform amount = elementRoot.Find("res_amount");
        TMP_Text text = amount ? amount.GetComponent<TMP_Text>() : null;
        int need = req.GetAmount(quality) * craftMultiplier;
        int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
        if (text) { text.text = have + "/" + need; text.color = have >= need ? Color.white : Color.red; }
        return true;
    }

    /// <summary>
    /// The panel is never refreshed here; the game rebuilds its recipe list and requirement display
    /// in this call.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCraftingPanel(bool focusView1 = false) { }

    /// <summary>A running craft finishes after m_craftDuration seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer >= m_craftDuration) { DoCrafting(player); m_craftTimer = -1f; }
    }

    public void SelectRecipe(Recipe recipe, ItemDrop.ItemData upgrade = null) => m_selectedRecipe = new RecipeDataPair(recipe, upgrade);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (!player || !m_selectedRecipe.Recipe || m_craftTimer >= 0f) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_multiCrafting = m_multiCraftAmount > 1;
        if (!player.HaveRequirements(m_craftRecipe, false, (m_craftUpgradeItem?.m_quality ?? 0) + 1, m_multiCrafting ? m_multiCraftAmount : 1) && !player.NoCostCheat()) return;
        m_craftTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftCancelPressed() => m_craftTimer = -1f;

    /// <summary>Pays for the recipe and gives its output, with a chance of bonus items on a new craft.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (!m_craftRecipe) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        int multiplier = m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.HaveRequirements(m_craftRecipe, false, quality, multiplier) && !player.NoCostCheat()) return;
        int variant = m_craftVariant;
        bool cheated = player.GetInventory().ItemCheated(m_craftRecipe.m_resources, quality, true);
        int amount = m_craftRecipe.GetAmount(quality, out int need, out ItemDrop.ItemData single, multiplier);
        int bonus = 0;
        if (m_craftUpgradeItem == null && UnityEngine.Random.value < m_craftBonusChance) bonus += m_craftBonusAmount;
        int total = amount + bonus;
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality = quality;
            m_craftUpgradeItem.m_durability = m_craftUpgradeItem.m_shared.m_maxDurability;
        }
        else if (total > 0)
        {
            ItemDrop.ItemData result = m_craftRecipe.m_item.m_itemData.Clone();
            result.m_dropPrefab = m_craftRecipe.m_item.gameObject;
            result.m_stack = total;
            result.m_variant = variant;
            result.m_crafterID = player.GetPlayerID();
            result.m_crafterName = player.GetPlayerName();
            result.m_cheated = cheated;
            if (!player.GetInventory().AddItem(result))
                ItemDrop.DropItem(result, total, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
        }
        if (!player.NoCostCheat())
        {
            if (m_craftRecipe.m_requireOnlyOneIngredient && single != null)
                player.GetInventory().RemoveItem(single.m_shared.m_name, need, single.m_quality, true);
            else
                player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, multiplier);
        }
        Game.instance.IncrementPlayerStat(PlayerStatType.Crafts, amount);
        Game.instance.GetPlayerProfile().IncrementStatItemCraft(m_craftRecipe.m_item.m_itemData.m_shared.m_name, total);
    }

    public AchievementsGui m_achievementsPanel;

    /// <summary>Fills the achievements list, as when the player opens the achievements tab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAchievementsList()
    {
        AchievementsGui gui = m_achievementsPanel;
        foreach (GameObject old in gui.m_achievementsList) Destroy(old);
        gui.m_achievementsList.Clear();
        foreach (Achievement achievement in Achievements.m_instance.m_achievements)
        {
            if (achievement.m_isSecret && !achievement.m_unlocked) continue;
            GameObject row = Instantiate(gui.m_achievementPrefab, gui.m_achievementsListRoot);
            row.SetActive(true);
            row.transform.Find("name").GetComponent<TMP_Text>().text = Localization.instance.Localize(achievement.m_name);
            row.transform.Find("description").GetComponent<TMP_Text>().text = Localization.instance.Localize(achievement.m_description);
            bool clickable = achievement.m_clickable;
            row.AddComponent<Button>().onClick.AddListener(() => gui.OnOpenAchievementDetails(achievement, clickable));
            gui.m_achievementsList.Add(row);
        }
    }

    /// <summary>A tab button of the crafting panel, with its caption.</summary>
    private static Button Tab(Transform row, string caption, float x)
    {
        var tab = new GameObject(caption, typeof(RectTransform)).AddComponent<Button>();
        tab.transform.SetParent(row, false);
        ((RectTransform)tab.transform).anchoredPosition = new Vector2(x, 0f);
        var text = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        text.transform.SetParent(tab.transform, false);
        text.text = caption;
        return tab;
    }
}

public partial class Player
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public bool m_noPlacementCost;
    public CraftingStation m_currentStation;
    public Piece m_buildPiece;
    public Vector3 m_placementPoint;
    public Quaternion m_placementRotation = Quaternion.identity;
    public bool m_placePressed;

    public bool PlacementCostDisabled => m_noPlacementCost;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    /// <summary>Whether the player's own input is free for the game (no console, no menu).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Console.IsVisible();

    /// <summary>
    /// Only the resource items are tested here; in the game a piece that needs a crafting station
    /// can be built only with that station in range.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (!requirement.m_resItem) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown) { if (!m_knownMaterial.Contains(name)) return false; }
            else if (mode == RequirementMode.CanAlmostBuild) { if (!m_inventory.HaveItem(name, true)) return false; }
            else if (m_inventory.CountItems(name, -1, true) < requirement.m_amount) return false;
        }
        return true;
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1) => HaveRequirementItems(recipe, discover, qualityLevel, amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        bool any = false, all = true;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (!requirement.m_resItem) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            bool have = discover ? m_knownMaterial.Contains(name) : m_inventory.CountItems(name) >= requirement.GetAmount(qualityLevel) * amount;
            any |= have;
            all &= have;
        }
        return piece.m_requireOnlyOneIngredient ? any : all;
    }

    /// <summary>The first stack that pays for a one-ingredient recipe, with the amount it takes.</summary>
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier = 1)
    {
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (!requirement.m_resItem) continue;
            int need = requirement.GetAmount(qualityLevel) * craftMultiplier;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            for (int quality = 1; quality <= requirement.m_resItem.m_itemData.m_shared.m_maxQuality; quality++)
                if (inventory.CountItems(name, quality) >= need)
                {
                    amount = need;
                    extraAmount = requirement.m_extraAmountOnlyOneIngredient;
                    return inventory.GetAllItems().First(i => i.m_shared.m_name == name && i.m_quality == quality);
                }
        }
        amount = extraAmount = 0;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
            if (requirement.m_resItem)
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel) * multiplier, itemQuality, true);
    }

    /// <summary>With the build piece chosen and place pressed: places it when its cost is there, and pays it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!takeInput || !m_buildPiece || !m_placePressed) return;
        m_placePressed = false;
        Piece piece = m_buildPiece;
        if (!HaveRequirements(piece, RequirementMode.CanBuild) && !NoCostCheat()) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return; }
        if (!TryPlacePiece(piece)) return;
        ConsumeResources(piece.m_resources, 0, -1, 1);
        UseStamina(GetBuildStamina());
    }

    /// <summary>The player's build action: chooses the piece, aims at the point and presses place; returns the piece built.</summary>
    public GameObject Build(Piece piece, Vector3 pos, Quaternion rot)
    {
        m_placed = null;
        m_buildPiece = piece;
        m_placementPoint = pos;
        m_placementRotation = rot;
        m_placePressed = true;
        UpdatePlacement(true, Time.deltaTime);
        m_buildPiece = null;
        return m_placed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        bool cheated = m_inventory.ItemCheated(piece.m_resources, 0, true);
        if (!PlacePiece(piece, m_placementPoint, m_placementRotation, true)) return false;
        if (cheated && m_placed && m_placed.GetComponent<ZNetView>() is ZNetView view) CheatUtils.SetCheated(view.GetZDO(), true);
        return true;
    }

    private GameObject m_placed;

    /// <summary>Puts a copy of the piece into the world, built by this player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack = true)
    {
        m_placed = Instantiate(piece.gameObject, pos, rot);
        Piece placed = m_placed.GetComponent<Piece>();
        if (placed) placed.SetCreator(GetPlayerID());
        Game.instance.IncrementPlayerStat(PlayerStatType.Builds);
        return true;
    }
}
