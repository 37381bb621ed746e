// Cauldron orders, cooking-station orders, the B/N station keys, and the Fermenting
// skill with its automatic loading and bottling.
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests drive stations through orders and the B and N keys. They let game time pass with
/// GameHost.Run and read ZDO slot data, chest contents and skills.
/// </summary>
public class CookingTests : OrderTest
{
    private const string Fermenting = "tallatix.ferment.skill";
    /// <summary>
    /// Near places stations beside the player, and Store places the chests they draw from on the
    /// other side.
    /// </summary>
    private static readonly Vector3 Near = new Vector3(3f, 32f, 0f), Store = new Vector3(-3f, 32f, 0f);

    private Skills.Skill Cooking => Player.GetSkills().GetSkill(Skills.SkillType.Cooking);

    /// <summary>
    /// Steps one frame at a time until the condition holds, and stops after 1000 frames so a
    /// failing test cannot hang.
    /// </summary>
    private static void Until(System.Func<bool> done) { for (int i = 0; i < 1000 && !done(); i++) Frame.Step(); }

    /// <summary>
    /// Renders a cooking slot from the station's ZDO as item:status, for example "CookedMeat:Done",
    /// or ":NotDone" for an empty slot.
    /// </summary>
    private static string Slot(Component station, int slot) => Data(station).GetString("slot" + slot) + ":" + (CookingStation.Status)Data(station).GetInt("slotstatus" + slot);

    private CraftingStation Cauldron()
    {
        // The recipe must be known before the cauldron order can name it.
        Player.m_knownRecipes.Add("$item_queensjam");
        CraftingStation cauldron = Build<CraftingStation>("piece_cauldron", Near);
        Order(cauldron, "[item_queensjam]");
        return cauldron;
    }

    [Fact]
    public void TheCauldronCraftsItsOrderFromChestsWhileItsBuilderIsNear()
    {
        Load();
        Container berries = Chest(Store, ("Raspberry", 4)), more = Chest(Store + Vector3.forward * 2f, ("Blueberries", 4));
        CraftingStation cauldron = Cauldron();
        Assert.Contains("Recipe order · [item_queensjam] · B for recipes", Hover(cauldron));
        GameHost.Run(10f);
        // The jam may land in either chest, so the two counts are summed.
        Assert.Equal(4, Count(berries.GetInventory(), "QueensJam") + Count(more.GetInventory(), "QueensJam"));
        // The 4 raspberries and 4 blueberries across both chests are used up in making the 4 jam.
        Assert.Equal(0, Count(berries.GetInventory(), "Raspberry") + Count(more.GetInventory(), "Blueberries"));
        Assert.True(Cooking.m_level + Cooking.m_accumulator > 0f);
    }

    [Fact]
    public void NothingIsTakenWhileTheBuilderIsAwayOrTheOutputHasNoRoom()
    {
        Load();
        Container chest = Chest(Store, ("Raspberry", 3), ("Blueberries", 3));
        CraftingStation cauldron = Cauldron();
        // Sixty units away the builder counts as absent, so no craft happens.
        Player.transform.position = new Vector3(60f, 32f, 0f);
        GameHost.Run(5f);
        Assert.Equal(0, Count(chest.GetInventory(), "QueensJam"));
        Player.transform.position = Vector3.up * 32f;
        // Six full stacks of stone are meant to leave the chest no room for jam, so the berries
        // must stay put.
        Put(chest.GetInventory(), "Stone", 6 * Item("Stone").m_itemData.m_shared.m_maxStackSize);
        GameHost.Run(5f);
        Assert.Equal((0, 3, 3), (Count(chest.GetInventory(), "QueensJam"), Count(chest.GetInventory(), "Raspberry"), Count(chest.GetInventory(), "Blueberries")));
        // The station's hover text explains why it is idle.
        Assert.EndsWith("· Waiting for output space", Hover(cauldron));
    }

    [Fact]
    public void AMasterCookStretchesOneSetOfIngredientsOverSeveralBiggerCrafts()
    {
        Load();
        // At Cooking 100, 2 raspberries and 2 blueberries are expected to yield at least 8 jam.
        Cooking.m_level = 100f;
        Container chest = Chest(Store, ("Raspberry", 2), ("Blueberries", 2));
        Cauldron();
        GameHost.Run(20f);
        Assert.True(Count(chest.GetInventory(), "QueensJam") >= 8);
        Assert.Equal(0, Count(chest.GetInventory(), "Raspberry"));
    }

    private CookingStation Grill()
    {
        // Infinite fuel keeps the fire lit for the whole test without any wood.
        Build<Fireplace>("fire_pit", Near).m_infiniteFuel = true;
        CookingStation grill = Build<CookingStation>("piece_cookingstation", Near);
        Order(grill, "[item_cookedmeat]");
        return grill;
    }

    [Fact]
    public void ACookingOrderLoadsMeatFromChestsAndStoresWhatIsCooked()
    {
        Load();
        Container chest = Chest(Store, ("RawMeat", 2));
        CookingStation grill = Grill();
        Assert.Contains("Cooking order · [item_cookedmeat] · B for recipes", Hover(grill));
        GameHost.Run(40f);
        // Both raw meats are loaded, cooked and stored, and the first slot is left empty.
        Assert.Equal((0, 2), (Count(chest.GetInventory(), "RawMeat"), Count(chest.GetInventory(), "CookedMeat")));
        Assert.Equal(":NotDone", Slot(grill, 0));
        Assert.True(Cooking.m_level + Cooking.m_accumulator > 0f);
    }

    [Fact]
    public void OrderedMeatCooksFasterAndNeverBurnsUnlikeMeatPutOnByHand()
    {
        Load();
        Cooking.m_level = 50f;
        Container chest = Chest(Store, ("RawMeat", 1));
        CookingStation grill = Grill();
        // Waits until the ordered meat is on the grill before the scene is changed.
        Until(() => Data(grill).GetString("slot0") != "");
        // With the chest gone only the one ordered piece is ever loaded, and the asserts show that
        // it stays in slot 0.
        Object.Destroy(chest.gameObject);
        // The RPC places a raw meat in the next slot as a hand placement would, outside the order.
        grill.GetComponent<ZNetView>().InvokeRPC("RPC_AddItem", "RawMeat", false);
        GameHost.Run(15f);
        // At level 50 the ordered meat is done within 15 s while the hand-placed one is still raw.
        Assert.Equal(("CookedMeat:Done", "RawMeat:NotDone"), (Slot(grill, 0), Slot(grill, 1)));
        GameHost.Run(40f);
        // Forty seconds later the ordered meat is still Done, but the hand-placed meat has burnt
        // to coal.
        Assert.Equal(("CookedMeat:Done", "Coal:Burnt"), (Slot(grill, 0), Slot(grill, 1)));
    }

    [Fact]
    public void BOpensThePickerOfTheStationLookedAtAndNOpensNone()
    {
        Load();
        // Each station kind is paired with the title of the picker that B is expected to open.
        foreach (var (prefab, title) in new[] { ("piece_cauldron", "[piece_cauldron] recipes"), ("piece_cookingstation", "[piece_cookingstation] recipes"),
                     ("fermenter", "Fermenter recipes"), ("RFH_FarmSign", "Crop zone recipes") })
        {
            // Hovering is set directly so that the key presses target this piece.
            Player.m_hovering = Build<Piece>(prefab, Near).gameObject;
            Press(KeyCode.N);
            Assert.Empty(Screen());
            Press(KeyCode.B);
            Assert.Equal(title, Screen().First());
            // Escape closes the picker before the next station is built.
            Press(KeyCode.Escape);
            Object.Destroy(Player.m_hovering);
        }
        Player.m_hovering = Build<Piece>("piece_cookingstation", Near).gameObject;
        // A different creator ID means the local player is not the builder.
        Player.m_hovering.GetComponent<Piece>().SetCreator(Player.GetPlayerID() + 1);
        Press(KeyCode.N);
        // N is refused with a message, and no screen opens.
        Assert.Equal("Only the builder can set a cooking order.", MessageHud.instance.m_messages.Last());
        Assert.Empty(Screen());
    }

    private Fermenter Barrel(bool roof = true)
    {
        Fermenter barrel = Build<Fermenter>("fermenter", Near);
        // The barrel is covered by default, and roof: false leaves it open.
        if (roof) Roof(Near);
        return barrel;
    }

    [Fact]
    public void TheFermenterLoadsItsOrderFromChestsUnderARoofAndBottlesIntoChests()
    {
        Load();
        Container chest = Chest(Store, ("MeadBaseHealthMinor", 1));
        Fermenter barrel = Barrel(roof: false);
        Order(barrel, "[item_meadbasehealthminor]");
        Assert.Contains("Mead order · [item_meadbasehealthminor] · B for recipes", Hover(barrel));
        // While uncovered the barrel is not loaded, so the base stays in the chest.
        GameHost.Run(6f);
        Assert.Equal(1, Count(chest.GetInventory(), "MeadBaseHealthMinor"));
        Roof(Near);
        GameHost.Run(6f);
        Assert.Equal(0, Count(chest.GetInventory(), "MeadBaseHealthMinor"));
        GameHost.Run(60f);
        // One base is bottled into 4 meads, which are stored in the chest.
        Assert.Equal(4, Count(chest.GetInventory(), "MeadHealthMinor"));
        Assert.True(Record(Fermenting).m_accumulator > 0f);
    }

    [Fact]
    public void AMasterBrewerAgesFasterTapsMoreBottlesAndRefillsFromASavedBase()
    {
        Load();
        Level(Fermenting, 100);
        Fermenter barrel = Barrel();
        Put(Player.GetInventory(), "MeadBaseHealthMinor", 1);
        Player.m_hovering = barrel.gameObject;
        // The base is added by hand from the inventory, which makes it the saved base for later
        // refills.
        Player.UseItem(Player.GetInventory(), Player.GetInventory().GetAllItems().Single(), false);
        Assert.Contains("Saved base uses · ", Hover(barrel));
        GameHost.Run(22f);
        // After 22 s the aged barrel is tapped, and at level 100 at least 8 bottles fall to the
        // ground.
        Assert.True(Player.Interact(barrel.gameObject, false, false));
        GameHost.Run(2f);
        Assert.True(Lying("MeadHealthMinor") >= 8);
        // A second interaction refills the barrel from the saved base, with no base left in the
        // inventory to draw on.
        Assert.True(Player.Interact(barrel.gameObject, false, false));
        Assert.NotEqual(0, Data(barrel).GetInt(ZDOVars.s_content));
        Assert.Equal(0, Player.GetInventory().NrOfItems());
    }
}
