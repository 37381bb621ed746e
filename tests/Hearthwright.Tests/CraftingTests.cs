// Reclaiming materials (Alt+right-click, the Reclaim tab), Craft Max, crafting from
// chests near a station and building from chests near the player.
using System.Linq;
using Host;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class CraftingTests : HearthwrightTest
{
    /// <summary>
    /// Finds the wood arrow recipe by name; Single throws if it is missing or listed twice.
    /// </summary>
    private static Recipe Arrows => ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_ArrowWood");

    /// <summary>
    /// Returns the single stack of the prefab in the player's inventory and throws if there is none
    /// or more than one.
    /// </summary>
    private static ItemDrop.ItemData Held(Player player, string prefab) =>
        player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == prefab);

    /// <summary>The player uses a workbench: the inventory window opens at it with its crafting panel.</summary>
    private CraftingStation Workbench()
    {
        var bench = Build<CraftingStation>("piece_workbench", new Vector3(0f, 32f, 2f));
        Assert.True(Player.Interact(bench.gameObject, false, false));
        Frame.Step();
        return bench;
    }

    private Container Chest(string prefab, int amount)
    {
        Container chest = Build<Container>("piece_chest_wood", new Vector3(10f, 32f, 0f));
        Put(chest.GetInventory(), prefab, amount);
        return chest;
    }

    /// <summary>
    /// Clicks the first active button whose TextMeshPro caption, or else its legacy Text caption,
    /// matches exactly.
    /// </summary>
    private static void Press(string caption) =>
        Object.FindObjectsOfType<Button>().First(b => b.gameObject.activeInHierarchy &&
            (b.GetComponentInChildren<TMP_Text>()?.text ?? b.GetComponentInChildren<Text>()?.text) == caption).Press();

    /// <summary>
    /// The popup on top of the stack, expected to be the yes/no confirmation.
    /// </summary>
    private static YesNoPopup Popup => (YesNoPopup)UnifiedPopup.s_popups.Peek();

    [Fact]
    public void AltRightClickReclaimsAnUpgradedLeadForItsFullCost()
    {
        Load();
        Put(Player.GetInventory(), "RFH_StockLead", 1);
        ItemDrop.ItemData lead = Held(Player, "RFH_StockLead");
        // At quality 3 the reclaim returns the cost of the item and of both upgrades.
        lead.m_quality = 3;
        InventoryGui.instance.Show(null);
        // Alt is held across a frame step so the input is seen before the right-click.
        Input.SetKey(KeyCode.LeftAlt, true);
        Frame.Step();
        InventoryGui.instance.OnRightClickItem(InventoryGui.instance.m_playerGrid, lead, lead.m_gridPos);
        Input.SetKey(KeyCode.LeftAlt, false);
        Assert.Contains("10 × [item_leatherscraps]", Popup.m_text);
        // Invokes the confirmation as a click on Yes would.
        Popup.m_yes();
        Assert.Equal(0, Count(Player.GetInventory(), "RFH_StockLead"));
        Assert.Equal(10, Count(Player.GetInventory(), "LeatherScraps"));
        Assert.Equal(4, Count(Player.GetInventory(), "Resin"));
    }

    [Fact]
    public void TheReclaimTabAtTheWorkbenchReturnsHalfOfABatch()
    {
        Load();
        Put(Player.GetInventory(), "ArrowWood", 30);
        Workbench();
        Press("Reclaim");
        Press("[item_arrow_wood]");
        // Of the 30 arrows, one batch of 20 is consumed.
        Assert.Contains("Consume 20 × [item_arrow_wood]?", Popup.m_text);
        Popup.m_yes();
        Assert.Equal(10, Count(Player.GetInventory(), "ArrowWood"));
        // A batch costs 8 wood, so half a batch returns 4.
        Assert.Equal(4, Count(Player.GetInventory(), "Wood"));
    }

    [Fact]
    public void CtrlCraftCraftsTheLargestBatchThatFits()
    {
        Load();
        Put(Player.GetInventory(), "Wood", 44);
        Workbench();
        InventoryGui gui = InventoryGui.instance;
        gui.SelectRecipe(Arrows);
        Input.SetKey(KeyCode.LeftControl, true);
        // Control is held across a frame step before Craft is pressed.
        Frame.Step();
        gui.OnCraftPressed();
        Input.SetKey(KeyCode.LeftControl, false);
        // 44 wood covers 5 batches at 8 each, leaving 4.
        Assert.Equal("Craft Max × 5", MessageHud.instance.m_messages.Last());
        GameHost.Run(2.5f);
        // 5 batches of 20 arrows make 100.
        Assert.Equal(100, Count(Player.GetInventory(), "ArrowWood"));
        Assert.Equal(4, Count(Player.GetInventory(), "Wood"));
        // The batch amount goes back to 1 after the craft.
        Assert.Equal(1, gui.m_multiCraftAmount);
    }

    private static TMP_Text Requirement(Piece.Requirement requirement, bool craft, int quality)
    {
        // Only the res_amount child is built, and it holds the have/need text that the test reads.
        var element = new GameObject("requirement", typeof(RectTransform));
        var amount = new GameObject("res_amount", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        amount.transform.SetParent(element.transform, false);
        InventoryGui.instance.SetupRequirement(element.transform, requirement, Player.m_localPlayer, craft, quality);
        return amount;
    }

    [Fact]
    public void AtAStationIngredientsComeFromNearbyChestsEvenThoseAnotherPeerHolds()
    {
        Load();
        Container chest = Chest("Wood", 16);
        // A second peer takes ownership of the chest, so the test covers a chest held remotely.
        ZNet.instance.AddPeer(2);
        chest.GetComponent<ZNetView>().GetZDO().SetOwner(2);
        Workbench();
        // "16/8" means the chest holds 16 wood against the 8 that one craft needs.
        Assert.Equal("16/8", Requirement(Arrows.m_resources[0], true, 1).text);
        InventoryGui.instance.SelectRecipe(Arrows);
        InventoryGui.instance.OnCraftPressed();
        GameHost.Run(2.5f);
        Assert.Equal(20, Count(Player.GetInventory(), "ArrowWood"));
        Assert.Equal(8, Count(chest.GetInventory(), "Wood"));
        // Taking the wood moved the chest's ownership to the local peer.
        Assert.Equal(ZNet.GetUID(), chest.GetComponent<ZNetView>().GetZDO().GetOwner());
    }

    [Fact]
    public void BuildingPaysFromChestsNearThePlayer()
    {
        Load();
        Container chest = Chest("Wood", 5);
        Piece beam = ZNetScene.instance.GetPrefab("wood_beam").GetComponent<Piece>();
        // "5/2" counts the chest's wood toward the build before anything is placed.
        Assert.Equal("5/2", Requirement(beam.m_resources[0], false, 0).text);
        Assert.True(Player.Build(beam, new Vector3(3f, 32f, 0f), Quaternion.identity));
        // The beam's 2 wood come from the chest, leaving 3.
        Assert.Equal(3, Count(chest.GetInventory(), "Wood"));
    }
}
