// The stock lead: used on a tame animal it toggles the lead; the animal follows its handler
// on a rope, and the lead lets go past 80 m or when the animal dies.
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks the stock lead item. Used while the player hovers a tame animal, it attaches or releases
/// a lead. An attached animal carries a LineRenderer rope and is pulled along after the player.
/// Boar spawns a tamed boar at a given level and makes it the hover target that item use acts on.
/// Rope returns null once the rope is gone, which the asserts test through Unity's bool conversion
/// of destroyed objects.
/// </summary>
public class StockLeadTests : HearthwrightTest
{
    private Tameable Boar(int level = 1)
    {
        var boar = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), new Vector3(0f, 32f, 3f), Quaternion.identity).GetComponent<Tameable>();
        boar.Tame();
        // The level is written into the ZDO so the lead's quality check sees a level-3 animal.
        boar.m_nview.GetZDO().Set(ZDOVars.s_level, level);
        // The next item use or interaction acts on the hover target.
        Player.m_hovering = boar.gameObject;
        return boar;
    }

    private ItemDrop.ItemData Lead()
    {
        Put(Player.GetInventory(), "RFH_StockLead", 1);
        return Player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "RFH_StockLead");
    }

    private static LineRenderer Rope(Component animal) => animal.GetComponentInChildren<LineRenderer>();

    [Fact]
    public void TheLeadOnTheHotbarLeadsATameAnimalOnARopeUntilUsedAgain()
    {
        Load();
        Tameable boar = Boar();
        ItemDrop.ItemData lead = Lead();
        Assert.EndsWith("Attach lead", boar.GetHoverText());
        Player.UseItem(Player.GetInventory(), lead, false);
        Player.transform.position = new Vector3(20f, 32f, 0f);
        // After 6 s the boar is 2.9 to 4.1 m from the player at 20 m, so it has followed on the
        // rope.
        GameHost.Run(6f);
        Assert.InRange(Vector3.Distance(boar.transform.position, Player.transform.position), 2.9f, 4.1f);
        Assert.True(Rope(boar));
        Assert.EndsWith("Release lead", boar.GetHoverText());

        // Interacting with a led boar releases it; afterwards it stays more than 15 m behind.
        Assert.True(Player.Interact(boar.gameObject, false, false));
        GameHost.Run(0.1f);
        Assert.False(Rope(boar));
        Player.transform.position = new Vector3(40f, 32f, 0f);
        GameHost.Run(3f);
        Assert.True(Vector3.Distance(boar.transform.position, Player.transform.position) > 15f);
    }

    [Fact]
    public void AStarredAnimalNeedsAnUpgradedLeadAndTheLeadLetsGoFarAwayOrOnDeath()
    {
        Load();
        Tameable big = Boar(level: 3);
        ItemDrop.ItemData lead = Lead();
        Player.UseItem(Player.GetInventory(), lead, false);
        // A level-3 boar is refused with a basic lead; the same lead at quality 3 is accepted.
        Assert.Equal("Upgrade the stock lead for this animal.", MessageHud.instance.m_messages.Last());
        lead.m_quality = 3;
        Player.UseItem(Player.GetInventory(), lead, false);
        GameHost.Run(0.1f);
        Assert.True(Rope(big));
        // At 90 m, past the 80 m limit, the lead lets go.
        Player.transform.position = new Vector3(90f, 32f, 0f);
        GameHost.Run(0.1f);
        Assert.False(Rope(big));
        // Coming back does not reattach it.
        Player.transform.position = Vector3.up * 32f;
        GameHost.Run(0.1f);
        Assert.False(Rope(big));

        Tameable boar = Boar();
        Player.UseItem(Player.GetInventory(), lead, false);
        GameHost.Run(0.1f);
        Assert.True(Rope(boar));
        // Killing the led animal removes the rope.
        boar.GetComponent<Character>().SetHealth(0f);
        GameHost.Run(0.1f);
        Assert.False(Rope(boar));
    }
}
