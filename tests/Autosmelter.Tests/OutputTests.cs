// Outputs marked, ejected, stored, kept through merges and reloads.
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

public class OutputTests : AutosmelterTest
{
    /// <summary>
    /// This steps at most 2000 frames until count drops exist. First() throws if none appeared at
    /// all.
    /// </summary>
    private ItemDrop WaitFor(string item, int count = 1)
    {
        for (int i = 0; i < 2000 && Drops(item).Length < count; i++) Frame.Step();
        return Drops(item).First();
    }

    [Fact]
    public void SmelterOutputIsMarkedWithItsStation()
    {
        Load();
        Smelter smelter = Place("smelter", 0f, 3f).GetComponent<Smelter>();
        Chest(0f, 6f, ("CopperOre", 1), ("Coal", 2));
        ZDO copper = Zdo(WaitFor("Copper"));

        // The output's ZDO names its station by ZDOID and records the item and count. The payload
        // only has to be non-empty.
        Assert.Equal(Zdo(smelter).m_uid, copper.GetZDOID("as108_output"));
        Assert.Equal("Copper", copper.GetString("as108_item"));
        Assert.Equal(1, copper.GetInt("as108_count"));
        Assert.NotEqual("", copper.GetString("as108_payload"));
    }

    [Fact]
    public void FinishedFrostFoundrySlotsAreEjectedAsMarkedDrops()
    {
        Load();
        GameObject foundry = Place("piece_FrostFoundry", 0f, 3f);
        // 3 scrap fill two slots. Once the two finish, the third refills slot0 and the chest is
        // left empty.
        Container chest = Chest(0f, 6f, ("IronScrap", 3));
        WaitFor("Iron");
        GameHost.Run(2f);

        // The ejected Iron adds up to 2 across the drops, and each drop points back to the
        // foundry.
        Assert.Equal(2, Drops("Iron").Sum(d => d.m_itemData.m_stack));
        Assert.All(Drops("Iron"), d => Assert.Equal(Zdo(foundry).m_uid, Zdo(d).GetZDOID("as108_output")));
        Assert.Equal("IronScrap", Zdo(foundry).GetString("slot0"));
        Assert.Equal(0, Count(chest, "IronScrap"));
    }

    [Fact]
    public void OutputIsStoredAfterTheDelayInASeededChestPartialStacksFirst()
    {
        Load();
        Place("smelter", 0f, 3f);
        Chest(-3f, 3f, ("CopperOre", 1), ("Coal", 2));
        // The chest with 50 copper is nearer (2 m), but the chest with 10 gets the output and
        // reaches 11. The chest without copper gets nothing.
        Container full = Chest(0f, 5f, ("Copper", 50)), partial = Chest(0f, 9f, ("Copper", 10)), unseeded = Chest(2f, 3f);
        ItemDrop copper = WaitFor("Copper");
        // The drop is still there 4.5 s after it appears and is gone a second later, so it is
        // stored after about 5 s.
        GameHost.Run(4.5f);
        Assert.True(copper);

        GameHost.Run(1f);
        Assert.False(copper);
        Assert.Equal(new[] { 50, 11, 0 }, new[] { Count(full, "Copper"), Count(partial, "Copper"), Count(unseeded, "Copper") });
    }

    [Fact]
    public void AShorterStorageDelayIsHeldToThreeSeconds()
    {
        // A delay of 1 is raised to 3. The drop is present at 2.5 s and stored by 3.5 s, so the
        // chest goes from 1 copper to 2.
        Settings("[Output]\nStorageDelaySeconds = 1\n");
        Load();
        Place("smelter", 0f, 3f);
        Container chest = Chest(0f, 6f, ("CopperOre", 1), ("Coal", 2), ("Copper", 1));
        ItemDrop copper = WaitFor("Copper");
        GameHost.Run(2.5f);
        Assert.True(copper);
        GameHost.Run(1f);
        Assert.False(copper);
        Assert.Equal(2, Count(chest, "Copper"));
    }

    [Fact]
    public void MergedOutputsKeepTheirMarkAndAreStoredWhole()
    {
        Load();
        Smelter smelter = Place("smelter", 0f, 3f).GetComponent<Smelter>();
        Chest(0f, 6f, ("CopperOre", 2), ("Coal", 4));
        WaitFor("Copper");
        // 2 ore and 4 coal give two Copper outputs. The wait lasts until both are on the ground,
        // and the extra 1.1 s lets them merge.
        for (int i = 0; i < 2000 && Drops("Copper").Sum(d => d.m_itemData.m_stack) < 2; i++) Frame.Step();
        GameHost.Run(1.1f);

        ItemDrop merged = Drops("Copper").Single();
        Assert.Equal(2, merged.m_itemData.m_stack);
        // The merged drop counts 2 and keeps the station's mark, so it is still stored: 1 + 2 = 3
        // in the new chest.
        Assert.Equal(2, Zdo(merged).GetInt("as108_count"));
        Assert.Equal(Zdo(smelter).m_uid, Zdo(merged).GetZDOID("as108_output"));

        Container store = Chest(-2f, 3f, ("Copper", 1));
        GameHost.Run(10f);
        Assert.False(merged);
        Assert.Equal(3, Count(store, "Copper"));
    }

    [Fact]
    public void AMergeWithAnotherDropClearsTheMark()
    {
        Load();
        Smelter smelter = Place("smelter", 0f, 3f).GetComponent<Smelter>();
        Chest(0f, 6f, ("CopperOre", 1), ("Coal", 2));
        ItemDrop output = WaitFor("Copper");
        // An unmarked copper placed 1 m from the output merges into a stack of 2.
        Drop("Copper", output.transform.position + Vector3.right, 1);
        GameHost.Run(1.1f);
        ItemDrop merged = Drops("Copper").Single();
        Assert.Equal(2, merged.m_itemData.m_stack);

        Container store = Chest(-2f, 3f, ("Copper", 1));
        GameHost.Run(12f);
        // A mixed merge loses the mark, so after 12 s the drop is still on the ground and the
        // chest still holds 1.
        Assert.True(merged);
        Assert.Equal(1, Count(store, "Copper"));
    }

    [Fact]
    public void AMarkedDropLoadedBeforeItsStationIsTrackedAgain()
    {
        Load();
        Smelter smelter = Place("smelter", 0f, 3f).GetComponent<Smelter>();
        Chest(0f, 6f, ("CopperOre", 1), ("Coal", 2));
        ZDO drop = Zdo(WaitFor("Copper")), station = Zdo(smelter);
        // Both objects are destroyed while their ZDOs stay in the test's locals, so they can be
        // recreated.
        Object.Destroy(Drops("Copper").Single().gameObject);
        Object.Destroy(smelter.gameObject);
        Container store = Chest(-2f, 3f, ("Copper", 1));
        GameHost.Run(1f);

        // The drop is rebuilt one frame before its station. The plugin still has to link them and
        // store the output: 1 + 1 = 2.
        ZNetScene.instance.CreateObject(drop);
        Frame.Step();
        ZNetScene.instance.CreateObject(station);
        GameHost.Run(9f);
        Assert.Empty(Drops("Copper"));
        Assert.Equal(2, Count(store, "Copper"));
    }
}
