// Stations fed from chests and from the ground.
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

public class InputTests : AutosmelterTest
{
    [Fact]
    public void OreFromAChestInRangeIsQueuedOneUnitAPass()
    {
        Load();
        Smelter smelter = Place("smelter", 0f, 3f).GetComponent<Smelter>();
        Container chest = Chest(0f, 8f, ("CopperOre", 3)), far = Chest(0f, 14f, ("CopperOre", 5));
        // This steps at most 500 frames and stops at the first queued unit, so exactly one pass is
        // seen: 1 queued and 2 left in the chest.
        for (int i = 0; i < 500 && Queued(smelter) == 0; i++) Frame.Step();
        Assert.Equal(1, Queued(smelter));
        Assert.Equal(2, Count(chest, "CopperOre"));

        // Three more seconds empty the near chest into slots item0 to item2 in order. The chest 11
        // m away stays out of reach with default settings.
        GameHost.Run(3f);
        Assert.Equal(3, Queued(smelter));
        Assert.Equal(new[] { "CopperOre", "CopperOre", "CopperOre" }, Enumerable.Range(0, 3).Select(i => Zdo(smelter).GetString("item" + i)));
        Assert.Empty(chest.GetInventory().GetAllItems());
        Assert.Equal(5, Count(far, "CopperOre"));
    }

    [Fact]
    public void SmeltersOvensAndFiresAreRefuelledUpToTheirMaximum()
    {
        Load();
        Smelter smelter = Place("smelter", -4f, 3f).GetComponent<Smelter>();
        // Every station starts empty. Coal goes only to the smelter, and wood goes to the oven and
        // the three fires.
        GameObject oven = Place("piece_oven", -2f, 3f), pit = Place("fire_pit", 0f, 3f), iron = Place("fire_pit_iron", 2f, 3f), hearth = Place("hearth", 4f, 3f);
        GameObject endless = Place("fire_pit", 6f, 3f);
        // A fire with m_infiniteFuel must be skipped, which is why its fuel is expected to stay 0.
        endless.GetComponent<Fireplace>().m_infiniteFuel = true;
        Container coal = Chest(-1f, 6f, ("Coal", 25)), wood = Chest(1f, 6f, ("Wood", 50));
        GameHost.Run(15f);

        // 25 coal minus the smelter's 20 leaves 5. 50 wood minus 10 for the oven and 10 for each
        // of the three fires leaves 10.
        Assert.Equal(20f, Zdo(smelter).GetFloat("fuel"));
        Assert.Equal(5, Count(coal, "Coal"));
        Assert.Equal(10f, Zdo(oven).GetFloat("fuel"));
        // The fires burn while the test runs, so their fuel is checked as a range just under the
        // 10 they were given.
        foreach (GameObject fire in new[] { pit, iron, hearth }) Assert.InRange(Zdo(fire).GetFloat("fuel"), 9.4f, 10f);
        Assert.Equal(0f, Zdo(endless).GetFloat("fuel"));
        Assert.Equal(10, Count(wood, "Wood"));
    }

    [Fact]
    public void EmptyFrostFoundrySlotsAreFilledFromChests()
    {
        Load();
        GameObject foundry = Place("piece_FrostFoundry", 0f, 3f);
        Container chest = Chest(0f, 6f, ("IronScrap", 5));
        GameHost.Run(6f);

        ZDO zdo = Zdo(foundry);
        // Two slots take one scrap each (5 - 2 = 3 left), and both slot statuses must read 0.
        Assert.Equal(new[] { "IronScrap", "IronScrap" }, new[] { zdo.GetString("slot0"), zdo.GetString("slot1") });
        Assert.Equal(new[] { 0, 0 }, new[] { zdo.GetInt("slotstatus0"), zdo.GetInt("slotstatus1") });
        Assert.Equal(3, Count(chest, "IronScrap"));
    }

    [Fact]
    public void MatchingOreOnTheGroundIsTakenOnceTwoSecondsOld()
    {
        Load();
        Smelter smelter = Place("smelter", 0f, 3f).GetComponent<Smelter>();
        // The smelter runs for 3 s before the drops appear, so its first passes happen with
        // nothing on the ground.
        GameHost.Run(3f);
        ItemDrop ore = Drop("CopperOre", new Vector3(3f, 32f, 6f), 3), wood = Drop("Wood", new Vector3(-3f, 32f, 6f), 3);
        // After 1.9 s the ore is still whole, because a drop is not taken until it is two seconds
        // old.
        GameHost.Run(1.9f);
        Assert.Equal(3, ore.m_itemData.m_stack);

        // The ore at (3, 6) is about 4.2 m from the smelter and is taken whole (3 queued). Wood
        // does not match a smelter and is left alone.
        GameHost.Run(6f);
        Assert.False(ore);
        Assert.Equal(3, Queued(smelter));
        Assert.Equal(3, wood.m_itemData.m_stack);
    }

    [Fact]
    public void WithGroundInputOffDropsStayOnTheGround()
    {
        // Binding an existing section and key returns the plugin's own entry, so setting Value
        // switches ground input off while the game runs.
        Load().Config.Bind("Input", "GroundInput", true).Value = false;
        Smelter smelter = Place("smelter", 0f, 3f).GetComponent<Smelter>();
        ItemDrop ore = Drop("CopperOre", new Vector3(3f, 32f, 6f), 3);
        GameHost.Run(5f);
        Assert.Equal(0, Queued(smelter));
        Assert.Equal(3, ore.m_itemData.m_stack);
    }

    [Fact]
    public void FineWoodAndRoundLogAreNeverFedByDefault()
    {
        Load();
        Smelter kiln = Place("charcoal_kiln", 0f, 3f).GetComponent<Smelter>();
        Container chest = Chest(0f, 6f, ("FineWood", 5), ("RoundLog", 5), ("Wood", 2));
        Drop("FineWood", new Vector3(2f, 32f, 5f), 3);
        GameHost.Run(6f);

        // Only the 2 Wood reach the kiln. FineWood and RoundLog stay in the chest, and the
        // FineWood on the ground is left whole.
        Assert.Equal(2, Queued(kiln));
        Assert.Equal(new[] { 5, 5, 0 }, new[] { Count(chest, "FineWood"), Count(chest, "RoundLog"), Count(chest, "Wood") });
        Assert.Equal(3, Drops("FineWood").Single().m_itemData.m_stack);
    }

    [Fact]
    public void TheBlockedListIsTheSettingMatchedInAnyCase()
    {
        // The blank entry is skipped and case is ignored, so Wood and RoundLog are blocked. The
        // setting replaces the default list, so FineWood is fed.
        Settings("[Input]\nBlockedPrefabs = wood, ,ROUNDLOG\n");
        Load();
        Smelter kiln = Place("charcoal_kiln", 0f, 3f).GetComponent<Smelter>();
        Container chest = Chest(0f, 6f, ("Wood", 2), ("RoundLog", 2), ("FineWood", 2));
        GameHost.Run(5f);

        Assert.Equal(2, Queued(kiln));
        Assert.Equal(new[] { 2, 2, 0 }, new[] { Count(chest, "Wood"), Count(chest, "RoundLog"), Count(chest, "FineWood") });
    }

    [Fact]
    public void ARangeAboveThirtyMetresIsClampedToThirty()
    {
        // A RangeMeters of 50 is held to 30. The chest 25 m away is emptied and the one 35 m away
        // keeps its ore.
        Settings("[Input]\nRangeMeters = 50\n");
        Load();
        Smelter smelter = Place("smelter", 0f, 0f).GetComponent<Smelter>();
        Container near = Chest(25f, 0f, ("CopperOre", 1)), far = Chest(-35f, 0f, ("CopperOre", 1));
        GameHost.Run(6f);
        Assert.Equal(1, Queued(smelter));
        Assert.Equal(new[] { 0, 1 }, new[] { Count(near, "CopperOre"), Count(far, "CopperOre") });
    }
}
