/*
 * Tests the core switches of Unshamed: ignoring cheat flags, the master Enabled switch, reworded
 * cheat warnings, forced bool overrides and live reload of the config file. Load seeds the config
 * with Section|Key = Value entries, and Set changes one entry at run time.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Host;
using Unshamed;
using UnityEngine;
using Xunit;
using static Unshamed.UnshamedPlugin.Toggle;

public class CoreTests : UnshamedTest
{
    private const string General = "1 - General";

    [Fact]
    public void AchievementsAreEarnedDespiteTheCheatFlagsOnlyWhileIgnoreCheatFlagsIsOn()
    {
        Load(General + "|Ignore Cheat Flags = Off");
        Profile.m_usedCheats = true;
        Game.instance.IncrementPlayerStat(PlayerStatType.Deaths);
        Assert.False(A("FirstDeath").m_unlocked);
        // With the option off, vanilla's own cheat warning is shown and nothing unlocks.
        Assert.Contains(MessageHud.instance.m_shown, m => m.text == "This character has used cheats. Achievements are disabled.");

        Set(General, "Ignore Cheat Flags", On);
        Game.instance.IncrementPlayerStat(PlayerStatType.Deaths);
        Assert.True(A("FirstDeath").m_unlocked);
        Assert.Contains(MessageHud.instance.m_shown, m => m.text == "Achievement unlocked: First Death");
        // Unlocking leaves the cheat flag in place; it is ignored, not removed.
        Assert.True(Profile.m_usedCheats);
    }

    [Fact]
    public void TheMasterSwitchOffLeavesTheCheatFlagsInForce()
    {
        Load(General + "|Enabled = Off");
        ZNet.instance.GetWorld().m_cheated = true;
        Game.instance.IncrementPlayerStat(PlayerStatType.Deaths);
        Assert.False(A("FirstDeath").m_unlocked);
        // Status lists vanilla's reasons for refusing and notes that Enabled is off.
        Assert.Contains("   Vanilla refuses: the game is modded, the world is marked cheated. Enabled is off.", Type("unshamed status"));
    }

    [Fact]
    public void CheatWarningsAreRewordedInTheLoadedLanguageAndRestoredWhenTheOptionIsOff()
    {
        Load();
        Assert.Equal("Vanilla has this character marked as cheated. Unshamed ignores that, so achievements still count.",
            Localized("achievements_permanently_cheated_character"));
        Set(General, "Ignore Cheat Flags", Off);
        Assert.Equal("This character has used cheats. Achievements are disabled.", Localized("achievements_permanently_cheated_character"));

        Set(General, "Ignore Cheat Flags", On);
        // A German language is installed with its own text for one key.
        Localization.m_languages["Deutsch"] = new() { ["achievements_dropped_cheated_item"] = "Keine geschummelten Gegenstände mehr." };
        Localization.instance.SetupLanguage("Deutsch");
        // While the option is on, the reworded English text replaces even the loaded language's
        // entry; with Enabled off, that language's own text returns.
        Assert.Equal("No more cheated items in your inventory.", Localized("achievements_dropped_cheated_item"));
        Set(General, "Enabled", Off);
        Assert.Equal("Keine geschummelten Gegenstände mehr.", Localized("achievements_dropped_cheated_item"));
    }

    [Fact]
    public void EveryGameAwakeMarksTheGameAsModdedWhateverTheConfigSays()
    {
        Load(General + "|Enabled = Off");
        Game.isModded = false;
        // Reloading the world must leave isModded true even though the test cleared it and the
        // plugin is disabled.
        GameHost.Type("reload");
        Assert.True(Game.isModded);
    }

    [Fact]
    public void ListedBoolMethodsAnswerAsConfiguredAndBadEntriesAreReported()
    {
        // Valid entries are forced; the unknown type, the missing method and the malformed entry
        // are each reported in the log.
        Load("2 - Overrides|Force True Methods = Achievements::IsCleanNoMap, NoSuchType::X, Achievements::Nothing, bad",
             "2 - Overrides|Force False Methods = Achievements::IsPureWorld");
        Assert.True(Achievements.IsCleanNoMap());
        Assert.False(Achievements.IsPureWorld());
        Assert.Contains("Forcing Achievements.IsCleanNoMap to return true", Out.ToString());
        Assert.Contains("No type named 'NoSuchType'", Out.ToString());
        Assert.Contains("Achievements has no bool-returning 'Nothing'", Out.ToString());
        Assert.Contains("'bad' isn't a Type::Method entry", Out.ToString());
    }

    [Fact]
    public void TheConfigFileIsReloadedWhenItChangesOnDisk()
    {
        Load();
        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("Ignore Cheat Flags = On", "Ignore Cheat Flags = Off"));
        var clock = Stopwatch.StartNew();
        // Polls for up to 10 seconds, stepping frames, until the file change is picked up and the
        // reworded text, which mentions Unshamed, goes away.
        while (Localized("achievements_temporarily_cheated").Contains("Unshamed") && clock.Elapsed.TotalSeconds < 10)
        {
            Frame.Step();
            System.Threading.Thread.Sleep(20);
        }
        Assert.Equal("You are carrying a cheated item. Achievements are disabled while you carry it.", Localized("achievements_temporarily_cheated"));
    }
}
