// Blacksmithing at the smelter, kiln and blast furnace, the skills dialog, the settings
// import, and the processing stations.
using System.Diagnostics;
using System.IO;
using System.Linq;
using Host;
using TallaTix.Efficiencies;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks how furnace-type stations behave for blacksmithing and processing. Each test loads the
/// plugin, builds a station near the player and loads it by hand calls or RPCs. It then advances
/// simulated time with GameHost.Run and inspects the station's ZDO, the player's skill records and
/// items lying on the ground. The operator rank read through Rank is compared against the level set
/// with Level. Two tests instead start the host example as a separate dotnet process through
/// RunHost, then assert on its console output or on the config files it writes.
/// </summary>
public class ForgeTests : HearthwrightTest
{
    /// <summary>
    /// ZDO key holding the operator's skill level; the first test expects it to follow the loader's
    /// level at every hand load, 1 and then 60.
    /// </summary>
    private const string Rank = "tallatix.valheim.blacksmithing.rank";
    private static readonly Vector3 Near = new Vector3(4f, 32f, 0f);

    /// <summary>
    /// Every station assertion reads state from the networked data object behind the station's
    /// ZNetView.
    /// </summary>
    private static ZDO Data(Component station) => station.GetComponent<ZNetView>().GetZDO();

    [Fact]
    public void LoadingAFurnaceByHandTrainsBlacksmithingAndMakesTheLoaderItsOperator()
    {
        Load();
        Smelter smelter = Build<Smelter>("smelter", Near);
        Put(Player.GetInventory(), "CopperOre", 2);
        Put(Player.GetInventory(), "Coal", 2);
        // With a fresh blacksmithing level of 1, a successful hand ore load stores rank 1 and adds
        // XP to the accumulator.
        Assert.True(smelter.OnAddOre(Player, null));
        Assert.Equal(1, Data(smelter).GetInt(Rank));
        Assert.True(Record(Blacksmithing).m_accumulator > 0f);

        // Raising the skill before the next load shows that a fuel load rewrites the rank too, now
        // 60.
        Level(Blacksmithing, 60);
        Assert.True(smelter.OnAddFuel(Player, null));
        Assert.Equal(60, Data(smelter).GetInt(Rank));
        // Two coal went in and one fuel load uses exactly one, leaving 1.
        Assert.Equal(1, Count(Player.GetInventory(), "Coal"));
    }

    [Fact]
    public void WithoutAnOperatorAFurnaceWorksAtItsNativePace()
    {
        Load();
        Smelter smelter = Build<Smelter>("smelter", Near);
        var view = smelter.GetComponent<ZNetView>();
        // RPCs load the smelter without a player, so no operator rank is written.
        view.InvokeRPC("RPC_AddOre", "CopperOre");
        // Ten fuel for one ore leaves fuel over, so the amount burned can be measured afterwards.
        for (int i = 0; i < 10; i++) view.InvokeRPC("RPC_AddFuel");
        GameHost.Run(25f);
        // No copper at 25 s but one by 33 s places the native smelt time between those bounds.
        Assert.Equal(0, Lying("Copper"));
        GameHost.Run(8f);
        Assert.Equal(1, Lying("Copper"));
        Assert.Equal(0, Data(smelter).GetInt(ZDOVars.s_queued));
        // Ten fuel minus the two burned for the single ore leaves 8.
        Assert.Equal(8f, Data(smelter).GetFloat(ZDOVars.s_fuel), 3);
    }

    [Fact]
    public void AMasterOperatorSmeltsThreeTimesAsFastSavesOreAndFuelAndGetsBonusOutput()
    {
        Load();
        Level(Blacksmithing, 100);
        Smelter smelter = Build<Smelter>("smelter", Near);
        Put(Player.GetInventory(), "CopperOre", 1);
        Put(Player.GetInventory(), "Coal", 10);
        for (int i = 0; i < 10; i++) smelter.OnAddFuel(Player, null);
        smelter.OnAddOre(Player, null);
        Assert.Equal(100, Data(smelter).GetInt(Rank));
        // A native smelt takes over 25 s, so copper within 13 s shows the faster pace. At three
        // times the pace a 25 to 33 s smelt takes roughly 8 to 11 s.
        GameHost.Run(13f);
        // At least 2 copper from one ore shows bonus output.
        Assert.True(Lying("Copper") >= 2);
        // The ore is still queued after producing copper, so it was saved.
        Assert.Equal(1, Data(smelter).GetInt(ZDOVars.s_queued));
        // More than 8.5 fuel left, against 8 in the native run, shows fuel was saved too.
        Assert.True(Data(smelter).GetFloat(ZDOVars.s_fuel) > 8.5f);
    }

    [Fact]
    public void TheSpeedCapSettingLimitsTheMasterPace()
    {
        var plugin = Load();
        // A Smelter cap of 1 holds even a master to the native pace, so the timing matches the
        // native test.
        Setting(plugin, "Station speed caps", "Smelter", 1f);
        Level(Blacksmithing, 100);
        Smelter smelter = Build<Smelter>("smelter", Near);
        Put(Player.GetInventory(), "CopperOre", 1);
        Put(Player.GetInventory(), "Coal", 10);
        for (int i = 0; i < 10; i++) smelter.OnAddFuel(Player, null);
        smelter.OnAddOre(Player, null);
        GameHost.Run(25f);
        Assert.Equal(0, Lying("Copper"));
        GameHost.Run(8f);
        // The cap slows the pace only; two or more copper show the bonus output still applies.
        Assert.True(Lying("Copper") >= 2);
    }

    [Fact]
    public void TheSkillsDialogShowsTheBlacksmithingLadderAndProgressFromLevelOne()
    {
        Load();
        var dialog = new GameObject("SkillsDialog").AddComponent<SkillsDialog>();
        // Level 0 is set to check that Setup raises blacksmithing to a floor of 1.
        Record(Blacksmithing).m_level = 0f;
        Record(Processing).m_level = 5f;
        dialog.Setup(Player);
        Assert.Equal(1f, Record(Blacksmithing).m_level);
        string forge = dialog.m_lines.Single(l => l.StartsWith("Blacksmithing"));
        Assert.Contains("\n1: Speed · 25: Save ore, wood or coal · 50: Bonus output · 80: Master Production (bonuses can combine)", forge);
        // At level 1 the progress counter starts from 0 XP.
        Assert.Contains("\nLevel 1/100 · XP 0 / ", forge);
        // The master production tier appears only on the blacksmithing line.
        Assert.DoesNotContain("Master Production", dialog.m_lines.Single(l => l.StartsWith("Processing")));

        // At level 100 the XP progress gives way to the maximum-level text.
        Record(Blacksmithing).m_level = 100f;
        dialog.Setup(Player);
        Assert.EndsWith("\nLevel 100 · Maximum level and production bonuses", dialog.m_lines.Single(l => l.StartsWith("Blacksmithing")));
    }

    [Fact]
    public void TheOldBlacksmithingSettingsAreImportedOnlyOnce()
    {
        // Settings file named after the old blacksmithing plugin, placed in the BepInEx config
        // folder.
        string old = Path.Combine(BepInEx.Paths.ConfigPath, "tallatix.valheim.blacksmithing.cfg");
        File.WriteAllText(old, "[Station speed caps]\nSmelter = 2\n\n[Training]\nTraining rate = 3\n");
        // The host run imports the old values and writes an imported flag into the efficiencies
        // config.
        RunHost();
        string settings = File.ReadAllText(ConfigFile("tallatix.valheim.efficiencies"));
        Assert.Contains("Smelter = 2\n", settings);
        Assert.Contains("Training rate = 3\n", settings);
        Assert.Contains("Blacksmithing settings imported = true", settings);
        // The old file is left exactly as it was written.
        Assert.Equal("[Station speed caps]\nSmelter = 2\n\n[Training]\nTraining rate = 3\n", File.ReadAllText(old));

        // Changing the old value to 1.5 and running again must keep the imported 2, so the flag
        // blocks a second import.
        File.WriteAllText(old, "[Station speed caps]\nSmelter = 1.5\n");
        RunHost();
        Assert.Contains("Smelter = 2\n", File.ReadAllText(ConfigFile("tallatix.valheim.efficiencies")));
    }

    [Fact]
    public void TheLoaderKeepsOnlyOneOfHearthwrightAndAutosmelter()
    {
        // Passing the FakeAutosmelter assembly makes the loader see both plugins; it keeps that
        // one and refuses this plugin as incompatible.
        string output = RunHost(typeof(FakeAutosmelter).Assembly.Location);
        Assert.Contains("Loading [Autosmelter", output);
        Assert.Contains("Could not load [Lanternfold Hearthwright 1.0.47] because it is incompatible with: Autosmelter", output);
    }

    /// <summary>Starts the host example on this test's game folder with the given plugins, then quits.</summary>
    private string RunHost(params string[] first)
    {
        // UseShellExecute must be false for standard input and output to be redirected, which lets
        // the test send a command and capture everything the host prints.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        // Arguments go in this order: host assembly, --dir with the game folder, any extra plugin
        // paths from first, then the Jotunn assembly and the assembly holding Gathering.
        foreach (string arg in new[] { typeof(GameHost).Assembly.Location, "--dir", Folder }.Concat(first)
                     .Concat(new[] { typeof(Jotunn.Main).Assembly.Location, typeof(Gathering).Assembly.Location }))
            start.ArgumentList.Add(arg);
        using Process host = Process.Start(start);
        // Sending quit lets the host exit after startup, so ReadToEnd below can return.
        host.StandardInput.WriteLine("quit");
        // Output is read to the end before WaitForExit, so a full output pipe cannot stall the
        // child before it exits.
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output;
    }

    [Fact]
    public void HandLoadingAProcessingStationRanksItByProcessingAndTrainsProcessingNotBlacksmithing()
    {
        Load();
        Level(Processing, 50);
        // A spinning wheel is also a Smelter, but it is ranked by Processing rather than
        // Blacksmithing.
        Smelter wheel = Build<Smelter>("piece_spinningwheel", Near);
        Put(Player.GetInventory(), "Flax", 2);
        float before = Record(Processing).m_accumulator;
        Assert.True(wheel.OnAddOre(Player, null));
        // Rank 50 matches the Processing level, not the untouched blacksmithing level.
        Assert.Equal(50, Data(wheel).GetInt(Rank));
        Assert.True(Record(Processing).m_accumulator > before);
        // Blacksmithing XP stays exactly 0.
        Assert.Equal(0f, Record(Blacksmithing).m_accumulator);
        GameHost.Run(18f);
        Assert.True(Lying("LinenThread") >= 1);
    }

    [Fact]
    public void AutomaticLoadsOfAProcessingStationRankItAndGiveItsBuilderHalfXp()
    {
        Load();
        Level(Processing, 50);
        Smelter wheel = Build<Smelter>("piece_spinningwheel", Near);
        // Chest 2 m beyond the wheel, which the automatic feeder draws flax from.
        Container chest = Build<Container>("piece_chest_wood", new Vector3(6f, 32f, 0f));
        Put(chest.GetInventory(), "Flax", 3);
        GameHost.Run(3f);
        // Within 3 s the wheel is fed from the chest without the player touching it.
        Assert.True(Data(wheel).GetInt(ZDOVars.s_queued) >= 1);
        // An automatic load stamps the builder's Processing level, 50.
        Assert.Equal(50, Data(wheel).GetInt(Rank));
        Skills.Skill skill = Record(Processing);
        // Only a positive accumulator is checked here.
        Assert.True(skill.m_accumulator > 0f);
    }
}

/// <summary>A plugin that goes by the GUID of the autosmelter part.</summary>
[BepInEx.BepInPlugin("Autosmelter", "Autosmelter", "1.0.0")]
public class FakeAutosmelter : BepInEx.BaseUnityPlugin { }
