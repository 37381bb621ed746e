// Stand-in for the game's creatures and combat: damage through the RPC_Damage call, levels and
// maximum health, taming and feeding, the monster AI's food search and following, growing up,
// breeding, death drops, attacks, status effects and the player's food, stamina and powers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Structural }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public short m_weakSpot = -1;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    public Collider m_hitCollider;
    public Vector3 m_point;
    public Vector3 m_dir;
    public short m_toolTier;
    public ZDOID m_attacker;

    public HitData Clone() => (HitData)MemberwiseClone();
    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go ? go.GetComponent<Character>() : null;
    }

    /// <summary>Whether a tool of this hit's tier can damage something of that tier.</summary>
    public bool CheckToolTier(int minToolTier, bool alwaysAllowTierZero = false) => m_toolTier >= minToolTier || alwaysAllowTierZero && minToolTier == 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public partial class Character : IDestructible
{
    public HitData m_lastHit;
    public SEMan m_seman;

    private void RegisterRPCs()
    {
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<bool>("RPC_SetTamed", RPC_SetTamed);
    }

    public SEMan GetSEMan() => m_seman ??= new SEMan(this);
    public bool IsTamed() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public void SetTamed(bool tamed) => m_nview.InvokeRPC("RPC_SetTamed", tamed);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetTamed(long sender, bool tamed)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() => Localization.instance.Localize(m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetupMaxHealth();
    }

    /// <summary>Maximum health grows with the level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupMaxHealth()
    {
        float health = m_health * Mathf.Max(1, GetLevel());
        SetMaxHealth(health);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaxHealth(float health)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    /// <summary>A hit: sent to the owner of the creature.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        GetSEMan().OnDamaged(hit, hit.GetAttacker());
        m_lastHit = hit;
        // The raw total damage is subtracted in this stub; the game first applies the creature's
        // damage resistances and armor.
        SetHealth(GetHealth() - hit.GetTotalDamage());
        if (GetHealth() <= 0f) OnDeath();
    }

    /// <summary>The creature dies: its drops fall and it leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        CharacterDrop drops = GetComponent<CharacterDrop>();
        if (drops) drops.OnDeath();
        if (!IsPlayer()) m_nview.Destroy();
    }
}

public partial class Humanoid
{
    /// <summary>
    /// Any equipped shield counts as a block in this stub; in the game a block needs the character
    /// to be actively blocking and costs stamina.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker) => m_inventory.GetAllItems().Any(i => i.m_equipped && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
}

public partial class Player
{
    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public readonly List<Food> m_foods = new List<Food>();
    public float m_stamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_encumberedStaminaDrain = 10f;
    public float m_staminaRegenDelay = 1f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenTimer;
    public float m_buildStamina = 10f;
    public string m_guardianPower = "";
    public VisEquipment m_visEquipment;

    public VisEquipment GetVisEquipment() => m_visEquipment;
    /// <summary>
    /// Always true in this stub; in the game it reflects whether the character is touching the
    /// ground.
    /// </summary>
    public bool IsOnGround() => true;
    public string GetGuardianPowerName() => m_guardianPower;

    public static Player GetClosestPlayer(Vector3 point, float maxRange) =>
        s_players.Where(p => p && Vector3.Distance(p.transform.position, point) < maxRange).OrderBy(p => Vector3.Distance(p.transform.position, point)).FirstOrDefault();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetGuardianPower(string name) => m_guardianPower = name ?? "";

    /// <summary>Activates the guardian power: its status effect is applied.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower()
    {
        // No cooldown is kept in this stub, so the power can start again at once; in the game it
        // has to wait out a cooldown after each use.
        StatusEffect power = ObjectDB.instance.GetStatusEffect(m_guardianPower.GetStableHashCode());
        if (!power) return false;
        GetSEMan().AddStatusEffect(power, true);
        return true;
    }

    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina());
    public float GetMaxStamina() => 50f + m_foods.Sum(f => f.m_stamina);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() => m_maxCarryWeight + GetSEMan().m_effects.OfType<SE_Stats>().Sum(s => s.m_addMaxCarryWeight);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBuildStamina() => m_buildStamina;

    /// <summary>A stamina cost: taken at once, and recovery waits the regeneration delay.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_UseStamina(long sender, float v)
    {
        if (v == 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    /// <summary>Each meal's benefit fades with the time left of it, and ends when it runs out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        foreach (Food food in m_foods.ToList())
        {
            food.m_time -= dt;
            if (food.m_time <= 0f) { m_foods.Remove(food); continue; }
            float strength = Mathf.Pow(Mathf.Clamp01(food.m_time / food.m_item.m_shared.m_foodBurnTime), 0.3f);
            food.m_health = food.m_item.m_shared.m_food * strength;
            food.m_stamina = food.m_item.m_shared.m_foodStamina * strength;
            food.m_eitr = food.m_item.m_shared.m_foodEitr * strength;
        }
    }

    /// <summary>Stamina recovers after the delay, scaled by status effects, and drains while over the carry weight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStats(float dt)
    {
        if (m_inventory.GetTotalWeight() > GetMaxCarryWeight()) { m_stamina = Mathf.Max(0f, m_stamina - m_encumberedStaminaDrain * dt); return; }
        if (m_staminaRegenTimer > 0f) { m_staminaRegenTimer -= dt; return; }
        float multiplier = 1f;
        GetSEMan().ModifyStaminaRegen(ref multiplier);
        AddStamina(m_staminaRegen * multiplier * dt);
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
}

public class StatusEffect : ScriptableObject
{
    [Flags]
    public enum StatusAttribute { None = 0, ColdResistance = 1, DoubleImpactDamage = 2, TailWind = 4, SailingPower = 32 }

    public string m_name = "";
    public Sprite m_icon;
    public StatusAttribute m_attributes;
    /// <summary>
    /// Nothing here reads m_ttl, so effects never run out; in the game an effect with a positive
    /// ttl ends once its time passes it.
    /// </summary>
    public float m_ttl;
    public Character m_character;
    public float m_time;

    public virtual void Setup(Character character) => m_character = character;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

public class SE_Stats : StatusEffect
{
    public float m_runStaminaDrainModifier, m_jumpStaminaUseModifier, m_swimStaminaUseModifier, m_sneakStaminaUseModifier, m_blockStaminaUseModifier;
    public float m_healthRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f;
    public float m_addMaxCarryWeight, m_speedModifier, m_adrenalineModifier, m_staggerModifier;
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (m_modifyAttackSkill == Skills.SkillType.All || m_modifyAttackSkill == skill) hitData.m_damage.Modify(m_damageModifier);
    }

    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;
}

/// <summary>A character's status effects.</summary>
public class SEMan
{
    public readonly List<StatusEffect> m_effects = new List<StatusEffect>();
    public Character m_character;

    public SEMan(Character character) { m_character = character; }

    public StatusEffect GetStatusEffect(int nameHash) => m_effects.FirstOrDefault(e => e.name.GetStableHashCode() == nameHash);

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.name.GetStableHashCode());
        if (existing) { if (resetTime) existing.m_time = 0f; return existing; }
        StatusEffect copy = statusEffect.Clone();
        copy.name = statusEffect.name;
        m_effects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_effects.RemoveAll(e => e.name.GetStableHashCode() == nameHash) > 0;
    public void OnDamaged(HitData hit, Character attacker) { foreach (StatusEffect effect in m_effects.ToList()) effect.OnDamaged(hit, attacker); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect effect in m_effects) effect.ModifyStaminaRegen(ref staminaMultiplier);
    }
}

public partial class Skills
{
    public float GetTotalSkill() => m_skillData.Values.Sum(s => s.m_level);
}

public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_attackRange = 1.5f;
    public float m_damageMultiplier = 1f;

    public ItemDrop.ItemData GetWeapon() => m_weapon;

    private HitData Hit(Collider collider)
    {
        var hit = new HitData { m_damage = m_weapon.m_shared.m_damages, m_skill = m_weapon.m_shared.m_skillType, m_hitCollider = collider, m_toolTier = (short)m_weapon.m_shared.m_toolTier, m_point = collider.bounds.center };
        hit.SetAttacker(m_character);
        ModifyDamage(hit);
        return hit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyDamage(HitData hitData, float damageFactor = 1f)
    {
        hitData.m_damage.Modify(m_damageMultiplier * damageFactor);
        foreach (StatusEffect effect in m_character.GetSEMan().m_effects) effect.ModifyAttack(m_weapon.m_shared.m_skillType, ref hitData);
    }

    /// <summary>A swing: the first thing that can take damage in front of the attacker is hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        Vector3 center = m_character.transform.position + m_character.transform.forward * m_attackRange * 0.5f + Vector3.up;
        foreach (Collider collider in Physics.OverlapSphere(center, m_attackRange))
        {
            IDestructible target = collider.GetComponentInParent<IDestructible>();
            if (target == null || ReferenceEquals(target, m_character)) continue;
            target.Damage(Hit(collider));
            return;
        }
    }

    /// <summary>An area attack: everything that can take damage around the attacker is hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAreaAttack()
    {
        var done = new HashSet<IDestructible>();
        foreach (Collider collider in Physics.OverlapSphere(m_character.transform.position, m_attackRange))
        {
            IDestructible target = collider.GetComponentInParent<IDestructible>();
            if (target == null || ReferenceEquals(target, m_character) || !done.Add(target)) continue;
            target.Damage(Hit(collider));
        }
    }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public HitData.DamageTypes m_damages;
        }
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
    }

    public List<Drop> m_drops = new List<Drop>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        // m_onePerPlayer is not read here; in the game such a drop gives one item per player
        // nearby instead of the rolled amount.
        foreach (Drop drop in m_drops)
            if (UnityEngine.Random.value <= drop.m_chance)
                list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1)));
        return list;
    }

    public void OnDeath()
    {
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
            for (int i = 0; i < drop.Value; i++)
                Instantiate(drop.Key, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }
}

public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public ZNetView m_nview;

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime) == 0L) m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        InvokeRepeating(nameof(GrowUpdate), 1f, 1f);
    }

    /// <summary>Once grown: the adult takes the young one's place and level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrowUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        if ((ZNet.instance.GetTime().Ticks - m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime)) / (double)TimeSpan.TicksPerSecond < m_growTime) return;
        Character adult = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        adult.SetLevel(GetComponent<Character>().GetLevel());
        m_nview.Destroy();
    }
}

public class EggGrow : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public ZNetView m_nview;
    public ItemDrop m_item;

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        m_item = GetComponent<ItemDrop>();
        InvokeRepeating(nameof(GrowUpdate), 1f, 1f);
    }

    /// <summary>A single egg left lying long enough hatches; the hatchling's level is the egg's quality.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrowUpdate()
    {
        // Only the stack size is checked here; in the game an egg also needs warmth and a roof
        // over it before it grows.
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_item.m_itemData.m_stack > 1) return;
        float grown = m_nview.GetZDO().GetFloat("GrowStart") + 1f;
        m_nview.GetZDO().Set("GrowStart", grown);
        if (grown < m_growTime) return;
        Character chick = Instantiate(m_grownPrefab, transform.position, Quaternion.identity).GetComponent<Character>();
        chick.SetLevel(m_item.m_itemData.m_quality);
        m_nview.Destroy();
    }
}

public class Procreation : MonoBehaviour
{
    public int m_maxCreatures = 4;
    public float m_totalCheckRange = 10f;
    public int m_requiredLovePoints = 4;
    public float m_pregnancyDuration = 10f;
    public GameObject m_offspring;
    public ZNetView m_nview;
    private GameObject m_myPrefab;
    private GameObject m_offspringPrefab;

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        m_myPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
        m_offspringPrefab = m_offspring ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(m_offspring)) : null;
        InvokeRepeating(nameof(Procreate), 10f, 10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsDue() => m_myPrefab && m_offspringPrefab && SpawnSystem.GetNrOfInstances(m_myPrefab, transform.position, m_totalCheckRange, false, false) < m_maxCreatures;

    /// <summary>A tame, fed animal gains love points; enough of them make it pregnant, and the pregnancy ends in an offspring
    /// of its level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate()
    {
        Character self = GetComponent<Character>();
        // Only tameness is checked in this stub; the game also requires the animal to be fed and a
        // partner of its kind to be nearby.
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !self.IsTamed()) return;
        ZDO zdo = m_nview.GetZDO();
        long pregnant = zdo.GetLong(ZDOVars.s_pregnant);
        if (pregnant == 0L)
        {
            if (!IsDue()) return;
            int points = zdo.GetInt(ZDOVars.s_lovePoints) + 1;
            if (points < m_requiredLovePoints) { zdo.Set(ZDOVars.s_lovePoints, points); return; }
            zdo.Set(ZDOVars.s_lovePoints, 0);
            zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
            return;
        }
        if ((ZNet.instance.GetTime().Ticks - pregnant) / (double)TimeSpan.TicksPerSecond < m_pregnancyDuration) return;
        zdo.Set(ZDOVars.s_pregnant, 0L);
        GameObject child = Instantiate(m_offspring, transform.position + transform.forward, Quaternion.identity);
        Character baby = child.GetComponent<Character>();
        if (baby) { baby.SetTamed(true); baby.SetLevel(self.GetLevel()); }
        ItemDrop egg = child.GetComponent<ItemDrop>();
        if (egg) egg.SetQuality(self.GetLevel());
    }
}

public static class SpawnSystem
{
    /// <summary>
    /// eventCreaturesOnly and procreationOnly are ignored here, so every instance of the prefab in
    /// range counts; in the game these flags narrow which instances are counted.
    /// </summary>
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false) =>
        ZNetScene.instance.m_instances.Values.Count(v => v && Utils.GetPrefabName(v.gameObject) == prefab.name && Vector3.Distance(v.transform.position, center) <= maxRange);
}
