/*
 * Tests the unshamed console command: each test loads the plugin, prepares stats, cheat flags or
 * items, types a subcommand and compares the exact lines printed or the files written under the
 * config path. Stats set with Earned stand for work done while the game was not counting, which
 * status, retro and guide report apart from recorded progress.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Xunit;

public class ConsoleTests : UnshamedTest
{
    [Fact]
    public void TheHostLoadsThePluginBeforeTheFirstWorldSoTheCommandIsThereAtOnce()
    {
        Configure();
        // Scripted standard input runs the command and then quits, before any test world is
        // loaded.
        System.Console.SetIn(new StringReader("unshamed\nquit\n"));
        // The host takes a folder and the plugin's assembly path; the status line in its output
        // shows the command was registered from the start.
        Host.Program.Main(new[] { "--dir", Folder, typeof(Unshamed.UnshamedPlugin).Assembly.Location });
        Assert.Contains("\nEligible for achievements: True\n", Out.ToString());
    }

    [Fact]
    public void StatusShowsEligibilityTheCountAndWhatIsWaiting()
    {
        Load();
        Earned(PlayerStatType.TreeChops, 150f);
        var lines = Type("unshamed status");
        Assert.Equal("Eligible for achievements: True", lines[0]);
        Assert.Equal("   Vanilla would refuse (the game is modded), Unshamed ignores that.", lines[1]);
        Assert.Equal("Achievements: 0 / 5 unlocked", lines[2]);
        // Tree chops recorded at 0 but earned at 150 leave one stat waiting for retro.
        Assert.Equal("Retroactive: 1 stat(s) (Tree chops 0 -> 150) waiting, run 'unshamed retro'", lines[3]);
        // The bare command prints the same lines as status.
        Assert.Equal(lines, Type("unshamed"));
    }

    [Fact]
    public void StatusWarnsWhenVanillasCheatBypassIsOn()
    {
        Load();
        Profile.m_cheatBypass = true;
        Assert.Contains(Type("unshamed status"), l => l.Contains("Vanilla's cheat bypass is on for this character"));
    }

    [Fact]
    public void AuditNamesTheCheatCommandsUsedButNotTheirArgumentsAndTheCheatedItems()
    {
        Load();
        // Spawn arguments must not leak into the audit: it names the command, and a later check
        // finds no line containing Wood.
        Type("spawn Wood 3 8");
        // The stack is flagged cheated, so the audit lists Stone as a carried cheated item.
        Player.m_localPlayer.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Stone"), 2).m_cheated = true;
        var lines = Type("unshamed audit");
        Assert.Contains("  Used cheats (m_usedCheats): <color=orange>yes</color>, cheat commands used: spawn", lines);
        Assert.Contains("  Cheated items carried: Stone", lines);
        Assert.Contains("  Cheated world Stand-in world: <color=orange>yes</color>", lines);
        Assert.DoesNotContain(lines, l => l.Contains("Wood"));
    }

    [Fact]
    public void ListShowsEveryAchievementOrThoseMatchingTheFilter()
    {
        Load();
        Game.instance.IncrementPlayerStat(PlayerStatType.Deaths);
        var all = Type("unshamed list");
        // Five achievements plus the count line make six lines; the one death ticks FirstDeath.
        Assert.Equal(6, all.Count);
        Assert.Equal("<color=green>[x]</color> FirstDeath (Any) - First Death", all[0]);
        Assert.Equal("[ ] AllBosses (Pure) - Boss Hunter", all[4]);
        // The filter ignores case, so GRIND matches both grind ids.
        Assert.Equal(new[] { "[ ] GrindTrees (Pure) - Lumberjack", "[ ] GrindForager (Pure) - Forager", "1 / 5 unlocked" }, Type("unshamed list GRIND"));
    }

    [Fact]
    public void RetroPreviewsAndAppliesTheChosenOnesThenSavesTheProfile()
    {
        Load();
        Earned(PlayerStatType.TreeChops, 150f);
        Earned(PlayerStatType.BossKills, 1f);
        // Two earned stats qualify three achievements, and the preview numbers them from 1.
        var preview = Type("unshamed retro");
        Assert.Equal("3 achievement(s) your character already earned:", preview[0]);
        Assert.StartsWith("  <color=yellow> 1</color> GrindTrees", preview[1]);
        Assert.StartsWith("  <color=yellow> 3</color> AllBosses", preview[3]);
        Assert.False(A("GrindTrees").m_unlocked);

        // Only number 1 is applied; 9 and nope are unknown and skipped with a warning, and the
        // saved profile gains the copied stat.
        var applied = Type("unshamed retro apply 1 9 nope");
        Assert.Contains("<color=orange>Don't know '9', skipping it.</color>", applied);
        Assert.Contains("<color=orange>Don't know 'nope', skipping it.</color>", applied);
        Assert.Contains("Copied 1 stat(s) (Tree chops 0 -> 150).", applied);
        Assert.Contains("   GrindTrees - Lumberjack", applied);
        Assert.Contains("2 left on the table, run 'unshamed retro' again to see them.", applied);
        Assert.True(A("GrindTrees").m_unlocked);
        Assert.False(A("Boss1Eikthyr").m_unlocked);
        Assert.Contains("stat Pure TreeChops 150", File.ReadAllLines(PlayerProfile.GetPath("Stranger")));

        // Applying by id ignores case; unlocking the boss also completes AllBosses, hence two
        // unlocks.
        applied = Type("unshamed retro apply boss1eikthyr");
        Assert.Contains("Vanilla unlocked 2:", applied);
        Assert.True(A("AllBosses").m_unlocked);
        Assert.Equal(new[] { "Nothing to copy forward and nothing new to unlock." }, Type("unshamed retro"));
    }

    [Fact]
    public void RetroIsRefusedWhileTheCharacterStillCountsAsCheated()
    {
        Load("1 - General|Ignore Cheat Flags = Off");
        Earned(PlayerStatType.TreeChops, 150f);
        // With Ignore Cheat Flags off, retro is refused and neither the stat nor the achievement
        // changes.
        var lines = Type("unshamed retro apply");
        Assert.Equal("<color=orange>This character still counts as cheated, so vanilla would refuse the unlocks.</color>", lines[0]);
        Assert.Equal(0f, Profile.GetStat(PlayerStatType.TreeChops, DifficultyRequirement.Pure));
        Assert.False(A("GrindTrees").m_unlocked);
    }

    [Fact]
    public void GuideWritesTheMarkdownFileOrExplainsOneAchievement()
    {
        Load();
        Earned(PlayerStatType.PickableMushroom, 25f);
        Assert.Equal("Wrote " + Path.Combine(Paths.ConfigPath, "Unshamed_achievements.md"), Type("unshamed guide").Single());
        string guide = File.ReadAllText(Path.Combine(Paths.ConfigPath, "Unshamed_achievements.md"));
        Assert.Contains("## Forager (`GrindForager`)", guide);
        Assert.Contains("- [ ] Pickable item (0 / 50)", guide);

        var lines = Type("unshamed guide grindforager");
        Assert.Equal("<color=yellow>Forager</color> (GrindForager)", lines[0]);
        Assert.Contains("Pick 20 mushrooms and 50 other wild finds.", lines);
        Assert.Contains("Some of this you already did, back when the game wasn't counting. 'unshamed retro' in the console (F5) credits it.", lines);
        // Progress reads recorded stats, so the 25 earned mushrooms still show 0 / 20 and surface
        // only in the retro hint.
        Assert.Equal(new[] { "  [ ] Pickable mushroom (0 / 20)", "  [ ] Pickable item (0 / 50)" }, lines.TakeLast(2));
        // An unknown id gets a single line pointing at list.
        Assert.Equal("Don't know 'x'. 'unshamed list' has the ids.", Type("unshamed guide x").Single());
    }

    [Fact]
    public void ReconWritesItsReport()
    {
        Load();
        Type("spawn Wood");
        Assert.Equal("Wrote " + Path.Combine(Paths.ConfigPath, "Unshamed_recon.txt"), Type("unshamed recon").Single());
        string report = File.ReadAllText(Path.Combine(Paths.ConfigPath, "Unshamed_recon.txt"));
        Assert.Contains("mod         1.0.9", report);
        Assert.Contains("isModded    True", report);
        Assert.Contains("PlayerProfile.m_usedCheats", report);
        // Carriage returns are removed so the cheat command line matches under either line-ending
        // style.
        Assert.Contains("\nspawn\n", report.Replace("\r", ""));
        Assert.Contains("5 defined, 0 unlocked", report);
    }
}
