// Hives and nests, their automatic collection, manual extraction, and the spawn sync.
using Host;
using UnityEngine;
using Xunit;

/// <summary>
/// Runs hives and nests, both Beehive components, through simulated time. It checks their level,
/// where a full producer's harvest goes, and the player's Processing XP. Settings change mid-test
/// through Setting. Prefab fields such as biome and chest privacy are edited before Build, so they
/// apply to the objects built afterwards. Hand extraction reads a roll stored in the hive's ZDO and
/// resets it to -1 once used. The last two tests check what spawning a player or loading a world
/// sets on the skills.
/// </summary>
public class GatheringTests : HearthwrightTest
{
    /// <summary>
    /// Hive spot 8 m along x; the far-extraction test uses 20 m instead.
    /// </summary>
    private static readonly Vector3 Near = new Vector3(8f, 32f, 0f);

    [Fact]
    public void HivesFillFasterWithProcessingUpToTheConfiguredCapacity()
    {
        var plugin = Load();
        Beehive hive = Build<Beehive>("piece_beehive", Near);
        // One honey in 70 s of base production puts the native interval between 35 and 70 s.
        GameHost.Run(70f);
        Assert.Equal(1, hive.GetHoneyLevel());
        // At Processing 100 the next 50 s lift the level from 1 to 4.
        Level(Processing, 100);
        GameHost.Run(50f);
        Assert.Equal(4, hive.GetHoneyLevel());
        // With capacity raised to 6, a further 200 s fills to exactly 6 and no more.
        Setting(plugin, "Gathering", "Hive capacity", 6);
        GameHost.Run(200f);
        Assert.Equal(6, hive.GetHoneyLevel());
    }

    [Fact]
    public void NestsUseTheirOwnMinutesPerFeather()
    {
        var plugin = Load();
        // With a feather every 2 minutes, the nest is empty at 70 s while the hive has honey, and
        // holds one by 110 s.
        Setting(plugin, "Gathering", "Minutes per feather", 2f);
        Beehive nest = Build<Beehive>("piece_chicken_nest", Near);
        // Minus Near plus 64 up is (-8, 32, 0), the mirrored spot at the same height.
        Beehive hive = Build<Beehive>("piece_beehive", -Near + Vector3.up * 64f);
        GameHost.Run(70f);
        Assert.Equal(0, nest.GetHoneyLevel());
        Assert.Equal(1, hive.GetHoneyLevel());
        GameHost.Run(40f);
        Assert.Equal(1, nest.GetHoneyLevel());
    }

    [Fact]
    public void CoverAndBiomeLimitsHoldOnlyWhenTheirTogglesAreOff()
    {
        var plugin = Load();
        // Restricting the prefab's biome before building makes both hives subject to the biome
        // rule.
        ZNetScene.instance.GetPrefab("piece_beehive").GetComponent<Beehive>().m_biome = Heightmap.Biome.BlackForest;
        Beehive open = Build<Beehive>("piece_beehive", Near);
        Beehive covered = Build<Beehive>("piece_beehive", new Vector3(-8f, 32f, 0f));
        // A 4 × 0.2 × 4 collider 4 m above the second hive serves as its roof.
        var roof = new GameObject("roof", typeof(BoxCollider));
        roof.transform.position = new Vector3(-8f, 36f, 0f);
        roof.GetComponent<BoxCollider>().size = new Vector3(4f, 0.2f, 4f);
        GameHost.Run(70f);
        // With default settings both hives produce despite the roof and the biome.
        Assert.Equal(1, open.GetHoneyLevel());
        Assert.Equal(1, covered.GetHoneyLevel());

        // With all biomes disallowed, the open hive stays at 1 through 60 s.
        Setting(plugin, "Gathering", "Allow all biomes", false);
        GameHost.Run(60f);
        Assert.Equal(1, open.GetHoneyLevel());

        Setting(plugin, "Gathering", "Allow all biomes", true);
        // With biomes allowed but enclosed producers not, the open hive gains a level while the
        // covered one stays at 1.
        Setting(plugin, "Gathering", "Allow enclosed producers", false);
        GameHost.Run(60f);
        Assert.Equal(2, open.GetHoneyLevel());
        Assert.Equal(1, covered.GetHoneyLevel());
    }

    [Fact]
    public void AFullHiveGoesIntoANearbyPublicChestOfItsBuilderForHalfXp()
    {
        var plugin = Load();
        // Capacity 2 lets the hive fill within the 120 s run.
        Setting(plugin, "Gathering", "Hive capacity", 2);
        Level(Processing, 10);
        // Public chest 4 m from the hive, which is built by the player.
        Container chest = Build<Container>("piece_chest_wood", new Vector3(4f, 32f, 0f));
        Beehive hive = Build<Beehive>("piece_beehive", Near);
        GameHost.Run(120f);
        Assert.Equal(2, Count(chest.GetInventory(), "Honey"));
        Assert.Equal(0, hive.GetHoneyLevel());
        Skills.Skill skill = Record(Processing);
        // Half XP means the next-level requirement × 0.5 / 7; for a requirement of 70 that is 5.
        Assert.Equal(skill.GetNextLevelRequirement() * 0.5f / 7f, skill.m_accumulator, 3);
    }

    [Fact]
    public void APrivateChestOrAnAbsentBuilderLeavesTheHarvestInTheHive()
    {
        var plugin = Load();
        Setting(plugin, "Gathering", "Hive capacity", 1);
        // Only this first chest is private; the prefab is set back to Public before the second one
        // is built.
        ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Container>().m_privacy = Container.PrivacySetting.Private;
        Container chest = Build<Container>("piece_chest_wood", new Vector3(4f, 32f, 0f));
        Beehive hive = Build<Beehive>("piece_beehive", Near);
        GameHost.Run(60f);
        // The harvest stays in the full hive instead of going to the private chest.
        Assert.Equal(1, hive.GetHoneyLevel());
        Assert.Equal(0, Count(chest.GetInventory(), "Honey"));

        ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Container>().m_privacy = Container.PrivacySetting.Public;
        Container open = Build<Container>("piece_chest_wood", new Vector3(4f, 32f, 4f));
        // With the player 60 m away, the honey does not move to the public chest.
        Player.transform.position = new Vector3(60f, 32f, 0f);
        GameHost.Run(5f);
        Assert.Equal(0, Count(open.GetInventory(), "Honey"));
        // Back at the origin, the honey reaches the public chest within 5 s.
        Player.transform.position = new Vector3(0f, 32f, 0f);
        GameHost.Run(5f);
        Assert.Equal(1, Count(open.GetInventory(), "Honey"));
    }

    [Fact]
    public void ExtractingByHandMultipliesTheHarvestByTheRolledTierAndTrainsProcessing()
    {
        Load();
        Level(Processing, 60);
        Beehive hive = Build<Beehive>("piece_beehive", Near);
        // Level 3 means three honey in the hive.
        hive.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_level, 3);
        // A fixed roll is stored so the tier is known in advance; the assertions expect it to
        // double 3 honey to 6.
        hive.GetComponent<ZNetView>().GetZDO().Set("tallatix.valheim.efficiencies.roll", 100_000);
        float before = Record(Processing).m_accumulator;
        Assert.True(hive.Interact(Player, false, false));
        // Honey may land in the inventory or on the ground, so both are counted.
        Assert.Equal(6, Lying("Honey") + Count(Player.GetInventory(), "Honey"));
        Assert.Equal(0, hive.GetHoneyLevel());
        Assert.True(Record(Processing).m_accumulator > before);
        // A roll of -1 after extraction shows the stored roll was used up.
        Assert.Equal(-1, hive.GetComponent<ZNetView>().GetZDO().GetInt("tallatix.valheim.efficiencies.roll"));
    }

    [Fact]
    public void ExtractingFarFromTheHiveGivesTheNativeAmountAndNoXp()
    {
        Load();
        Level(Processing, 60);
        // Hive 20 m away, well beyond the 8 m used elsewhere.
        Beehive hive = Build<Beehive>("piece_beehive", new Vector3(20f, 32f, 0f));
        hive.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_level, 3);
        float before = Record(Processing).m_accumulator;
        hive.Interact(Player, false, false);
        // Only the native three honey drop, and no XP is granted.
        Assert.Equal(3, Lying("Honey"));
        Assert.Equal(before, Record(Processing).m_accumulator);
    }

    [Fact]
    public void SpawningPublishesTheProcessingRankSetsSkillIconsAndFloorsBlacksmithingAtOne()
    {
        Load();
        Record(Processing).m_level = 42;
        Game.instance.SpawnPlayer(Player.transform.position);
        // The Processing level 42 is published in the player's ZDO under the Processing key.
        Assert.Equal(42, Player.GetComponent<ZNetView>().GetZDO().GetInt(Processing));
        // Processing takes the Honey icon and Blacksmithing the Iron icon.
        Assert.Same(Item("Honey").m_itemData.GetIcon(), Record(Processing).m_info.m_icon);
        Assert.Same(Item("Iron").m_itemData.GetIcon(), Record(Blacksmithing).m_info.m_icon);
        // Blacksmithing, never set here, is floored at 1.
        Assert.Equal(1f, Record(Blacksmithing).m_level);
    }

    [Fact]
    public void TheFirstWorldLoadedAfterThePluginStartsWithTheFloorAndTheIcons()
    {
        Load();
        // A world loaded after the plugin gives its player the same floor and icons.
        Player me = GameHost.LoadWorld();
        Assert.Equal(1f, me.GetSkills().GetSkill(Skill(Blacksmithing)).m_level);
        Assert.Same(Item("Honey").m_itemData.GetIcon(), me.GetSkills().GetSkill(Skill(Processing)).m_info.m_icon);
    }
}
