// Stand-in for the library's skill manager: a mod's skill gets the stable hash of its identifier as
// its type, a definition on every player's skills and its name in the library's English words (which
// the game's text table takes at each language setup).
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;

namespace Jotunn.Managers
{
    public class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();
        internal static readonly Dictionary<Skills.SkillType, Skills.SkillDef> s_skills = new Dictionary<Skills.SkillType, Skills.SkillDef>();
        private static Harmony s_harmony;

        /// <summary>Registers a skill under the stable hash of its identifier and names it for the skills dialog.</summary>
        public Skills.SkillType AddSkill(SkillConfig config)
        {
            var type = (Skills.SkillType)Math.Abs(config.Identifier.GetStableHashCode());
            s_skills[type] = new Skills.SkillDef { m_skill = type, m_description = config.Description, m_icon = config.Icon, m_increseStep = config.IncreaseStep };
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", "skill_" + (int)type, config.Name);
            if (s_harmony == null)
            {
                s_harmony = new Harmony(Main.ModGuid + ".skills");
                s_harmony.Patch(AccessTools.Method(typeof(Skills), nameof(Skills.Awake)), postfix: new HarmonyMethod(typeof(SkillManager), nameof(AddDefinitions)));
                s_harmony.Patch(AccessTools.Method(typeof(Skills), nameof(Skills.IsSkillValid)), postfix: new HarmonyMethod(typeof(SkillManager), nameof(Valid)));
            }
            foreach (Skills skills in UnityEngine.Object.FindObjectsOfType<Skills>()) AddDefinitions(skills);
            return type;
        }

        private static void AddDefinitions(Skills __instance)
        {
            foreach (Skills.SkillDef def in s_skills.Values)
                if (!__instance.m_skills.Exists(d => d.m_skill == def.m_skill)) __instance.m_skills.Add(def);
        }

        private static void Valid(Skills.SkillType type, ref bool __result) => __result |= s_skills.ContainsKey(type);
    }
}
