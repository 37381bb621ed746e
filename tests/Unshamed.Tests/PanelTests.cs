/*
 * Tests the achievements panel in the inventory GUI. Row rebuilds the list and finds a row by its
 * displayed name, Click opens or closes that row's details, and DetailRows reads each detail line
 * as stat: progress. The tests compare what vanilla shows with what the Reveal Requirements and
 * Guide Panel options add.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PanelTests : UnshamedTest
{
    private static AchievementsGui Gui => InventoryGui.instance.m_achievementsPanel;

    private static GameObject Row(string name)
    {
        InventoryGui.instance.UpdateAchievementsList();
        // Returns null when the row is hidden, as it is for secret achievements.
        return Gui.m_achievementsList.FirstOrDefault(r => r.transform.Find("name").GetComponent<TMP_Text>().text == name);
    }

    private static void Click(string name) => Row(name).GetComponent<Button>().onClick.Invoke();

    private static string[] DetailRows() => Gui.m_achievementDetailsListRoot.Cast<Transform>()
        .Select(t => t.GetComponent<AchievementDetailsElement>()).Select(e => e.StatName.text + ": " + e.Progress.text).ToArray();

    [Fact]
    public void RevealRequirementsShowsSecretsCountsAndRealRowsUnmetFirst()
    {
        Load("4 - Guide|Reveal Requirements = On");
        Game.instance.IncrementPlayerStat(PlayerStatType.PickableMushroom, 25f);
        Game.instance.IncrementPlayerStat(PlayerStatType.PickableItem, 10f);
        // Mushrooms at 25 of 20 meet one of Forager's two requirements, hence 1 / 2 at the end of
        // the description.
        Assert.EndsWith("\n<color=#C8B48C>1 / 2</color>", Row("Forager").transform.Find("description").GetComponent<TMP_Text>().text);
        Click("Forager");
        // Unmet rows come first: the item row at 10/50 before the mushroom row at 25/20.
        Assert.Equal(new[] { "Pickable item: 10 / 50", "Pickable mushroom: 25 / 20" }, DetailRows());
        // The met row, now second, is drawn green.
        Assert.Equal(new Color(0.45f, 0.85f, 0.40f), Gui.m_achievementDetailsListRoot.GetChild(1).GetComponent<AchievementDetailsElement>().Progress.color);

        // A second click closes Forager before Boss Hunter is opened.
        Click("Forager");
        Click("Boss Hunter");
        Assert.Equal(new[] { "Stag Slayer: 0 / 1" }, DetailRows());
        Assert.True(A("AllBosses").m_isSecret);
        // Revealing shows the details but leaves the achievement flagged secret and not clickable.
        Assert.False(A("AllBosses").m_clickable);
    }

    [Fact]
    public void WithoutRevealVanillaHidesSecretsAndUnmetRows()
    {
        Load();
        Game.instance.IncrementPlayerStat(PlayerStatType.PickableMushroom, 25f);
        Assert.Null(Row("Boss Hunter"));
        Click("Forager");
        // Vanilla shows the raw stat name and masks the unmet row.
        Assert.Equal(new[] { "PickableMushroom: 25 / 20", "???: ??? / ???" }, DetailRows());
    }

    [Fact]
    public void TheGuidePanelExplainsTheOpenedAchievementBesideItsDetails()
    {
        Load("4 - Guide|Guide Panel = On");
        var details = (RectTransform)Gui.m_achievementDetails.transform;
        Click("Lumberjack");
        Transform guide = details.Find("UnshamedGuide");
        Assert.True(guide.gameObject.activeInHierarchy);
        Assert.Equal("Lumberjack", guide.Find("topic").GetComponent<TMP_Text>().text);
        string body = guide.GetComponentsInChildren<TMP_Text>().Last().text;
        Assert.StartsWith("<color=#FFA13C>Fell 100 trees.</color>", body);
        Assert.Contains("<b>Difficulty: </b>Pure, only counts on a world with no modifier making it easier (this world: Pure)", body);
        Assert.Contains("<b>Progress: </b>0 of 1 met.", body);
        // The details panel shifts 266 to the right to make room for the guide, and returns to 0
        // once the option is off.
        Assert.Equal(266f, details.anchoredPosition.x);
        Assert.Null(guide.Find("Closebutton"));

        Click("Lumberjack");
        Set("4 - Guide", "Guide Panel", Unshamed.UnshamedPlugin.Toggle.Off);
        Click("Lumberjack");
        Assert.False(guide.gameObject.activeSelf);
        Assert.Equal(0f, details.anchoredPosition.x);
    }
}
