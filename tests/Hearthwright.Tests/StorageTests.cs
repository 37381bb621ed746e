// Storage automation between public chests, loose drops, station feeding and output,
// the transfer trail, and the furnace material priority.
using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Checks storage automation over simulated time. It covers sorting between public chests, pickup
/// of loose drops, feeding furnaces and ovens from chests, sending furnace output into chests, and
/// the furnace material priority. Chests come from the wooden chest prefab, whose privacy is set on
/// the prefab before Build so it applies only to chests built afterwards. The picker tests press a
/// key through Input and Frame.Step, then find buttons in Jotunn's front GUI by caption.
/// </summary>
public class StorageTests : HearthwrightTest
{
    /// <summary>
    /// ZDO key holding the material the builder chose in the picker.
    /// </summary>
    private const string Material = "tallatix.furnace.material";

    private Container Chest(Vector3 at, params (string prefab, int amount)[] items)
    {
        Container chest = Build<Container>("piece_chest_wood", at);
        foreach (var (prefab, amount) in items) Put(chest.GetInventory(), prefab, amount);
        return chest;
    }

    private static ZDO Data(Component station) => station.GetComponent<ZNetView>().GetZDO();

    private static void Press(KeyCode key)
    {
        // The key is held for one frame and released the next, so it reads as a single press.
        Input.SetKey(key, true);
        Frame.Step();
        Input.SetKey(key, false);
        Frame.Step();
    }

    private static Button[] Buttons() => Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<Button>();

    /// <summary>
    /// Single throws unless exactly one button shows that caption.
    /// </summary>
    private static void Click(string caption) => Buttons().Single(b => b.GetComponentInChildren<Text>().text == caption).Press();

    [Fact]
    public void StacksDepositedInAChestMoveToThePublicChestThatHoldsTheirKind()
    {
        Load();
        Container stones = Chest(new Vector3(4f, 32f, 0f), ("Stone", 5));
        Container other = Chest(new Vector3(-4f, 32f, 0f), ("Wood", 2));
        Put(Player.GetInventory(), "Stone", 10);
        InventoryGui gui = InventoryGui.instance;
        gui.Show(other);
        ItemDrop.ItemData stone = Player.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_stone");
        // Moves the player's stone into the chest holding wood; hiding the GUI closes that chest.
        gui.OnSelectedItem(gui.m_playerGrid, stone, stone.m_gridPos, InventoryGrid.Modifier.Move);
        gui.Hide();
        GameHost.Run(8f);
        // After 8 s all 15 stone sit in the stone chest, and the wood is untouched.
        Assert.Equal(15, Count(stones.GetInventory(), "Stone"));
        Assert.Equal(0, Count(other.GetInventory(), "Stone"));
        Assert.Equal(2, Count(other.GetInventory(), "Wood"));
    }

    [Fact]
    public void APrivateChestIsNeitherSortedNorASortingTarget()
    {
        Load();
        // Only the stone chest is built private; the prefab is set back to Public before the
        // second chest.
        ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Container>().m_privacy = Container.PrivacySetting.Private;
        Container stones = Chest(new Vector3(4f, 32f, 0f), ("Stone", 5));
        ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Container>().m_privacy = Container.PrivacySetting.Public;
        Container other = Chest(new Vector3(-4f, 32f, 0f));
        // The fill is wrapped in SetInUse, as an opened chest would be.
        other.SetInUse(true);
        Put(other.GetInventory(), "Stone", 10);
        other.SetInUse(false);
        GameHost.Run(8f);
        // Nothing moves in either direction.
        Assert.Equal(5, Count(stones.GetInventory(), "Stone"));
        Assert.Equal(10, Count(other.GetInventory(), "Stone"));
    }

    [Fact]
    public void LooseDropsGoIntoANearbyChestWithATrailTowardsIt()
    {
        Load();
        Container stones = Chest(new Vector3(10f, 32f, 0f), ("Stone", 1));
        ItemDrop drop = Object.Instantiate(ZNetScene.instance.GetPrefab("Stone"), new Vector3(12f, 32f, 2f), Quaternion.identity).GetComponent<ItemDrop>();
        // Save writes the enlarged stack of 4 back into the drop.
        drop.m_itemData.m_stack = 4;
        drop.Save();
        GameHost.Run(8f);
        // Once collected, the drop object is destroyed.
        Assert.False(drop);
        Assert.Equal(5, Count(stones.GetInventory(), "Stone"));
        ParticleSystem trail = Object.FindObjectsOfType<ParticleSystem>().Single();
        // The trail stands 0.8 m above the target chest.
        Assert.Equal(stones.transform.position + Vector3.up * 0.8f, trail.transform.position);
    }

    [Fact]
    public void WithTransferParticlesOffNoTrailIsMade()
    {
        var plugin = Load();
        Setting(plugin, "Storage", "Transfer particles", false);
        Container stones = Chest(new Vector3(10f, 32f, 0f), ("Stone", 1));
        Object.Instantiate(ZNetScene.instance.GetPrefab("Stone"), new Vector3(12f, 32f, 2f), Quaternion.identity);
        GameHost.Run(8f);
        Assert.Equal(2, Count(stones.GetInventory(), "Stone"));
        Assert.Empty(Object.FindObjectsOfType<ParticleSystem>());
    }

    [Fact]
    public void AFurnaceIsFedItsPriorityOreThenFuelFromChestsAndItsBuilderTrains()
    {
        Load();
        Smelter smelter = Build<Smelter>("smelter", new Vector3(4f, 32f, 0f));
        // The priority RPC picks tin ore, so the copper in the chest must stay there.
        smelter.GetComponent<ZNetView>().InvokeRPC("tallatix.furnace.set", "TinOre");
        Container chest = Chest(new Vector3(6f, 32f, 0f), ("CopperOre", 5), ("TinOre", 5), ("Coal", 5));
        GameHost.Run(10f);
        Assert.True(Data(smelter).GetInt(ZDOVars.s_queued) >= 1);
        // item0 holds the first queued ore.
        Assert.Equal("TinOre", Data(smelter).GetString("item0"));
        Assert.True(Data(smelter).GetFloat(ZDOVars.s_fuel) >= 1f);
        Assert.Equal(5, Count(chest.GetInventory(), "CopperOre"));
        // The player built the smelter, so the automatic load trains their blacksmithing.
        Assert.True(Record(Blacksmithing).m_accumulator > 0f);
    }

    [Fact]
    public void AnOvenIsFedFuelFromChests()
    {
        Load();
        CookingStation oven = Build<CookingStation>("piece_oven", new Vector3(4f, 32f, 0f));
        Container chest = Chest(new Vector3(6f, 32f, 0f), ("Wood", 3));
        GameHost.Run(8f);
        Assert.True(Data(oven).GetFloat(ZDOVars.s_fuel) >= 1f);
        // Wood was taken from the chest as fuel.
        Assert.True(Count(chest.GetInventory(), "Wood") < 3);
    }

    [Fact]
    public void FurnaceOutputGoesIntoAChestInsteadOfDropping()
    {
        Load();
        Smelter smelter = Build<Smelter>("smelter", new Vector3(4f, 32f, 0f));
        var view = smelter.GetComponent<ZNetView>();
        view.InvokeRPC("RPC_AddOre", "CopperOre");
        for (int i = 0; i < 3; i++) view.InvokeRPC("RPC_AddFuel");
        // Chest 10 m from the smelter; 33 s covers one native smelt.
        Container chest = Chest(new Vector3(-6f, 32f, 0f));
        GameHost.Run(33f);
        Assert.Equal(1, Count(chest.GetInventory(), "Copper"));
        Assert.Equal(0, Lying("Copper"));
    }

    [Fact]
    public void TheBuilderChoosesTheFurnacePriorityWithBAndOffListLoadsAreRefused()
    {
        Load();
        Smelter smelter = Build<Smelter>("smelter", new Vector3(3f, 32f, 0f));
        // Default hover text before any choice.
        Assert.Contains("Material priority · Any material · B to choose", smelter.OnHoverAddOre());
        // Hovering the smelter makes the B key act on it.
        Player.m_hovering = smelter.gameObject;
        Press(KeyCode.B);
        Click("[item_tinore]");
        Click("Save");
        // Saving stores tin ore's prefab name under Material.
        Assert.Equal("TinOre", Data(smelter).GetString(Material));
        Assert.Contains("Material priority · [item_tinore] · B to choose", smelter.OnHoverAddOre());

        Put(Player.GetInventory(), "CopperOre", 1);
        // Hand-loading copper is refused, and the ore stays in the inventory.
        Assert.False(smelter.OnAddOre(Player, Player.GetInventory().GetAllItems().Single()));
        Assert.Equal("This furnace only accepts materials on its priority list.", MessageHud.instance.m_messages.Last());
        Assert.Equal(1, Count(Player.GetInventory(), "CopperOre"));
    }

    [Fact]
    public void OnlyTheBuilderMayOpenTheFurnacePicker()
    {
        Load();
        Smelter smelter = Build<Smelter>("smelter", new Vector3(3f, 32f, 0f));
        // The creator is set to another player's id, so the player is not the builder.
        smelter.GetComponent<Piece>().SetCreator(Player.GetPlayerID() + 1);
        Player.m_hovering = smelter.gameObject;
        Press(KeyCode.B);
        Assert.Equal("Only the builder can set the furnace priority.", MessageHud.instance.m_messages.Last());
        // No picker buttons are created.
        Assert.Empty(Buttons());
    }
}
