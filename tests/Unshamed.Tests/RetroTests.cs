/*
 * Tests the retroactive pass and the load announcement; GameHost.Run advances time so the delayed
 * pass and its messages get their turn.
 */
using System.IO;
using System.Linq;
using Host;
using Xunit;

public class RetroTests : UnshamedTest
{
    [Fact]
    public void WithRetroactiveOnThePassRunsOnceAndACentreMessageFollows()
    {
        Load("3 - Retroactive|Enable Retroactive = On");
        Earned(PlayerStatType.TreeChops, 150f);
        GameHost.Run(1f);
        Assert.True(A("GrindTrees").m_unlocked);
        Assert.Contains("stat Pure TreeChops 150", File.ReadAllLines(PlayerProfile.GetPath("Stranger")));
        // The pass unlocks silently and saves the profile.
        Assert.DoesNotContain(MessageHud.instance.m_shown, m => m.text.Contains("Achievement unlocked"));

        Earned(PlayerStatType.BossKills, 1f);
        // A stat earned after the pass is not applied, because the pass runs once; by 13 seconds
        // in, its single centre summary has appeared.
        GameHost.Run(13f);
        Assert.Equal((MessageHud.MessageType.Center, "Unshamed gave back 1 achievement(s) you'd already earned."), MessageHud.instance.m_shown.Single());
        Assert.False(A("Boss1Eikthyr").m_unlocked);
    }

    [Fact]
    public void ShowPopupsLetsTheRetroactivePassShowVanillasPopups()
    {
        Load("3 - Retroactive|Enable Retroactive = On", "1 - General|Show Popups = On");
        Earned(PlayerStatType.TreeChops, 150f);
        GameHost.Run(1f);
        Assert.Contains((MessageHud.MessageType.TopLeft, "Achievement unlocked: Lumberjack"), MessageHud.instance.m_shown);
    }

    [Fact]
    public void TheLoadAnnouncementLogsWhatIsWaitingAndPointsAtTheConsole()
    {
        Load();
        Earned(PlayerStatType.TreeChops, 150f);
        GameHost.Run(1f);
        Assert.Contains("Achievements 0/5 unlocked.", Out.ToString());
        Assert.Contains("1 achievement(s) you already earned are waiting.", Out.ToString());
        Assert.Contains("  GrindTrees - Lumberjack", Out.ToString());
        Assert.Empty(MessageHud.instance.m_shown);
        // Without the retroactive option nothing is unlocked; the log lists what is waiting at
        // once, and the HUD message follows within twelve more seconds.
        GameHost.Run(12f);
        Assert.Equal("1 achievement(s) you already earned are waiting.\nPress F5 and type 'unshamed retro' to see them.", MessageHud.instance.m_shown.Single().text);
        Assert.False(A("GrindTrees").m_unlocked);
    }
}
