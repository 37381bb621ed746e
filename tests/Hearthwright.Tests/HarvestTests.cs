// Butchering (knife kills on tame animals), Mining (pickaxe strikes, whole-node
// breaks, extra ore) and Wood Cutting (axe strikes, extra wood, stump removal, falling logs).
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

/// <summary>
/// Drives the player's melee attacks with knife, pickaxe and axe against spawned animals, rock
/// deposits and trees. Yields are counted through Gathered, which adds inventory and ground items.
/// Swing supplies the tool when missing, attacks once, and runs 0.1 s so hits and drops can
/// resolve. Skill levels are set before the first swing so every strike uses the raised level.
/// </summary>
public class HarvestTests : HearthwrightTest
{
    /// <summary>
    /// Spawn point for targets, 1.5 m along z at height 32.
    /// </summary>
    private static readonly Vector3 Ahead = new Vector3(0f, 32f, 1.5f);

    private static GameObject Spawn(string prefab, Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

    /// <summary>The player swings the tool at what stands in front of them.</summary>
    private void Swing(string tool)
    {
        // A tool is added only if none is held, so repeated swings reuse the same item.
        if (Count(Player.GetInventory(), tool) == 0) Put(Player.GetInventory(), tool, 1);
        var weapon = Player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == tool);
        // Builds an Attack directly from the player and tool and triggers its melee hit, with no
        // input or animation.
        new Attack { m_character = Player, m_weapon = weapon }.DoMeleeAttack();
        GameHost.Run(0.1f);
    }

    /// <summary>
    /// Yields may land in the inventory or on the ground, so both are counted.
    /// </summary>
    private int Gathered(string prefab) => Count(Player.GetInventory(), prefab) + Lying(prefab);

    [Fact]
    public void AKnifeKillOnATameAnimalYieldsMoreAndTrainsButcheringWhileAWildKillDoesNot()
    {
        Load();
        Level("tallatix.hearthwright.butchering", 50);
        Spawn("Boar", Ahead).GetComponent<Tameable>().Tame();
        // Up to 8 swings, stopping once no non-player character is left.
        for (int i = 0; i < 8 && Character.GetAllCharacters().Any(c => !c.IsPlayer()); i++) Swing("KnifeButcher");
        // The ranges allow for the bonus roll: 3 to 4 meat and 1 to 2 scraps.
        Assert.InRange(Gathered("RawMeat"), 3, 4);
        Assert.InRange(Gathered("LeatherScraps"), 1, 2);
        float xp = Record("tallatix.hearthwright.butchering").m_accumulator;
        Assert.True(xp > 0f);

        int meat = Gathered("RawMeat");
        Spawn("Boar", Ahead);
        for (int i = 0; i < 8 && Character.GetAllCharacters().Any(c => !c.IsPlayer()); i++) Swing("KnifeButcher");
        // A wild boar adds exactly 2 meat and no butchering XP.
        Assert.Equal(meat + 2, Gathered("RawMeat"));
        Assert.Equal(xp, Record("tallatix.hearthwright.butchering").m_accumulator);
    }

    [Fact]
    public void AMinersSwingMayBreakAWholeDepositWhoseSectionsEachDropExtraOre()
    {
        Load();
        Level("Mining", 50);
        bool whole = false;
        // A whole break is a chance per swing, so up to 15 fresh deposits are tried.
        for (int rock = 0; rock < 15 && !whole; rock++)
        {
            // Clearing earlier drops and the inventory makes each deposit's yield count alone.
            foreach (ItemDrop ore in ItemDrop.s_instances.Where(d => d).ToList()) Object.Destroy(ore.gameObject);
            Player.GetInventory().RemoveAll();
            GameObject deposit = Spawn("MineRock_Copper", Ahead);
            Swing("PickaxeAntler");
            // A deposit with no colliders left has broken whole, and must then give 6 ore.
            whole = deposit.GetComponentsInChildren<Collider>().Length == 0;
            if (whole) Assert.Equal(6, Gathered("CopperOre"));
            Object.Destroy(deposit);
        }
        Assert.True(whole);
        Assert.True(Record("Mining").m_accumulator > 0f);
    }

    [Fact]
    public void AWoodcuttersFelledTreeDropsExtraWoodLosesItsStumpAndItsLogHitsHarder()
    {
        Load();
        Player.GetSkills().GetSkill(Skills.SkillType.WoodCutting).m_level = 60;
        Spawn("Beech1", Ahead);
        // Swings until a log appears, at most 10 times.
        for (int i = 0; i < 10 && !Object.FindObjectsOfType<TreeLog>().Any(); i++) Swing("AxeStone");
        // With no Destructible left, the stump is gone as well.
        Assert.Empty(Object.FindObjectsOfType<Destructible>());
        Assert.InRange(Gathered("Wood"), 5, 7);

        TreeLog log = Object.FindObjectsOfType<TreeLog>().Single();
        Character boar = Spawn("Boar", new Vector3(10f, 32f, 10f)).GetComponent<Character>();
        // A 2 m/s impact from the log at level 60 must kill the boar, so its destroyed object
        // reads false.
        log.GetComponent<ImpactEffect>().OnCollisionEnter(new Collision { collider = boar.GetComponent<Collider>(), relativeVelocity = Vector3.down * 2f });
        Assert.False(boar);
    }
}
