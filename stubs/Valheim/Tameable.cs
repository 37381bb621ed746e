// Stand-in for the game's taming: a tamed creature (a flag in its ZDO) is commanded by a player to
// follow them or to stay; its follow name is saved in the ZDO. Fed animals stay fed for a while;
// feeding an untamed one brings it closer to tame.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Tameable : MonoBehaviour, Hoverable, Interactable
{
    public ZNetView m_nview;
    public Character m_character;
    public MonsterAI m_monsterAI;
    public Saddle m_saddle;
    public float m_unsummonOnOwnerLogoutSeconds;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_saddle = GetComponentInChildren<Saddle>();
        if (m_monsterAI) m_monsterAI.m_onConsumedItem = OnConsumedItem;
    }

    public bool IsTamed() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);

    public void Tame()
    {
        if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, true);
    }

    /// <summary>Follow me, or stay if already following me.</summary>
    public void Command(Humanoid user, bool message = true)
    {
        if (!m_monsterAI || !m_nview.IsValid()) return;
        bool following = m_monsterAI.GetFollowTarget() == user.gameObject;
        m_monsterAI.SetFollowTarget(following ? null : user.gameObject);
        m_nview.GetZDO().Set(ZDOVars.s_follow, following || !(user is Player player) ? "" : player.GetPlayerName());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(GetHoverName());

    public string GetHoverName() => m_character.GetHoverName();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed()) return false;
        Command(user);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsHungry() => (ZNet.instance.GetTime() - new System.DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding))).TotalSeconds > m_fedDuration;

    /// <summary>The animal ate: it is fed for a while, and an untamed one comes closer to being tamed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConsumedItem(ItemDrop item)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
        if (!IsTamed()) DecreaseRemainingTime(m_tamingTime / 10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DecreaseRemainingTime(float time)
    {
        float left = m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) - time;
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, Mathf.Max(0f, left));
        if (left <= 0f) Tame();
    }
}
