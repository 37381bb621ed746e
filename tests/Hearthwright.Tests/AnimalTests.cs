// Animal Handling (meals, taming, growth, breeding), the feeding trough, and tame
// health and damage by rank.
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test loads the plugin and builds its scene near the origin at height 32. It then advances
/// game time with GameHost.Run and reads the results from ZDOs, inventories and the Animal Handling
/// skill record.
/// </summary>
public class AnimalTests : HearthwrightTest
{
    /// <summary>
    /// Key passed to Record and Level to reach the Animal Handling skill.
    /// </summary>
    private const string Handling = "tallatix.hearthwright.animalhandling";

    /// <summary>
    /// Instantiates a registered prefab by name and returns its T component, which is null if the
    /// prefab has none.
    /// </summary>
    private static T Spawn<T>(string prefab, Vector3 at) where T : Component =>
        Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<T>();

    private static Tameable Tame(string prefab, Vector3 at)
    {
        var animal = Spawn<Tameable>(prefab, at);
        animal.Tame();
        return animal;
    }

    /// <summary>
    /// Reads the rank straight from the animal's ZDO under the key the plugin stamps, so an animal
    /// that was never stamped reads 0.
    /// </summary>
    private static int Rank(Component animal) => animal.GetComponent<ZNetView>().GetZDO().GetInt("rfh.handler.rank");

    [Fact]
    public void ATameAnimalEatsFromTheTroughWhichRestocksFromTheNearestChestAndItsBuilderTrains()
    {
        Load();
        Container trough = Build<Container>("RFH_FeedTrough", new Vector3(4f, 32f, 0f));
        Container chest = Build<Container>("piece_chest_wood", new Vector3(12f, 32f, 0f));
        Put(chest.GetInventory(), "Carrot", 10);
        Tameable boar = Tame("Boar", new Vector3(5f, 32f, 3f));
        // Three seconds let the trough restock and the boar eat. The chest drops from 10 to 5, so
        // the trough took 5 carrots and the boar ate one, leaving 4.
        GameHost.Run(3f);
        Assert.Equal(5, Count(chest.GetInventory(), "Carrot"));
        Assert.Equal(4, Count(trough.GetInventory(), "Carrot"));
        Assert.False(boar.IsHungry());
        // The trough's builder is the one credited: the boar carries rank 1 and the builder's
        // Handling record gains experience.
        Assert.Equal(1, Rank(boar));
        Assert.True(Record(Handling).m_accumulator > 0f);
    }

    [Fact]
    public void AGroundMealStampsTheFeedersRankWhichRaisesTheTamesHealthAndDamage()
    {
        Load();
        Level(Handling, 50);
        // The player's Handling level of 50 becomes the rank that the ground meal stamps on the
        // boar.
        Tameable boar = Tame("Boar", new Vector3(2f, 32f, 2f));
        Spawn<ItemDrop>("Carrot", new Vector3(2.5f, 32f, 2f));
        GameHost.Run(3f);
        Assert.Equal(50, Rank(boar));
        Assert.True(Record(Handling).m_accumulator > 0f);
        // 37.5 is 1.25 times the 30 health that the wild boar below is expected to start with.
        Assert.Equal(37.5f, boar.GetComponent<Character>().GetMaxHealth());

        Humanoid wild = Spawn<Humanoid>("Boar", new Vector3(2f, 32f, 3.5f));
        // The tame boar is set as the attacker so that its rank scaling applies to the knife's
        // damage.
        var attack = new Attack { m_character = boar.GetComponent<Humanoid>(), m_weapon = Item("KnifeButcher").m_itemData };
        attack.DoMeleeAttack();
        // Expected health is 30 less the 8 damage raised by 1.125 at rank 50, which is 21.
        Assert.Equal(30f - 8f * 1.125f, wild.GetHealth());
    }

    [Fact]
    public void AtFullSavingChanceAMastersAnimalEatsWithoutUsingUpItsFood()
    {
        var plugin = Load();
        // With the saving chance at 100 and the skill mastered, every meal should be saved: the
        // boar is fed, yet the carrot stays on the ground.
        Setting(plugin, "Animal Handling", "Maximum food saving chance", 100);
        Level(Handling, 100);
        Tameable boar = Tame("Boar", new Vector3(2f, 32f, 2f));
        Spawn<ItemDrop>("Carrot", new Vector3(2.5f, 32f, 2f));
        GameHost.Run(3f);
        Assert.False(boar.IsHungry());
        Assert.Equal(1, Lying("Carrot"));
    }

    [Fact]
    public void MealsFromAHandlerTameAnAnimalFasterOnceItCarriesTheirRank()
    {
        Load();
        Level(Handling, 100);
        // Not tamed, so these carrots count toward taming rather than feeding a tame.
        var boar = Spawn<Tameable>("Boar", new Vector3(2f, 32f, 2f));
        Spawn<ItemDrop>("Carrot", new Vector3(2.5f, 32f, 2f));
        GameHost.Run(3f);
        // The first meal comes before the boar carries any rank and takes 180 s off the 1800 s
        // timer.
        Assert.Equal(1800f - 180f, boar.m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft));
        // Thirty seconds separate the two meals.
        GameHost.Run(30f);
        Spawn<ItemDrop>("Carrot", new Vector3(2.5f, 32f, 2f));
        GameHost.Run(3f);
        // Once the boar carries rank 100, the next meal takes 540 s, three times the first, which
        // leaves 1080.
        Assert.Equal(1800f - 180f - 540f, boar.m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft));
    }

    [Fact]
    public void ATendedHenLaysEggsThatCarryItsRankThroughHatchingAndAFasterGrowth()
    {
        Load();
        Tameable hen = Tame("Hen", new Vector3(20f, 32f, 0f));
        // The hen is given rank 100 directly instead of through a meal.
        hen.m_nview.GetZDO().Set("rfh.handler.rank", 100);
        GameHost.Run(21f);
        // The d check skips destroyed drops, and Single fails the test if the hen laid no egg or
        // more than one within 21 seconds.
        ItemDrop egg = ItemDrop.s_instances.Single(d => d && Utils.GetPrefabName(d.gameObject) == "ChickenEgg");
        Assert.Equal("100", egg.m_itemData.m_customData["rfh.handler.rank"]);
        // The egg is moved five units away from the hen before it is left to hatch.
        egg.transform.position += Vector3.right * 5f;
        GameHost.Run(62f);
        Tameable chick = Object.FindObjectsOfType<Tameable>().Single(t => Utils.GetPrefabName(t.gameObject) == "Chicken");
        Assert.Equal(100, Rank(chick));
        // The partial match expects a growth time of 0 minutes with a seconds count that begins
        // with 1.
        Assert.Contains("Grows up in 0m 1", chick.GetHoverText());
        GameHost.Run(20f);
        // A destroyed Unity object compares false, so this checks that the chick has grown up and
        // been replaced.
        Assert.False(chick);
        // The grown hen keeps rank 100, which makes two such hens together with its mother.
        Assert.Equal(2, Object.FindObjectsOfType<Tameable>().Count(t => Utils.GetPrefabName(t.gameObject) == "Hen" && Rank(t) == 100));
    }

    [Fact]
    public void ATendedHerdBreedsPastTheSpeciesLimitAndAnUntendedOneDoesNot()
    {
        Load();
        // Five boars tended at rank 100 stand at positive x and five untended ones at negative x,
        // at least 60 units apart.
        for (int i = 0; i < 5; i++)
        {
            Tame("Boar", new Vector3(30f + i, 32f, 0f)).m_nview.GetZDO().Set("rfh.handler.rank", 100);
            Tame("Boar", new Vector3(-30f - i, 32f, 0f));
        }
        GameHost.Run(21f);
        Tameable[] piglets = Object.FindObjectsOfType<Tameable>().Where(t => Utils.GetPrefabName(t.gameObject) == "Boar_piglet").ToArray();
        Assert.NotEmpty(piglets);
        // Every piglet must sit on the tended side and inherit rank 100, so none may come from the
        // untended herd.
        Assert.All(piglets, p => Assert.True(p.transform.position.x > 0f && Rank(p) == 100));
    }

    [Fact]
    public void TheTroughTakesOnlyFoodAndMealsServedWhileItsBuilderIsAwayArePaidOnTheirReturn()
    {
        Load();
        Container trough = Build<Container>("RFH_FeedTrough", new Vector3(4f, 32f, 0f));
        Put(Player.GetInventory(), "Carrot", 3);
        Put(Player.GetInventory(), "Wood", 3);
        Frame.Step();
        InventoryGui gui = InventoryGui.instance;
        gui.Show(trough);
        // ToList copies the items first, because moving each one changes the inventory being
        // looped over.
        foreach (ItemDrop.ItemData item in Player.GetInventory().GetAllItems().ToList())
            gui.OnSelectedItem(gui.m_playerGrid, item, item.m_gridPos, InventoryGrid.Modifier.Move);
        gui.Hide();
        // The trough accepted all three carrots and refused the wood, which stays with the player.
        Assert.Equal(3, Count(trough.GetInventory(), "Carrot"));
        Assert.Equal(3, Count(Player.GetInventory(), "Wood"));

        // The builder is sent 100 units away before the boar is tamed next to the trough.
        Player.transform.position = new Vector3(100f, 32f, 0f);
        Tame("Boar", new Vector3(5f, 32f, 3f));
        GameHost.Run(6f);
        Assert.Equal(2, Count(trough.GetInventory(), "Carrot"));
        // The boar ate one carrot while the builder was away, yet no experience was paid.
        Assert.Equal(0f, Record(Handling).m_accumulator);
        Player.transform.position = Vector3.up * 32f;
        GameHost.Run(5f);
        // Back at the origin, the held payment is credited within five seconds.
        Assert.True(Record(Handling).m_accumulator > 0f);
    }
}
