// The game-side jobs of 006 in the stand-in world (006-J12 to J22, J24 to J27).
using System.Linq;
using System.Text.Json;
using HarmonyLib;
using Host;
using UnityEngine;
using Xunit;

public class GameTests : BridgeTest
{
    private static readonly HitData Pickaxe = new HitData { m_damage = new DamageTypes { m_pickaxe = 1000f } };


    [Fact]
    public void MinedOreIsMarkedMinedThroughTheFourMiningPatches()
    {
        Load("[Tracking]\nPreset = OreOnly\n[Ore tracking]\nAutoMarkConfirmedMined = true\n");
        Play(1f);
        foreach (var method in new[] { AccessTools.Method(typeof(Destructible), "Destroy"), AccessTools.Method(typeof(Destructible), "RPC_Damage"),
                     AccessTools.Method(typeof(MineRock5), "DamageArea"), AccessTools.Method(typeof(MineRock), "RPC_Hit") })
            Assert.Contains("local.bram.valheimwayfinder.miningconfirmation", Harmony.GetPatchInfo(method).Owners);

        MineRock5 copper = Spawn("MineRock_Copper", new Vector3(20f, 32f, 0f)).GetComponent<MineRock5>();
        MineRock tin = Spawn("MineRock_Tin", new Vector3(-20f, 32f, 0f)).GetComponent<MineRock>();
        Destructible vein = Spawn("rock4_copper", new Vector3(0f, 32f, 20f)).GetComponent<Destructible>();
        string copperId = "zdo:" + copper.m_nview.GetZDO().m_uid, tinId = "zdo:" + tin.m_nview.GetZDO().m_uid, veinId = "zdo:" + vein.m_nview.GetZDO().m_uid;
        Play(2f);
        for (int i = 0; i < 3; i++) copper.DamageArea(i, Pickaxe);
        for (int i = 0; i < 2; i++) tin.RPC_Hit(0L, Pickaxe, i);
        vein.RPC_Damage(0L, Pickaxe);
        MineRock5 fragments = MineRock5.FindObjectsOfType<MineRock5>().Single();
        for (int i = 0; i < 3; i++) fragments.DamageArea(i, Pickaxe);

        JsonElement[] marks = default;
        Assert.True(PlayUntil(() => (marks = Json("/api/resource-marks").GetProperty("marks").EnumerateArray().ToArray()).Length == 3));
        Assert.Equal(new[] { copperId, tinId, veinId }.OrderBy(i => i), marks.Select(m => m.GetProperty("id").GetString()).OrderBy(i => i));
        Assert.All(marks, m => Assert.True(m.GetProperty("mined").GetBoolean() && m.GetProperty("depleted").GetBoolean()));
    }

    private static GameObject Creature(string prefab, Vector3 at, int level = 1)
    {
        var go = new GameObject(prefab, typeof(ZNetView), typeof(Character));
        go.transform.position = at;
        go.GetComponent<Character>().m_level = level;
        return go;
    }

    private JsonElement[] Events() => Json("/api/alerts").GetProperty("events").EnumerateArray().ToArray();
    private string[] Messages() => MessageHud.instance.m_shown.Select(m => m.text).Where(t => t.StartsWith("Wayfinder: ")).ToArray();

    [Fact]
    public void RareEncountersAreListedInAlertsWithOneCentreMessageAtMostEvery8Seconds()
    {
        Load("[Tracking]\nPreset = Creatures\n");
        Spawn("Boar", new Vector3(30f, 32f, 0f)).GetComponent<Character>().m_level = 3;
        Spawn("Boar", new Vector3(40f, 32f, 0f)).GetComponent<Character>().m_level = 2;
        Spawn("Serpent", new Vector3(0f, 30f, 120f));
        Creature("Fenring_Cultist_Hildir", new Vector3(-60f, 32f, 0f));
        Spawn("Leviathan", new Vector3(0f, 30f, -150f));
        RandEventSystem.instance.SetRandomEvent(new RandomEvent { m_name = "army_eikthyr", m_startMessage = "The ground is shaking", m_duration = 600f }, new Vector3(20f, 32f, 20f));
        Assert.True(PlayUntil(() => Events().Length == 5, 20f));
        Assert.Equal(new[] { "animal", "leviathan", "miniboss", "raid", "serpent" }, Events().Select(e => e.GetProperty("kind").GetString()).OrderBy(k => k));
        Assert.Contains(Events(), e => e.GetProperty("title").GetString() == "2★ Boar");
        Assert.Contains(Events(), e => e.GetProperty("title").GetString() == "Geirrhafa");
        Assert.Equal("The ground is shaking", Json("/api/alerts").GetProperty("raid").GetProperty("name").GetString());
        Assert.Equal(new[] { "Wayfinder: The ground is shaking (+4 more in Wayfinder)" }, Messages());

        Spawn("Serpent", new Vector3(0f, 30f, 100f));
        Play(3f);
        Assert.Single(Messages());
        Play(8f);
        Assert.Equal("Wayfinder: Serpent nearby · 100 m", Messages().Last());
    }

    [Fact]
    public void AnimalAlertsFollowTheStarsSpeciesWildAndRadiusSettings()
    {
        Load("[Tracking]\nPreset = Creatures\n[Alerts]\nMinimumStars = 1\nAnimalSpecies = Boar\nRadiusMeters = 100\n");
        GameObject tamed = Spawn("Boar", new Vector3(10f, 32f, 0f));
        tamed.GetComponent<Character>().m_level = 3;
        tamed.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tamed, true);
        Spawn("Boar", new Vector3(20f, 32f, 0f)).GetComponent<Character>().m_level = 2;
        Spawn("Boar", new Vector3(150f, 32f, 0f)).GetComponent<Character>().m_level = 3;
        Creature("Deer", new Vector3(30f, 32f, 0f), 3).GetComponent<Character>().m_faction = Character.Faction.AnimalsVeg;
        Spawn("Boar", new Vector3(0f, 32f, 25f));
        Play(12f);
        JsonElement alert = Assert.Single(Events());
        Assert.Equal("1★ Boar", alert.GetProperty("title").GetString());
        Assert.Equal(20f, alert.GetProperty("distance").GetSingle());
    }
}
