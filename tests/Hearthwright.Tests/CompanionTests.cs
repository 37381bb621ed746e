// Pet Pantry's hunger patch and CraftFromContainers' crafting patches, taken over
// while the plugin runs and given back when it is unloaded (the test game has both mods).
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

public class CompanionTests : HearthwrightTest
{
    private Container Chest(Vector3 at, string prefab, int amount)
    {
        Container chest = Build<Container>("piece_chest_wood", at);
        Put(chest.GetInventory(), prefab, amount);
        return chest;
    }

    private static Tameable Boar(Vector3 at)
    {
        var boar = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), at, Quaternion.identity).GetComponent<Tameable>();
        boar.Tame();
        return boar;
    }

    [Fact]
    public void PetPantryAndCraftFromContainersServeOnlyWhereThePluginDoesNotUntilItIsUnloaded()
    {
        var plugin = Load();
        // Both plugin ranges are set to 0, so any chest feeding or chest crafting seen here comes
        // from the other mods.
        Setting(plugin, "Animal Handling", "Trough chest range", 0);
        Setting(plugin, "Crafting", "Container range", 0);
        Container pantry = Chest(new Vector3(0f, 32f, 20f), "Carrot", 5);
        Tameable roaming = Boar(new Vector3(2f, 32f, 20f));
        Build<Container>("RFH_FeedTrough", new Vector3(30f, 32f, 0f));
        Container store = Chest(new Vector3(30f, 32f, 6f), "Carrot", 5);
        Tameable penned = Boar(new Vector3(31f, 32f, 2f));
        GameHost.Run(2f);
        // The roaming boar, about 34 units from the trough, is fed from the nearby pantry chest,
        // which drops from 5 carrots to 4.
        Assert.False(roaming.IsHungry());
        Assert.Equal(4, Count(pantry.GetInventory(), "Carrot"));
        // The penned boar by the trough stays hungry and the store chest is untouched, so Pet
        // Pantry was kept from serving there.
        Assert.True(penned.IsHungry());
        Assert.Equal(5, Count(store.GetInventory(), "Carrot"));

        Container wood = Chest(new Vector3(0f, 32f, 5f), "Wood", 8);
        Recipe arrows = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_ArrowWood");
        // Away from a station, CraftFromContainers still counts the wood chest toward the arrow
        // recipe.
        Assert.True(Player.HaveRequirements(arrows, false, 1));
        var bench = Build<CraftingStation>("piece_workbench", new Vector3(0f, 32f, 2f));
        Assert.True(Player.Interact(bench.gameObject, false, false));
        // At the bench the plugin takes over with its zero range, so the chest no longer counts.
        Assert.False(Player.HaveRequirements(arrows, false, 1));

        // Destroying the plugin component hands the patches back to both mods.
        Object.Destroy(plugin);
        Assert.True(Player.HaveRequirements(arrows, false, 1));
        GameHost.Run(2f);
        Assert.False(penned.IsHungry());
        Assert.Equal(4, Count(store.GetInventory(), "Carrot"));
        GameHost.Type("craft ArrowWood");
        GameHost.Run(3f);
        // All 8 wood is used and 20 arrows are made, so crafting drew from the chest.
        Assert.Equal((0, 20), (Count(wood.GetInventory(), "Wood"), Count(Player.GetInventory(), "ArrowWood")));
    }
}
