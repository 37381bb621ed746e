// Stand-in for the game's skills: the skill table of a player (levels, XP towards the next
// level, definitions with icon and description), the player's skill calls, and the skills dialog.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Axes = 7, Pickaxes = 12, WoodCutting = 13, Cooking = 105, Farming = 106, All = 999 }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        /// <summary>Adds XP; a full bar raises the level by one, up to 100.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float need = GetNextLevelRequirement();
            if (m_accumulator < need) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }

        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public Player m_player;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_player = GetComponent<Player>();
        foreach (SkillType type in new[] { SkillType.Axes, SkillType.Pickaxes, SkillType.WoodCutting, SkillType.Cooking, SkillType.Farming })
            if (!m_skills.Exists(d => d.m_skill == type)) m_skills.Add(new SkillDef { m_skill = type });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSkillValid(SkillType type) => Enum.IsDefined(typeof(SkillType), type);

    public SkillDef GetSkillDef(SkillType type) => m_skills.FirstOrDefault(d => d.m_skill == type);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        SkillDef def = GetSkillDef(skillType) ?? new SkillDef { m_skill = skillType };
        return m_skillData[skillType] = new Skill(def);
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        float before = skill.m_level;
        if (skill.Raise(factor) && m_player) m_player.OnSkillLevelup(skillType, skill.m_level);
    }

    public float GetSkillFactor(SkillType skillType) => skillType == SkillType.None ? 0f : Mathf.Clamp01(GetSkill(skillType).m_level / 100f);
    public float GetSkillLevel(SkillType skillType) => skillType == SkillType.None ? 0f : GetSkill(skillType).m_level;
    public List<Skill> GetSkillList() => m_skillData.Where(p => IsSkillValid(p.Key)).Select(p => p.Value).ToList();
}

public partial class Player
{
    public Skills m_skills;

    public Skills GetSkills()
    {
        if (!m_skills) m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        return m_skills;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => GetSkills().RaiseSkill(skill, value);

    public float GetSkillFactor(Skills.SkillType skill) => GetSkills().GetSkillFactor(skill);
    public float GetSkillLevel(Skills.SkillType skill) => GetSkills().GetSkillLevel(skill);

    public void OnSkillLevelup(Skills.SkillType skill, float level) =>
        Message(MessageHud.MessageType.TopLeft, "$msg_skillup " + Localization.instance.Localize("$skill_" + skill.ToString().ToLower()) + ": " + (int)level);

    /// <summary>The game calls this once the player has spawned into the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_nview?.GetZDO()?.Set(ZDOVars.s_health, GetMaxHealth());
    }
}

/// <summary>The skills window: one line per skill the player has, with its level and description.</summary>
public class SkillsDialog : MonoBehaviour
{
    public readonly List<string> m_lines = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player)
    {
        // Collects plain text lines, where the game's Setup builds a UI element for each skill.
        m_lines.Clear();
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
        {
            string name = Localization.instance.Localize("$skill_" + skill.m_info.m_skill.ToString().ToLower());
            m_lines.Add(name + " " + (int)skill.m_level + ": " + skill.m_info.m_description);
        }
    }
}
