/*
 * Builds and runs one modal picker panel on the custom GUI layer, showing choices as a paged,
 * searchable grid of 8 by 4 icon tiles. Open creates the panel, tiles and buttons and stores the
 * target, player, validity check and submit callback in static fields that Draw, Select, Tick and
 * Close all share, so only one picker exists at a time. In single-item mode a tile press submits
 * its key at once. Otherwise presses edit an ordered priority list, and Save submits it joined
 * with "|". Tick must be polled each frame so the panel closes when it is destroyed, out of range
 * or dismissed with Escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace TallaTix.Efficiencies;

internal static class RecipePicker
{
    /// <summary>
    /// Shared anchor and pivot that places every widget relative to the middle of the panel.
    /// </summary>
    private static readonly Vector2 center = new Vector2(0.5f, 0.5f);

    /// <summary>
    /// Widgets of one grid slot. The slots are reused across pages and filters, and Draw rewrites
    /// their contents.
    /// </summary>
    private sealed class Tile
    {
        internal Button Button;
        internal Image Icon;
        internal Text Caption;
        internal UITooltip Tooltip;
    }

    internal static Func<string> OpenKey = () => "B";
    private const int Columns = 8;
    private const int PageSize = 32;
    private static GameObject panel;
    /// <summary>
    /// True only while this picker holds the GUI input block, so Close releases it exactly once and
    /// Tick knows whether a picker is open.
    /// </summary>
    private static bool blocked;
    private static Component station;
    private static Player player;
    private static Func<bool> allowed;
    private static Action<string> apply;
    /// <summary>
    /// all holds every choice given to Open, and visible holds the search-filtered subset that page
    /// indexes into.
    /// </summary>
    private static RecipeChoice[] all;
    private static RecipeChoice[] visible;
    private static Tile[] tiles;
    private static Button previous;
    private static Button next;
    private static Text counter;
    private static int page;
    /// <summary>
    /// Null in single-item mode, which Choose and Draw treat as "submit the pressed key
    /// immediately".
    /// </summary>
    private static List<string> priorities;
    private static string emptyLabel;
    private static Text order;

    /// <summary>
    /// Toggles the key. Remove succeeds when the key is already listed and drops it; otherwise the
    /// key is appended only while the list is below StationPriority.Limit. Example: pressing A on
    /// [A, B] gives [B], and pressing C then gives [B, C], provided Limit exceeds one.
    /// </summary>
    private static void Choose(string key)
    {
        if (priorities == null) { Select(key); return; }
        if (!priorities.Remove(key) && priorities.Count < StationPriority.Limit) priorities.Add(key);
        Draw();
    }

    internal static void Open(Component target, Player builder, string title, RecipeChoice[] choices,
        string active, Func<bool> valid, Action<string> submit, bool materials = false, bool singleItem = false)
    {
        // Tears down any previous picker so the shared static state belongs to this call alone.
        Close();
        // Without the custom GUI layer there is nowhere to build the panel, so the call returns
        // without opening anything.
        if (!GUIManager.CustomGUIFront) return;
        station = target;
        player = builder;
        allowed = valid;
        apply = submit;
        all = visible = choices;
        page = 0;
        try
        {
        var gui = GUIManager.Instance;
        panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
            center, center, Vector2.zero, 620f, 520f, false);
        Label(singleItem ? title : title + (materials ? " materials" : " recipes"), 228f, 26);
        RecipeChoice currentChoice = Array.Find(choices, r => r.Key == active);
        order = Label("Current order · " + (currentChoice?.Label
            ?? (string.IsNullOrEmpty(active) ? (materials ? "Any material" : "Off") : active)), 192f, 17);
        // The stored active value, as parsed by StationPriority.Read, becomes the starting list
        // that Choose edits in place.
        priorities = singleItem ? null : StationPriority.Read(active).ToList();
        if (singleItem) order.text = "Select an item to preview its returned materials";
        emptyLabel = materials ? "Any material" : "Stopped";
        order.resizeTextForBestFit = true;
        order.resizeTextMinSize = 12;
        order.resizeTextMaxSize = 17;
        var search = gui.CreateInputField(panel.transform, center, center, new Vector2(0f, 150f),
            InputField.ContentType.Standard, singleItem ? "Find an item" : materials
                ? "Find a material or product" : "Find a recipe or ingredient", 18,
            570f, 38f).GetComponent<InputField>();
        // Tiles borrow the crafting button's tooltip prefab. When it is unavailable, tiles get no
        // tooltip and Draw shows text captions instead of icons.
        Button craftButton = InventoryGui.instance ? InventoryGui.instance.m_craftButton : null;
        UITooltip sourceTooltip = craftButton ? craftButton.GetComponent<UITooltip>() : null;
        tiles = new Tile[PageSize];
        for (int index = 0; index < tiles.Length; index++)
        {
            // The index is copied because the lambda would otherwise capture the single shared
            // loop variable and every tile would read its final value. The click resolves visible
            // and page at press time, so it follows the current filter and page.
            int local = index;
            // x = (column − 3.5) × 68 puts columns 0 to 7 at −238 to 238; y = 91 − row × 64 puts
            // rows 0 to 3 at 91, 27, −37 and −101.
            var button = Button("", (index % Columns - (Columns - 1) / 2f) * 68f, 91 - index / Columns * 64, 60f, 60f, () => Choose(visible[page * PageSize + local].Key));
            var caption = button.GetComponentInChildren<Text>();
            caption.resizeTextForBestFit = true;
            caption.resizeTextMinSize = 9;
            caption.resizeTextMaxSize = 14;
            caption.supportRichText = false;
            caption.raycastTarget = false;
            var imageObject = new GameObject("Output icon", typeof(RectTransform), typeof(Image));
            var icon = imageObject.GetComponent<Image>();
            icon.rectTransform.SetParent(button.transform, false);
            icon.rectTransform.sizeDelta = new Vector2(48f, 48f);
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            UITooltip tooltip = null;
            if (sourceTooltip && sourceTooltip.m_tooltipPrefab)
            {
                tooltip = button.gameObject.AddComponent<UITooltip>();
                tooltip.m_tooltipPrefab = sourceTooltip.m_tooltipPrefab;
            }
            tiles[index] = new Tile { Button = button, Icon = icon, Caption = caption, Tooltip = tooltip };
        }
        // The paging buttons only nudge page; Draw clamps it back into range.
        previous = Button("Previous", -200f, -165f, 155f, 36f, () => { page--; Draw(); });
        next = Button("Next", 200f, -165f, 155f, 36f, () => { page++; Draw(); });
        counter = Label("", -165f, 16);
        if (!singleItem) Button("Clear list", -190f, -223f, 170f, 44f, () => { priorities.Clear(); Draw(); });
        // [A, B] is submitted as "A|B", and an empty list submits an empty string.
        if (!singleItem) Button("Save", 0f, -223f, 170f, 44f, () => Select(string.Join("|", priorities)));
        Button("Cancel", 190f, -223f, 170f, 44f, Close);
        // Filters by case-insensitive substring of the label or the ingredient text. An empty or
        // all-space query matches every choice, and the view returns to the first page.
        search.onValueChanged.AddListener(query =>
        {
            string term = query.Trim();
            visible = all.Where(r => r.Label.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0
                || r.Ingredients.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0).ToArray();
            page = 0;
            Draw();
        });
        Draw();
        // Input blocking starts only after the panel is fully built. If any build step throws, the
        // catch closes the partial panel and rethrows.
        GUIManager.BlockInput(true);
        blocked = true;
        }
        catch { Close(); throw; }
    }

    /// <summary>
    /// Creates centred, non-interactive plain text, 570 wide, at vertical offset y. It needs panel
    /// to exist already.
    /// </summary>
    private static Text Label(string text, float y, int size)
    {
        var gui = GUIManager.Instance;
        var label = gui.CreateText(text, panel.transform, center, center, new Vector2(0f, y),
            gui.AveriaSerifBold, size, Color.white, true, Color.black, 570f, 36f, false).GetComponent<Text>();
        label.alignment = TextAnchor.MiddleCenter;
        label.raycastTarget = false;
        label.supportRichText = false;
        return label;
    }

    /// <summary>
    /// Creates a panel button at (x, y) whose clicks run click. It also needs panel.
    /// </summary>
    private static Button Button(string label, float x, float y, float width, float height, Action click)
    {
        var button = GUIManager.Instance.CreateButton(label, panel.transform, center, center,
            new Vector2(x, y), width, height).GetComponent<Button>();
        button.onClick.AddListener(() => click());
        return button;
    }

    private static void Draw()
    {
        if (priorities != null)
            order.text = priorities.Count == 0 ? emptyLabel + " - Choose up to 3 in priority order"
                : string.Join("   >   ", priorities.Select((key, i) => (i + 1) + ". " +
                    (Array.Find(all, c => c.Key == key)?.Label ?? key)));
        // Ceiling division with at least one page. 70 visible choices give (70 + 31) / 32 = 3
        // pages; page 2 shows indices 64 to 69 and hides tiles 6 to 31. No choices still give one
        // page.
        int totalPages = Math.Max(1, (visible.Length + PageSize - 1) / PageSize);
        page = Math.Max(0, Math.Min(page, totalPages - 1));
        for (int i = 0; i < tiles.Length; i++)
        {
            int index = page * PageSize + i;
            Tile tile = tiles[i];
            tile.Button.gameObject.SetActive(index < visible.Length);
            if (index >= visible.Length) continue;
            RecipeChoice choice = visible[index];
            // Once the list is full, only tiles already in it stay pressable, so they can be
            // removed. Single-item mode leaves every tile enabled.
            tile.Button.interactable = priorities == null || priorities.Contains(choice.Key) || priorities.Count < StationPriority.Limit;
            // An icon is shown only when the tile also has a tooltip carrying the label; otherwise
            // the caption names the choice.
            bool hasIcon = choice.Icon && tile.Tooltip;
            tile.Icon.sprite = choice.Icon;
            tile.Icon.enabled = hasIcon;
            tile.Caption.text = hasIcon ? "" : choice.Label;
            if (tile.Tooltip)
                tile.Tooltip.Set(choice.Label, choice.Ingredients, null, default);
        }
        previous.interactable = page > 0;
        next.interactable = page + 1 < totalPages;
        counter.text = visible.Length == 0 ? "No matching items"
            : (page + 1) + " / " + totalPages;
    }

    /// <summary>
    /// Requires the station and player objects to be alive, and the player to be the living local
    /// player within 10 units of the station. allowed is invoked last, only when the rest hold.
    /// </summary>
    private static bool InRange()
    {
        return station && player && Player.m_localPlayer == player && !player.IsDead()
            && Vector3.Distance(player.transform.position, station.transform.position) <= 10f && allowed();
    }

    /// <summary>
    /// apply runs only if a private-area access check at the station also passes. The finally block
    /// closes the picker whether apply ran, was skipped or threw.
    /// </summary>
    private static void Select(string key)
    {
        try
        {
            // The tile may be pressed while the local player is moving away.
            if (InRange() && PrivateArea.CheckAccess(station.transform.position, 0f, true, false))
                apply(key);
        }
        finally
        {
            Close();
        }
    }

    /// <summary>
    /// Returns false when no picker is open, and true otherwise, including on the frame where it
    /// closes itself.
    /// </summary>
    internal static bool Tick()
    {
        if (!blocked) return false;
        if (!panel || !InRange() || Input.GetKeyDown(KeyCode.Escape)) Close();
        return true;
    }

    /// <summary>
    /// Can be called repeatedly: the input block is released only when held, the panel is destroyed
    /// only when present, and every shared reference is cleared.
    /// </summary>
    internal static void Close()
    {
        if (blocked)
        {
            GUIManager.BlockInput(false);
            blocked = false;
        }
        if (panel)
        {
            panel.SetActive(false);
            UnityEngine.Object.Destroy(panel);
        }
        priorities = null;
        order = null;
        panel = null;
        player = null;
        station = null;
        apply = null;
        allowed = null;
        visible = null;
        all = null;
        tiles = null;
        next = null;
        previous = null;
        counter = null;
    }
}
