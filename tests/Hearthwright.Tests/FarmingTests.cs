// The farm plot sign, crop tuning, the wild-plant starters, seed saving with Farming
// XP, and berry and forage regrowth.
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

public class FarmingTests : OrderTest
{
    private const Skills.SkillType Farming = (Skills.SkillType)106;

    /// <summary>The world is entered, crops grow in a minute, and the player may plant the carrot.</summary>
    private BepInEx.BaseUnityPlugin Farm(params (string key, bool on)[] rules)
    {
        var plugin = Load();
        // Setting both bounds to 1 makes every crop grow in one minute.
        Setting(plugin, "Farming", "Shortest growth in minutes", 1);
        Setting(plugin, "Farming", "Longest growth in minutes", 1);
        foreach (var (key, on) in rules) Setting(plugin, "Farming", key, on);
        Game.instance.SpawnPlayer(Player.transform.position);
        Player.m_knownRecipes.Add("$piece_sapling_carrot");
        return plugin;
    }

    /// <summary>
    /// Finds the pickables of one prefab that are present in the scene.
    /// </summary>
    private static Pickable[] Grown(string prefab) => Object.FindObjectsOfType<Pickable>().Where(p => Utils.GetPrefabName(p.gameObject) == prefab).ToArray();

    [Fact]
    public void TheFarmSignPlantsFromChestSeedsAndHarvestsTheCropsIntoChests()
    {
        Farm();
        // A heightmap at height 32 gives the plot ground under the sign.
        new GameObject("Ground", typeof(Heightmap)).transform.position = new Vector3(0f, 32f, 0f);
        Sign sign = Build<Sign>("RFH_FarmSign", new Vector3(0f, 32f, 4f));
        // Before any order, the sign invites the player to choose crops for a 4 by 10 plot.
        Assert.Contains("Farm plot (4 x 10) - press B to choose crops", Hover(sign));
        Container chest = Chest(new Vector3(0f, 32f, 2f), ("CarrotSeeds", 2));
        Order(sign, "[piece_sapling_carrot]");
        GameHost.Run(60f);
        // Within 60 s both seeds are taken from the chest and planted as two plants.
        Assert.Equal(0, Count(chest.GetInventory(), "CarrotSeeds"));
        Assert.Equal(2, Object.FindObjectsOfType<Plant>().Length);
        Assert.Contains("Crop zone · [piece_sapling_carrot] · 4 × 10", Hover(sign));
        GameHost.Run(400f);
        // After 400 s more, both grown carrots are harvested into the chest and no pickable is
        // left standing.
        Assert.Equal(2, Count(chest.GetInventory(), "Carrot"));
        Assert.Empty(Grown("Pickable_Carrot"));
        Assert.True(Player.GetSkills().GetSkill(Farming).m_accumulator > 0f);
    }

    [Fact]
    public void CropSettingsSetGrowthCostReturnSoilAndSunAndPickingTrainsFarming()
    {
        // The soil and sunlight rules are off, so the roofed plant can grow on ordinary ground.
        var plugin = Farm(("Require cultivated soil", false), ("Require sunlight", false));
        Setting(plugin, "Crop recipes", "sapling_carrot cost", 2);
        Setting(plugin, "Crop recipes", "sapling_carrot return", 3);
        Put(Player.GetInventory(), "CarrotSeeds", 4);
        Plant open = Build<Plant>("sapling_carrot", new Vector3(2f, 32f, 2f));
        Build<Plant>("sapling_carrot", new Vector3(-2f, 32f, 2f));
        Roof(new Vector3(-2f, 32f, 2f));
        // Each plant costs 2 seeds, so two plants use all 4.
        Assert.Equal(0, Count(Player.GetInventory(), "CarrotSeeds"));
        Assert.EndsWith("Growth remaining: 1 min", Hover(open));
        GameHost.Run(75f);
        Pickable[] carrots = Grown("Pickable_Carrot");
        // Both plants grew, the roofed one included.
        Assert.Equal(2, carrots.Length);
        Assert.True(Player.Interact(carrots[0].gameObject, false, false));
        // Picking one gives the set return of 3 carrots.
        Assert.Equal(3, Lying("Carrot"));
        Skills.Skill farming = Player.GetSkills().GetSkill(Farming);
        Assert.Equal(farming.GetNextLevelRequirement() * 0.5f / 4f, farming.m_accumulator, 4);
    }

    [Fact]
    public void TheCultivatorBuildsStartersOfTheWildPlantsThatGrowIntoThem()
    {
        Farm();
        // The cultivator's build pieces include 21 wild-plant starters.
        Assert.Equal(21, Item("Cultivator").m_itemData.m_shared.m_buildPieces.m_pieces.Count(p => p.name.StartsWith("RFH_Plant_")));
        Put(Player.GetInventory(), "Raspberry", 1);
        Put(Player.GetInventory(), "AncientSeed", 1);
        Build<Plant>("RFH_Plant_RaspberryBush", new Vector3(2f, 32f, 2f));
        Build<Plant>("RFH_Plant_SwampTree1", new Vector3(-2f, 32f, 2f));
        // Both starters were paid for, so the raspberry and the ancient seed are gone.
        Assert.Equal(0, Player.GetInventory().NrOfItems());
        GameHost.Run(75f);
        // The raspberry starter became a grown bush that yields raspberries.
        Assert.Equal("Raspberry", Grown("RFH_Grown_RaspberryBush").Single().m_itemPrefab.name);
        // The swamp starter became a tree whose prefab name ends in SwampTree1.
        Assert.EndsWith("SwampTree1", Utils.GetPrefabName(Object.FindObjectsOfType<TreeBase>().Single().gameObject));
    }

    [Fact]
    public void AMasterFarmerKeepsTheSeedWhenPlantingByHandAndPicksMore()
    {
        Farm(("Require cultivated soil", false));
        Player.GetSkills().GetSkill(Farming).m_level = 100f;
        Put(Player.GetInventory(), "CarrotSeeds", 1);
        Build<Plant>("sapling_carrot", new Vector3(2f, 32f, 2f));
        // At level 100 the seed is kept when planting by hand.
        Assert.Equal(1, Count(Player.GetInventory(), "CarrotSeeds"));
        // Planting is counted in the player's custom data under a per-crop key.
        Assert.True(int.Parse(Player.m_customData["tallatix.farm.uses.sapling_carrot"]) >= 1);
        GameHost.Run(75f);
        Assert.True(Player.Interact(Grown("Pickable_Carrot").Single().gameObject, false, false));
        // The master farmer picks at least 2 carrots.
        Assert.True(Lying("Carrot") >= 2);
    }

    [Fact]
    public void APickedBerryBushTellsWhenItRegrowsAndBushesAndForageRegrowAfterTheSetMinutes()
    {
        var plugin = Load();
        Setting(plugin, "Berry regrowth", "Raspberry minutes", 2);
        Setting(plugin, "Forage regrowth", "Thistle minutes", 1);
        Pickable bush = Object.Instantiate(ZNetScene.instance.GetPrefab("RaspberryBush"), new Vector3(2f, 32f, 2f), Quaternion.identity).GetComponent<Pickable>();
        Pickable thistle = Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Thistle"), new Vector3(-2f, 32f, 2f), Quaternion.identity).GetComponent<Pickable>();
        // The bush and the thistle are both picked at the start.
        Assert.True(Player.Interact(bush.gameObject, false, false) && Player.Interact(thistle.gameObject, false, false));
        // Right after picking, the hover shows the full two-minute wait.
        Assert.Equal("[item_raspberry]\nBerries regrow in 2m 0s", Hover(bush));
        // The collider stays enabled while the bush is picked.
        Assert.True(bush.GetComponent<SphereCollider>().enabled);
        GameHost.Run(75f);
        // At 75 s the thistle, set to 1 minute, has regrown, but the bush, set to 2, has not.
        Assert.Equal((true, false), (bush.GetPicked(), thistle.GetPicked()));
        // 45 s remain, so the seconds count starts with 4.
        Assert.Matches(@"^\[item_raspberry\]\nBerries regrow in 4\ds$", Hover(bush));
        GameHost.Run(60f);
        Assert.False(bush.GetPicked());
        // Once the bush has regrown, its sphere collider is disabled again.
        Assert.False(bush.GetComponent<SphereCollider>().enabled);
    }
}
