// Stand-in for the game's inventory screen and its achievements panel: a list of achievement rows
// (secret ones hidden until unlocked); clicking a row opens the details sheet with a row for each
// stat requirement, its name and numbers hidden until it is met. A second click closes the sheet.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public AchievementsGui m_achievementsPanel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    /// <summary>Fills the achievements list, as when the player opens the achievements tab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAchievementsList()
    {
        AchievementsGui gui = m_achievementsPanel;
        foreach (GameObject old in gui.m_achievementsList) Destroy(old);
        gui.m_achievementsList.Clear();
        foreach (Achievement achievement in Achievements.m_instance.m_achievements)
        {
            if (achievement.m_isSecret && !achievement.m_unlocked) continue;
            GameObject row = Instantiate(gui.m_achievementPrefab, gui.m_achievementsListRoot);
            row.SetActive(true);
            row.transform.Find("name").GetComponent<TMP_Text>().text = Localization.instance.Localize(achievement.m_name);
            row.transform.Find("description").GetComponent<TMP_Text>().text = Localization.instance.Localize(achievement.m_description);
            bool clickable = achievement.m_clickable;
            row.AddComponent<Button>().onClick.AddListener(() => gui.OnOpenAchievementDetails(achievement, clickable));
            gui.m_achievementsList.Add(row);
        }
    }
}

public class AchievementsGui : MonoBehaviour
{
    public GameObject m_achievementPrefab;
    public RectTransform m_achievementsListRoot;
    public List<GameObject> m_achievementsList = new List<GameObject>();
    public GameObject m_achievementDetails;
    public AchievementDetailsElement m_achievementDetailsElementPrefab;
    public RectTransform m_achievementDetailsListRoot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOpenAchievementDetails(Achievement achievement, bool clickable)
    {
        if (m_achievementDetails.activeSelf) { m_achievementDetails.SetActive(false); return; }
        if (!clickable || achievement == null) return;
        foreach (Transform row in m_achievementDetailsListRoot) Destroy(row.gameObject);
        m_achievementDetails.SetActive(true);
        m_achievementDetails.transform.Find("topic").GetComponent<TMP_Text>().text = Localization.instance.Localize(achievement.m_name);
        if (achievement.m_isSecret) return;
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        foreach (Achievement.PlayerStatRequirement requirement in achievement.m_statTrigger)
            CreateStatRow(requirement.m_stat.ToString(), profile.GetStat(requirement.m_stat, achievement.m_difficultyRequirement), requirement.m_amountAboveEquals);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateStatRow(string statKey, float currentAmount, float totalAmount)
    {
        AchievementDetailsElement row = Instantiate(m_achievementDetailsElementPrefab, m_achievementDetailsListRoot);
        row.gameObject.SetActive(true);
        bool met = currentAmount >= totalAmount;
        row.StatName.text = met ? statKey : "???";
        row.Progress.text = met ? currentAmount.ToString(CultureInfo.InvariantCulture) + " / " + totalAmount.ToString(CultureInfo.InvariantCulture) : "??? / ???";
    }
}

public class AchievementDetailsElement : MonoBehaviour
{
    public TMP_Text StatName;
    public TMP_Text Progress;
}
