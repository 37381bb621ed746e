// Stand-in world load, the character's part: the saved profile, the language, the achievements,
// the message HUD and the inventory screen's achievements panel.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class StandInGame
{
    private static void LoadCharacter(string playerName)
    {
        Game.instance.m_playerProfile = PlayerProfile.Load(playerName);
        if (!Localization.m_languages.ContainsKey("English")) Localization.m_languages["English"] = English();
        new Localization(Localization.m_instance?.m_language ?? "English");
        s_main.AddComponent<MessageHud>();
        var achievements = new GameObject("_Achievements");
        achievements.SetActive(false);
        achievements.AddComponent<Achievements>().m_achievements = CreateAchievements();
        achievements.SetActive(true);
        CreateInventoryGui();
    }

    private static Achievement Define(string id, string token, DifficultyRequirement difficulty, params (PlayerStatType stat, float amount)[] stats) =>
        new Achievement
        {
            m_id = id, m_name = "$achievement_" + token, m_description = "$achievement_" + token + "_desc", m_difficultyRequirement = difficulty,
            m_statTrigger = stats.Select(s => new Achievement.PlayerStatRequirement { m_stat = s.stat, m_amountAboveEquals = s.amount }).ToList(),
        };

    /// <summary>
    /// Only five achievements are defined, so AllBosses is met by the first boss alone; in the game
    /// it needs every boss achievement.
    /// </summary>
    private static List<Achievement> CreateAchievements()
    {
        Achievement boss = Define("Boss1Eikthyr", "boss1", DifficultyRequirement.Pure, (PlayerStatType.BossKills, 1f));
        Achievement allBosses = Define("AllBosses", "allbosses", DifficultyRequirement.Pure);
        allBosses.m_otherAchievementTriggers.Add(boss);
        allBosses.m_isSecret = true;
        allBosses.m_clickable = false;
        return new List<Achievement>
        {
            Define("FirstDeath", "firstdeath", DifficultyRequirement.Any, (PlayerStatType.Deaths, 1f)),
            Define("GrindTrees", "grindtrees", DifficultyRequirement.Pure, (PlayerStatType.TreeChops, 100f)),
            Define("GrindForager", "grindforager", DifficultyRequirement.Pure, (PlayerStatType.PickableMushroom, 20f), (PlayerStatType.PickableItem, 50f)),
            boss,
            allBosses,
        };
    }

    /// <summary>
    /// Only these English strings are loaded, while the game reads its full translation tables.
    /// </summary>
    private static Dictionary<string, string> English() => new Dictionary<string, string>
    {
        ["achievement_unlocked"] = "Achievement unlocked",
        ["achievement_firstdeath"] = "First Death", ["achievement_firstdeath_desc"] = "Die for the first time.",
        ["achievement_grindtrees"] = "Lumberjack", ["achievement_grindtrees_desc"] = "Fell 100 trees.",
        ["achievement_grindforager"] = "Forager", ["achievement_grindforager_desc"] = "Pick 20 mushrooms and 50 other wild finds.",
        ["achievement_boss1"] = "Stag Slayer", ["achievement_boss1_desc"] = "Defeat the first boss.",
        ["achievement_allbosses"] = "Boss Hunter", ["achievement_allbosses_desc"] = "Defeat every boss.",
        ["achievements_confirm_cheat"] = "That command is a cheat. Enter 'confirmcheats' to use cheats; achievements will be disabled for this character and this world.",
        ["achievements_permanently_cheated_character"] = "This character has used cheats. Achievements are disabled.",
        ["achievements_permanently_cheated_world"] = "Cheats were used in this world. Achievements are disabled.",
        ["achievements_temporarily_cheated"] = "You are carrying a cheated item. Achievements are disabled while you carry it.",
        ["achievements_picked_up_cheated_item"] = "You picked up a cheated item. Achievements are disabled.",
        ["achievements_dropped_cheated_item"] = "No cheated items left. Achievements are enabled again.",
        ["skill_axes"] = "Axes", ["skill_pickaxes"] = "Pickaxes", ["skill_woodcutting"] = "Wood Cutting",
        ["skill_cooking"] = "Cooking", ["skill_farming"] = "Farming", ["msg_skillup"] = "Skill improved",
    };

    private static RectTransform Ui(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    private static TMP_Text Text(string name, Transform parent) => Ui(name, parent, typeof(TMP_Text)).GetComponent<TMP_Text>();

    /// <summary>The inventory screen with its achievements panel: the list, its row template, the details
    /// sheet and the template of a requirement row.</summary>
    private static void CreateInventoryGui()
    {
        // Only the achievements panel of the inventory screen is built here, from empty rect
        // objects with no art or layout; the game's inventory screen holds much more.
        var root = new GameObject("InventoryGui", typeof(RectTransform));
        root.SetActive(false);
        RectTransform panel = Ui("Achievements", root.transform, typeof(AchievementsGui));
        var gui = panel.GetComponent<AchievementsGui>();
        gui.m_achievementsListRoot = Ui("AchievementList", panel);
        RectTransform row = Ui("Achievement", panel);
        Text("name", row);
        Text("description", row);
        row.gameObject.SetActive(false);
        gui.m_achievementPrefab = row.gameObject;

        RectTransform details = Ui("AchievementDetails", panel);
        details.sizeDelta = new Vector2(520f, 640f);
        Ui("coverInteraction", details);
        Ui("Closebutton", details, typeof(Button));
        Text("topic", details);
        RectTransform container = Ui("DetailsContainer", details);
        container.sizeDelta = new Vector2(440f, 480f);
        Ui("DetailsListScroll", container).sizeDelta = new Vector2(10f, 480f);
        RectTransform list = Ui("DetailsList", container, typeof(ScrollRect));
        Text("name", Ui("UnlockConditionElement", list));
        gui.m_achievementDetailsListRoot = Ui("ListRoot", list, typeof(GridLayoutGroup));
        details.gameObject.SetActive(false);
        gui.m_achievementDetails = details.gameObject;

        var element = Ui("AchievementDetailsElement", panel, typeof(AchievementDetailsElement)).GetComponent<AchievementDetailsElement>();
        element.StatName = Text("StatName", element.transform);
        element.Progress = Text("Progress", element.transform);
        element.gameObject.SetActive(false);
        gui.m_achievementDetailsElementPrefab = element;

        root.AddComponent<InventoryGui>().m_achievementsPanel = gui;
        root.SetActive(true);
    }
}
