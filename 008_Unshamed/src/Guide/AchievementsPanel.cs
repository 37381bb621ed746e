/*
 * Harmony patches on the achievements UI add a guide panel beside the vanilla details sheet and,
 * when revealing is on, replace its checklist rows and unhide secret achievements.
 * InventoryGui.Awake runs Build once to clone the sheet into the panel. Each fresh details open
 * resets the unmet counter, lets vanilla create rows through Row, adds rows for linked
 * achievements, then Show shifts the sheet and writes the text from Compose. Secret and clickable
 * flags are lowered in prefixes and put back in finalizers, so they are restored even when the
 * vanilla method throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Unshamed.Guide
{
    // A second panel cloned from the achievement details sheet and placed to its left. It shows the
    // description, difficulty, progress and extra notes for the opened achievement.
    static class AchievementsPanel
    {
        /// <summary>
        /// Show shifts the sheet right by half of Width plus Gap (520/2 + 12/2 = 266), which
        /// centres the sheet and the panel together.
        /// </summary>
        const float Width = 520f;
        const float Gap = 12f;

        internal static bool Reveal => UnshamedPlugin.On(UnshamedPlugin.RevealRequirements);
        static bool ShowGuide => UnshamedPlugin.On(UnshamedPlugin.GuidePanel);

        static readonly Color Done = new Color(0.45f, 0.85f, 0.40f);
        static readonly Color Pending = new Color(0.85f, 0.80f, 0.72f);

        static RectTransform _details;
        /// <summary>
        /// The vanilla sheet position, which Show restores when the guide is switched off.
        /// </summary>
        static Vector2 _detailsHome;
        static RectTransform _cover;
        static Vector2 _coverMin;
        static GameObject _guide;
        static TMP_Text _title;
        static TMP_Text _body;
        static ScrollRect _scroll;
        /// <summary>
        /// Sibling index the next unmet row is moved to; reset to 0 on each fresh open.
        /// </summary>
        static int _unmet;
        /// <summary>
        /// Set in the open prefix and read by the postfix of the same call.
        /// </summary>
        static bool _opening;

        static void Build(AchievementsGui gui)
        {
            // Any cast or Find that fails here throws, and the Awake postfix catches it.
            _details = (RectTransform)gui.m_achievementDetails.transform;
            _detailsHome = _details.anchoredPosition;
            _cover = _details.Find("coverInteraction") as RectTransform;
            if (_cover) _coverMin = _cover.offsetMin;

            // Parenting the clone to the sheet makes it move with the sheet when Show shifts it.
            // The clone's own cover is destroyed because the sheet's cover is widened instead.
            var panel = UnityEngine.Object.Instantiate(_details.gameObject, _details);
            panel.name = "UnshamedGuide";
            var cover = panel.transform.Find("coverInteraction");
            if (cover) UnityEngine.Object.DestroyImmediate(cover.gameObject);

            var panelT = (RectTransform)panel.transform;
            panelT.pivot = panelT.anchorMax = panelT.anchorMin = new Vector2(0.5f, 0.5f);
            panelT.localScale = Vector3.one;
            panelT.sizeDelta = new Vector2(Width, _details.sizeDelta.y);
            // Left of the sheet.
            panelT.anchoredPosition = new Vector2(-(_details.sizeDelta.x + Width) / 2f - Gap, 0f);

            var close = panel.transform.Find("Closebutton");
            if (close) UnityEngine.Object.DestroyImmediate(close.gameObject);

            // The scroll window is widened to 480 and raised by 40px.
            var listContainer = (RectTransform)panel.transform.Find("DetailsContainer");
            // Height grows by 40 while the centre drops by 20, so the top edge stays put and the
            // bottom reaches 40 lower.
            listContainer.sizeDelta = new Vector2(480f, listContainer.sizeDelta.y + 40f);
            listContainer.anchoredPosition += new Vector2(0f, -20f);
            // The bar stays at the container's right edge.
            var bar = (RectTransform)listContainer.Find("DetailsListScroll");
            // For the 480 wide container this puts the bar 246 right of the container's centre.
            bar.anchoredPosition = new Vector2(listContainer.sizeDelta.x / 2f + 6f, 0f);
            bar.sizeDelta = new Vector2(bar.sizeDelta.x, listContainer.sizeDelta.y);

            var list = listContainer.Find("DetailsList");
            _scroll = list.GetComponent<ScrollRect>();
            var element = list.Find("UnlockConditionElement");
            var root = (RectTransform)list.Find("ListRoot");

            // The name label of the checklist row gets the list to itself.
            _body = element.Find("name").GetComponent<TMP_Text>();
            // Reparented before its row is destroyed, so the text object survives as the panel's
            // only content.
            _body.transform.SetParent(root, false);
            UnityEngine.Object.DestroyImmediate(element.gameObject);
            // ToList takes a copy, so destroying children does not change the sequence being
            // iterated.
            foreach (var child in root.Cast<Transform>().Where(t => t != _body.transform).ToList())
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            // The grid's fixed cell size would clamp the text. The vertical group added below lets
            // the text's preferred height drive the list height.
            UnityEngine.Object.DestroyImmediate(root.GetComponent<GridLayoutGroup>());

            // Pinned to the top and stretched across the width with zero size, so the
            // ContentSizeFitter alone sets the height and the text grows downward.
            root.anchorMin = new Vector2(0f, 1f);
            root.anchorMax = new Vector2(1f, 1f);
            root.pivot = new Vector2(0.5f, 1f);
            root.anchoredPosition = Vector2.zero;
            root.sizeDelta = Vector2.zero;

            var layout = root.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(12, 18, 10, 10);
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            var fit = root.GetComponent<ContentSizeFitter>() ?? root.gameObject.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            _body.gameObject.SetActive(true);
            _body.enableAutoSizing = false;
            _body.fontSize = 17f;
            _body.textWrappingMode = TextWrappingModes.Normal;
            _body.overflowMode = TextOverflowModes.Overflow;
            _body.alignment = TextAlignmentOptions.TopLeft;
            _body.richText = true;
            _body.color = Pending;

            _title = panel.transform.Find("topic").GetComponent<TMP_Text>();

            _guide = panel;
            // Kept hidden until Show enables it for an opened achievement.
            panel.SetActive(false);
        }

        static void Show(Achievement a)
        {
            // Exits when Build failed or the cloned objects were destroyed, since Unity treats
            // destroyed objects as false.
            if (!_details || !_guide || !_title || !_body) return;
            // Off, the sheet is back where vanilla put it.
            if (!ShowGuide)
            {
                _guide.SetActive(false);
                _details.anchoredPosition = _detailsHome;
                if (_cover) _cover.offsetMin = _coverMin;
                return;
            }
            _details.anchoredPosition = _detailsHome + new Vector2(Width / 2 + Gap / 2, 0f);
            // The cover's left edge moves out by 532 so it also spans the panel.
            if (_cover) _cover.offsetMin = _coverMin - new Vector2(Width + Gap, 0f);

            _guide.SetActive(true);
            _title.text = Localization.instance.Localize(a.m_name);
            _body.text = Compose(a);
            // Rebuilt right away so the fitted height is current before the scroll position is set
            // to the top.
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)_body.transform.parent);
            if (_scroll) _scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// With rich false, the colour and bold tags are left out and only plain text is returned.
        /// </summary>
        internal static string Compose(Achievement a, bool rich = true)
        {
            string Colored(string t, string hex) => rich ? $"<color={hex}>{t}</color>" : t;
            string Bold(string t) => rich ? $"<b>{t}</b>" : t;
            var b = new StringBuilder();
            b.AppendLine(Colored(Localization.instance.Localize(a.m_description), Fmt.Accent));
            b.AppendLine();
            b.AppendLine(Blurbs.For(a));
            b.AppendLine();
            b.AppendLine($"{Bold("Difficulty: ")}{Requirements.DifficultyText(a)} (this world: {Requirements.CurrentDifficulty()})");
            if (a.m_isSecret)
                b.AppendLine($"{Bold("Secret: ")}vanilla hides this one until you unlock it.");
            // Computed for every achievement but only used when it is neither unlocked nor
            // lenient.
            var (met, total) = Requirements.Count(a);
            // Only one progress line is written: unlocked first, then lenient score, then the met
            // count. No line appears when total is 0.
            if (a.m_unlocked)
                b.AppendLine(Colored("Unlocked.", "#74D966"));
            else if (a.m_lenientBuildAchievement)
            {
                var (have, need) = Requirements.Lenient(a);
                b.AppendLine($"{Bold("Progress: ")}lenient score {Requirements.Number(have)}, needs more than {Requirements.Number(need)}. Each row counts up to 115% of its target.");
            }
            else if (total > 0)
                b.AppendLine($"{Bold("Progress: ")}{met} of {total} met" + (total > 1 ? ", missing ones sort to the top of the list." : "."));
            if (!a.m_unlocked && a.m_difficultyRequirement == DifficultyRequirement.Pure && Game.instance)
            {
                // Tried only for locked Pure difficulty achievements while a game exists. The hint
                // is added only when the result reports Any.
                if (StatSync.Apply(Game.instance.GetPlayerProfile(), true, new StatSync.Wanted(new[] { a })).Any)
                    b.AppendLine().AppendLine(Colored("Some of this you already did, back when the game wasn't counting. 'unshamed retro' in the console (F5) credits it.", Fmt.Accent));
            }
            if (!Achievements.CanGetAchievements(false))
                b.AppendLine().AppendLine(Colored("This character can't earn achievements right now, so none of this will move. 'unshamed status' in the console says why.", Fmt.Accent));
            var extra = Extras.For(a, rich);
            if (extra.Length > 0)
                b.AppendLine().AppendLine(extra);
            // TrimEnd removes the newline left by the final AppendLine.
            return b.ToString().TrimEnd();
        }

        // A checklist row coloured green once met; unmet rows sort to the top.
        static void Row(AchievementsGui gui, string key, float have, float need)
        {
            // Each row is a vanilla prefab instance under the vanilla list root.
            var row = UnityEngine.Object.Instantiate(gui.m_achievementDetailsElementPrefab, gui.m_achievementDetailsListRoot);
            row.gameObject.SetActive(true);
            // A row is met when have reaches need: 3 of 5 stays Pending, 5 of 5 turns Done.
            var met = have >= need;
            row.StatName.color = row.Progress.color = met ? Done : Pending;
            row.StatName.text = Requirements.Label(key);
            row.Progress.text = $"{Requirements.Number(have)} / {Requirements.Number(need)}";
            // Each unmet row takes the next top slot, so unmet rows keep their creation order
            // above met ones. Created as met, unmet, unmet, they end up unmet, unmet, met.
            if (!met) row.transform.SetSiblingIndex(_unmet++);
        }

        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        static class InventoryGui_Awake_Patch
        {
            static void Postfix(InventoryGui __instance)
            {
                if (!__instance.m_achievementsPanel) return;
                try { Build(__instance.m_achievementsPanel); }
                catch (Exception e)
                {
                    UnshamedPlugin.UnshamedLogger.LogError("Couldn't build the achievement guide panel, the vanilla hierarchy probably moved: " + e);
                    // Show then returns early and the sheet keeps its vanilla position.
                    _guide = null;
                }
            }
        }

        [HarmonyPatch(typeof(AchievementsGui), "CreateStatRow")]
        static class AchievementsGui_CreateStatRow_Patch
        {
            static bool Prefix(AchievementsGui __instance, string statKey, float currentAmount, float totalAmount)
            {
                // Returning false skips the vanilla row and Row builds this one in its place.
                if (!Reveal) return true;
                Row(__instance, statKey, currentAmount, totalAmount);
                return false;
            }
        }

        [HarmonyPatch(typeof(AchievementsGui), "OnOpenAchievementDetails")]
        static class AchievementsGui_OnOpenAchievementDetails_Patch
        {
            static void Prefix(AchievementsGui __instance, Achievement achievement, bool clickable, out bool __state)
            {
                __state = false;
                // A fresh open needs a clickable, non-null achievement while the sheet is still
                // closed. Otherwise no state is reset and the postfix does nothing.
                _opening = clickable && achievement != null && !__instance.m_achievementDetails.activeSelf;
                if (!_opening) return;
                _unmet = 0;
                if (!Reveal) return;
                // Keeps the original flag so the finalizer restores true only for achievements
                // that were secret.
                __state = achievement.m_isSecret;
                // Cleared for the vanilla call so it fills in the details of a secret achievement.
                achievement.m_isSecret = false;
            }

            static void Postfix(AchievementsGui __instance, Achievement achievement)
            {
                // Not a fresh open.
                if (!_opening) return;
                if (Reveal)
                    foreach (var other in achievement.m_otherAchievementTriggers.Where(o => o != null))
                        Row(__instance, other.m_name, other.m_unlocked ? 1 : 0, 1);
                Show(achievement);
            }

            static void Finalizer(Achievement achievement, bool __state)
            {
                // As a finalizer this also runs when the vanilla method throws.
                if (__state) achievement.m_isSecret = true;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateAchievementsList")]
        static class InventoryGui_UpdateAchievementsList_Patch
        {
            static void Prefix(out List<(Achievement, bool, bool)> __state)
            {
                __state = null;
                if (!Reveal) return;
                // Records every achievement's secret and clickable flags before forcing them all
                // visible and clickable.
                __state = StatSync.All().Select(a => (a, a.m_isSecret, a.m_clickable)).ToList();
                foreach (var (a, _, _) in __state)
                {
                    a.m_isSecret = false;
                    a.m_clickable = true;
                }
            }

            static void Postfix(InventoryGui __instance)
            {
                if (!Reveal || !__instance.m_achievementsPanel) return;
                var byName = new Dictionary<string, Achievement>();
                foreach (var a in StatSync.All())
                    byName[Localization.instance.Localize(a.m_name)] = a;
                foreach (var row in __instance.m_achievementsPanel.m_achievementsList)
                {
                    var title = row.transform.Find("name")?.GetComponent<TMP_Text>();
                    var description = row.transform.Find("description")?.GetComponent<TMP_Text>();
                    // Rows are matched by their displayed title text. Unmatched and unlocked rows
                    // are left unchanged.
                    if (title == null || description == null || !byName.TryGetValue(title.text, out var a) || a.m_unlocked) continue;
                    var (met, total) = Requirements.Count(a);
                    if (total > 0)
                        description.text += $"\n<color=#C8B48C>{met} / {total}</color>";
                }
            }

            static void Finalizer(List<(Achievement, bool, bool)> __state)
            {
                // Null means revealing was off in the prefix, so no flags were changed.
                if (__state == null) return;
                foreach (var (a, secret, clickable) in __state)
                {
                    a.m_isSecret = secret;
                    a.m_clickable = clickable;
                }
            }
        }
    }
}
