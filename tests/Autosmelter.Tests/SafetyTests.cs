// Two peers, access and wards, the old settings file, the report, switching off
// and a startup that fails.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Host;
using UnityEngine;
using Xunit;

public class SafetyTests : AutosmelterTest
{
    [Fact]
    public void ChestAndDropOwnedByAnotherPeerAreHandedOverAndUsed()
    {
        Load();
        // The test runs as peer 1 and adds peer 2. The chest and the ore are created as peer 1, so
        // peer 1 owns them.
        ZNet.instance.AddPeer(2);
        Container chest = Chest(0f, 6f, ("CopperOre", 2));
        ItemDrop ore = Drop("CopperOre", new Vector3(3f, 32f, 5f), 2);
        // From here on the game acts as peer 2. The smelter is placed by that peer, and the chest
        // must be handed to it before its ore can be taken.
        ZNet.ActAs(2);
        Smelter smelter = Place("smelter", 0f, 3f).GetComponent<Smelter>();
        Assert.Equal(1, Zdo(chest).GetOwner());
        GameHost.Run(20f);

        Assert.Equal(2, Zdo(chest).GetOwner());
        Assert.Equal(0, Count(chest, "CopperOre"));
        Assert.False(ore);
        // 2 ore from the chest plus the 2-ore drop on the ground give 4 queued.
        Assert.Equal(4, Queued(smelter));
    }

    [Fact]
    public void AStationWithoutCreatorOrAChestItsCreatorMayNotOpenIsNotFed()
    {
        Load();
        // Creator 0 means the station has no creator, so it is never fed and the open chest beside
        // it keeps its 2 ore.
        Smelter nobodys = Place("smelter", -20f, 3f, creator: 0).GetComponent<Smelter>();
        Container open = Chest(-20f, 6f, ("CopperOre", 2));
        Smelter mine = Place("smelter", 20f, 3f).GetComponent<Smelter>();
        Container others = Chest(19f, 6f, 777, ("CopperOre", 2)), own = Chest(21f, 6f, ("CopperOre", 2));
        // Both chests are private. The station's creator may open only the one it made, so 777's
        // chest keeps its ore.
        others.m_privacy = own.m_privacy = Container.PrivacySetting.Private;
        GameHost.Run(8f);

        Assert.Equal(0, Queued(nobodys));
        Assert.Equal(2, Count(open, "CopperOre"));
        Assert.Equal(2, Queued(mine));
        Assert.Equal(new[] { 2, 0 }, new[] { Count(others, "CopperOre"), Count(own, "CopperOre") });
    }

    [Fact]
    public void AnotherPlayersEnabledWardBlocksUntilItPermitsTheStationsCreator()
    {
        Load();
        Smelter smelter = Place("smelter", 0f, 3f).GetComponent<Smelter>();
        Chest(0f, 6f, ("CopperOre", 10));
        // The ward belongs to player 777 and stands 17 m from the smelter.
        PrivateArea ward = Place("guard_stone", 0f, 20f, 777).GetComponent<PrivateArea>();
        ward.SetEnabled(true);
        GameHost.Run(6f);
        Assert.Equal(0, Queued(smelter));

        // Switching the ward off lets feeding start. Switching it on again stops the queue at
        // whatever count it had reached.
        ward.SetEnabled(false);
        GameHost.Run(3f);
        int fed = Queued(smelter);
        Assert.True(fed > 0);
        ward.SetEnabled(true);
        GameHost.Run(3f);
        Assert.Equal(fed, Queued(smelter));
        // Permitting the local player, who created the smelter, lifts the block even though the
        // ward stays on.
        ward.AddPermitted(Player.GetPlayerID());
        GameHost.Run(3f);
        Assert.True(Queued(smelter) > fed);
    }

    [Fact]
    public void AWardWithAnUnsoundRadiusAnywhereBlocksAndALargeOneReachesFar()
    {
        Load();
        Smelter smelter = Place("smelter", 0f, 3f).GetComponent<Smelter>();
        Chest(0f, 6f, ("CopperOre", 10));
        // This ward is 497 m from the smelter, so only the radius decides whether it reaches it.
        PrivateArea ward = Place("guard_stone", 0f, 500f, 777).GetComponent<PrivateArea>();
        ward.SetEnabled(true);
        // A NaN radius and a negative radius both block, wherever the ward stands.
        ward.m_radius = float.NaN;
        GameHost.Run(6f);
        Assert.Equal(0, Queued(smelter));
        ward.m_radius = -1f;
        GameHost.Run(3f);
        Assert.Equal(0, Queued(smelter));

        // At 32 m the ward no longer reaches, so feeding starts.
        ward.m_radius = 32f;
        GameHost.Run(6f);
        int fed = Queued(smelter);
        Assert.True(fed > 0);
        // At 600 m it reaches again. The 1.5 s pause lets the change take effect before the count
        // is frozen and read.
        ward.m_radius = 600f;
        GameHost.Run(1.5f);
        fed = Queued(smelter);
        GameHost.Run(3f);
        Assert.Equal(fed, Queued(smelter));
    }

    [Fact]
    public void TheOldSettingsFileIsImportedOnceAndKeptAsABackup()
    {
        // This is the old settings file that the plugin looks for in the BepInEx config folder.
        string legacy = Path.Combine(Paths.ConfigPath, "SELDAZO.AutosmelterTest.cfg");
        File.WriteAllText(legacy, "[Input]\nRangeMeters = 20\n");
        string log = Log(() => Load());

        Assert.Contains("RangeMeters = 20", File.ReadAllText(ConfigFile("Autosmelter")));
        Assert.False(File.Exists(legacy));
        // The import leaves the old file only as a .migrated.bak copy. The imported range of 20
        // then lets a chest 15 m away feed the smelter.
        Assert.True(File.Exists(legacy + ".migrated.bak"));
        Assert.Contains("Imported previous settings into Autosmelter.cfg", log);
        Smelter smelter = Place("smelter", 0f, 0f).GetComponent<Smelter>();
        Chest(15f, 0f, ("CopperOre", 1));
        GameHost.Run(6f);
        Assert.Equal(1, Queued(smelter));
    }

    [Fact]
    public void WithAnAutosmelterFileTheOldOneIsLeftAlone()
    {
        Settings("[Input]\nRangeMeters = 12\n");
        string legacy = Path.Combine(Paths.ConfigPath, "SELDAZO.AutosmelterTest.cfg");
        File.WriteAllText(legacy, "[Input]\nRangeMeters = 20\n");
        Load();
        // When Autosmelter.cfg already exists, its value (12) wins and the old file is not
        // touched.
        Assert.Contains("RangeMeters = 12", File.ReadAllText(ConfigFile("Autosmelter")));
        Assert.True(File.Exists(legacy));
    }

    [Fact]
    public void ACountersReportIsLoggedEverySixtySeconds()
    {
        Load();
        Place("smelter", 0f, 3f);
        Chest(0f, 6f, ("CopperOre", 3));
        // 61 s is long enough for exactly two interval reports.
        string log = Log(() => GameHost.Run(61f));

        string[] reports = log.Split('\n').Where(l => l.Contains("interval: role=server")).ToArray();
        // The first report comes before anything is fed. The second counts the 3 ore fed and
        // nothing stored yet. Each station is also logged by name and id.
        Assert.Equal(2, reports.Length);
        Assert.Contains("stations=1; fed=0", reports[0]);
        Assert.Contains("stations=1; fed=3; stored=0", reports[1]);
        Assert.Contains("station=smelter; id=", log);
    }

    [Fact]
    public void SwitchingOffStopsAutomationAndSwitchingOnResumesIt()
    {
        // Binding General/Enabled gets the plugin's live entry, so the test can switch automation
        // at runtime.
        var enabled = Load().Config.Bind("General", "Enabled", true);
        Smelter smelter = Place("smelter", 0f, 3f).GetComponent<Smelter>();
        Container chest = Chest(0f, 6f, ("CopperOre", 3));
        enabled.Value = false;
        GameHost.Run(6f);
        Assert.Equal(0, Queued(smelter));

        enabled.Value = true;
        GameHost.Run(6f);
        Assert.Equal(3, Queued(smelter));
    }

    [Fact]
    public void AnUnknownSmelterSpawnRollsThePatchesBackAndLeavesAutomationOff()
    {
        // A second Harmony instance changes Smelter.Spawn's IL without changing what it does. The
        // plugin must refuse to run on it.
        var other = new Harmony("another.mod");
        other.Patch(AccessTools.Method(typeof(Smelter), "Spawn"), transpiler: new HarmonyMethod(typeof(SafetyTests), nameof(Wrapped)));
        try
        {
            string log = Log(() => Load());
            Assert.Contains("Automation disabled; patch installation rolled back.", log);
            // None of these methods may keep a patch owned by Autosmelter. GetPatchInfo gives null
            // for an unpatched method, which counts as no owners.
            foreach (MethodBase method in new[] { AccessTools.Method(typeof(Smelter), "Awake"), AccessTools.Method(typeof(Container), "Awake"), AccessTools.Method(typeof(ItemDrop), "AutoStackItems") })
                Assert.DoesNotContain("Autosmelter", Harmony.GetPatchInfo(method)?.Owners ?? (IEnumerable<string>)new string[0]);
            Smelter smelter = Place("smelter", 0f, 3f).GetComponent<Smelter>();
            Chest(0f, 6f, ("CopperOre", 3));
            GameHost.Run(6f);
            Assert.Equal(0, Queued(smelter));
        }
        finally { other.UnpatchAll(other.Id); }
    }

    /// <summary>
    /// Every call to ItemDrop.OnCreateNew is swapped for a call to Created. The operands are the
    /// same, so the stack stays as it was.
    /// </summary>
    private static IEnumerable<CodeInstruction> Wrapped(IEnumerable<CodeInstruction> code) =>
        code.Select(i => i.Calls(AccessTools.Method(typeof(ItemDrop), "OnCreateNew")) ? new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SafetyTests), nameof(Created))) : i);

    /// <summary>
    /// Created has the same static (ItemDrop, bool) signature as OnCreateNew and simply forwards to
    /// it.
    /// </summary>
    private static void Created(ItemDrop drop, bool cheated) => ItemDrop.OnCreateNew(drop, cheated);
}
