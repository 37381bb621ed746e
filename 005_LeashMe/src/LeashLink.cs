using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LeashMe;

/// <summary>
/// Leash logic for leashable animals.
/// </summary>
internal class LeashLink : MonoBehaviour
{
    private const string RpcLeash = "LeashMe_Leash";
    private const string RpcRelease = "LeashMe_Release";
    private const string RpcRequestOwnership = "LeashMe_RequestOwnership";
    private const string RpcTie = "LeashMe_Tie";

    /// <summary>
    /// Distance in metres past which a leash breaks and a post cannot hold the animal. Lox get
    /// LoxHardLimit for the leash, but post reach always uses this value.
    /// </summary>
    private const float HardLimit = 18f;
    private const string SpiritCallerSuffix = "_spiritcaller";
    private const float LoxHardLimit = 30f;
    private const float CheckInterval = 1f;
    private const float GraceSeconds =
        3f; // wait before releasing; ignore load zone cuts and brief disconnects
    private const float MaxDropInFront = 2f; // limit the downward part of the floor search

    /// <summary>
    /// A ZDOID is stored as a pair of hashed keys, so it is read and written through GetZDOID/Set
    /// with this pair rather than a single int.
    /// </summary>
    private static readonly KeyValuePair<int, int> HolderKey = ZDO.GetHashZDOID("LeashMe_holder");
    private static readonly int PostKey = "LeashMe_post".GetStableHashCode();
    private static readonly int PostPosKey = "LeashMe_postPos".GetStableHashCode();
    /// <summary>
    /// Every live link registers here in Init and leaves in OnDestroy, so the list only holds
    /// components that still exist.
    /// </summary>
    private static readonly List<LeashLink> s_links = [];

    private Tameable m_tameable;
    private float m_hardLimit;
    private float m_nextCheck;
    /// <summary>
    /// A negative value means no grace timer is running. Any valid check resets it to -1.
    /// </summary>
    private float m_invalidSince = -1f;

    public Tameable Tameable => m_tameable;
    public static IReadOnlyList<LeashLink> All => s_links;
    public long PostId => GetPost(m_tameable.m_nview);

    public static bool IsSpiritCaller(GameObject go)
    {
        return Utils.GetPrefabName(go).EndsWith(SpiritCallerSuffix);
    }

    public static void Attach(Tameable tameable)
    {
        // Links on invalid views or spirit callers are never created. A second Attach on the same
        // animal returns early, so RPCs are registered only once.
        if (!tameable.m_nview.IsValid())
            return;
        if (tameable.GetComponent<LeashLink>() || IsSpiritCaller(tameable.gameObject))
            return;

        var link = tameable.gameObject.AddComponent<LeashLink>();
        link.Init(tameable);
        LeashLine.Attach(tameable);

        // adopt a leash already present in the local inputs (loaded in place or ZDO dropped
        // cross-scene)
        LocalLeash.Adopt(link);
    }

    public static ZDOID GetHolder(Tameable tameable)
    {
        return tameable.m_nview.IsValid()
            ? tameable.m_nview.GetZDO().GetZDOID(HolderKey)
            : ZDOID.None;
    }

    public static bool IsLeashed(ZNetView nview)
    {
        return nview.IsValid() && !nview.GetZDO().GetZDOID(HolderKey).IsNone();
    }

    public static long GetPost(ZNetView nview)
    {
        return nview.IsValid() ? nview.GetZDO().GetLong(PostKey) : 0L;
    }

    public static bool IsTied(ZNetView nview)
    {
        return GetPost(nview) != 0L;
    }

    // tied or led - player commands (e.g. portal transfer) must be refused
    public static bool IsBound(ZNetView nview)
    {
        return IsLeashed(nview) || IsTied(nview);
    }

    public static bool CanLeash(Tameable tameable, Player player)
    {
        if (!tameable.IsTamed() || !tameable.m_monsterAI || !GetHolder(tameable).IsNone())
            return false;
        // An empty follow name or the player's own name allows leashing. An animal following
        // someone else cannot be taken.
        var follow = tameable.m_nview.GetZDO().GetString(ZDOVars.s_follow);
        return follow.Length == 0 || follow == player.GetPlayerName();
    }

    public void RequestLeash(Player player)
    {
        m_tameable.m_nview.InvokeRPC(RpcLeash, player.GetZDOID());
    }

    public void RequestRelease()
    {
        m_tameable.m_nview.InvokeRPC(RpcRelease);
    }

    public void RequestOwnership()
    {
        m_tameable.m_nview.InvokeRPC(RpcRequestOwnership);
    }

    public void RequestTie(long postId)
    {
        m_tameable.m_nview.InvokeRPC(RpcTie, postId);
    }

    public bool IsInPostReach(HitchingPost post)
    {
        return Vector3.Distance(post.transform.position, transform.position) <= HardLimit;
    }

    /// <summary>Move the animal to the target's pose by destroying and recreating it (same ZDO).</summary>
    public void MoveTo(Vector3 targetPos, Quaternion targetRot, bool checkFloor)
    {
        var nview = m_tameable.m_nview;
        // Kept in a local because the next steps detach the ZDO from the view and destroy the
        // object.
        var zdo = nview.GetZDO();
        var exit = checkFloor
            ? GetFloorExitPosition(targetPos, targetRot)
            : GetExitPosition(targetPos, targetRot);

        // keep the ZDO alive for the detached recreate path (netview Destroy would delete it)
        nview.ResetZDO();
        Destroy(gameObject);

        // drop the old instance so the scene recreates the object at the exit
        ZNetScene.instance.m_instances.Remove(zdo);
        zdo.SetPosition(exit);
        zdo.SetRotation(targetRot);
    }

    /// <summary>Place the animal in front of the holder.</summary>
    public void PlaceAt(Vector3 holderPos, Quaternion holderRot)
    {
        var pos = GetFloorExitPosition(holderPos, holderRot);
        transform.SetPositionAndRotation(pos, holderRot);
        var body = m_tameable.m_character ? m_tameable.m_character.m_body : null;
        if (body)
        {
            body.position = pos;
            body.linearVelocity = Vector3.zero;
        }
    }

    private Vector3 GetExitPosition(Vector3 pos, Quaternion rot)
    {
        var radius = m_tameable.m_character ? m_tameable.m_character.GetRadius() : 0f;
        // One metre plus the body radius forward, one metre up. With radius 0.5 and identity
        // rotation, (0,0,0) gives (0,1,1.5).
        return pos + rot * Vector3.forward * (1f + radius) + Vector3.up;
    }

    /// <summary>The point in front — no floor search far below the creature (no cliff warps).</summary>
    private Vector3 GetFloorExitPosition(Vector3 holderPos, Quaternion holderRot)
    {
        var pos = GetExitPosition(holderPos, holderRot);
        // If no floor is found, or it lies more than MaxDropInFront below the holder, the animal
        // goes one metre above the holder instead. Holder y 10 with floor 7.5 is below 8, so it
        // falls back.
        if (!ZoneSystem.instance.FindFloor(pos, out var floor) ||
            floor < holderPos.y - MaxDropInFront)
        {
            pos = holderPos + Vector3.up;
        }

        return pos;
    }

    public static bool HasValidRider(Tameable tameable)
    {
        var saddle = tameable.m_saddle;
        if (!saddle)
            return false;
        // The user is recalculated first so the check reflects the current rider, not a cached
        // value.
        saddle.CalculateHaveValidUser();
        return saddle.HaveValidUser();
    }

    private void Init(Tameable tameable)
    {
        m_tameable = tameable;
        m_hardLimit = Utils.GetPrefabName(gameObject) == "Lox" ? LoxHardLimit : HardLimit;
        // The RPC names must match on every peer, so they are registered under the same constants
        // that the Request methods invoke.
        m_tameable.m_nview.Register<ZDOID>(RpcLeash, RPC_Leash);
        m_tameable.m_nview.Register(RpcRelease, RPC_Release);
        m_tameable.m_nview.Register(RpcRequestOwnership, RPC_RequestOwnership);
        m_tameable.m_nview.Register<long>(RpcTie, RPC_Tie);
        s_links.Add(this);
    }

    private void OnDestroy()
    {
        s_links.Remove(this);
    }

    private void RPC_Leash(long sender, ZDOID holder)
    {
        // only the owner accepts, and only a request for the sender's own player
        if (!m_tameable.m_nview.IsOwner() || holder.UserID != sender)
            return;
        var player = FindPlayer(holder);
        if (!player || !CanLeash(m_tameable, player))
            return;
        var zdo = m_tameable.m_nview.GetZDO();
        if (IsTied(m_tameable.m_nview))
        {
            // released in one RPC message — no separate window in the server loop
            zdo.Set(PostKey, 0L);
            m_tameable.m_monsterAI.SetFollowTarget(null);
        }

        zdo.Set(HolderKey, holder);
        // command the animal only if it follows no one yet
        if (m_tameable.m_nview.GetZDO().GetString(ZDOVars.s_follow).Length == 0)
            m_tameable.Command(player, false);

        // the holder takes over ownership unless someone is riding the animal
        if (!HasValidRider(m_tameable))
            zdo.SetOwner(sender);
    }

    private void RPC_Release(long sender)
    {
        if (!m_tameable.m_nview.IsOwner())
            return;
        if (GetHolder(m_tameable).UserID == sender)
            Release();
    }

    private void RPC_Tie(long sender, long postId)
    {
        var holder = GetHolder(m_tameable);
        // Only the current holder may tie. An untethered animal or a request from another peer is
        // ignored.
        if (!m_tameable.m_nview.IsOwner() || holder.IsNone() || holder.UserID != sender)
            return;
        if (!m_tameable.m_monsterAI)
            return;
        var post = HitchingPost.Find(postId);
        if (!post || !IsInPostReach(post))
            return;

        // release and tie in one RPC message - no separate window in the server loop
        var zdo = m_tameable.m_nview.GetZDO();
        zdo.Set(HolderKey, ZDOID.None);
        zdo.Set(PostKey, postId);
        zdo.Set(PostPosKey, post.transform.position);
        ClearSavedFollow();
        m_tameable.m_monsterAI.SetFollowTarget(post.gameObject);
        m_tameable.m_monsterAI.SetPatrolPoint(post.transform.position);
        // The animal is now tied, so any pending holder grace is dropped.
        m_invalidSince = -1f;
    }

    private void RPC_RequestOwnership(long sender)
    {
        // only the holder gets ownership, and not while the animal is ridden
        if (!m_tameable.m_nview.IsOwner())
            return;
        if (GetHolder(m_tameable).UserID == sender && !HasValidRider(m_tameable))
            m_tameable.m_nview.GetZDO().SetOwner(sender);
    }

    private void Release()
    {
        var zdo = m_tameable.m_nview.GetZDO();
        zdo.Set(HolderKey, ZDOID.None);
        zdo.Set(PostKey, 0L);
        m_tameable.m_monsterAI.SetFollowTarget(null);
        m_tameable.m_monsterAI.SetPatrolPoint();
        ClearSavedFollow();
        m_invalidSince = -1f;
    }

    private void ClearSavedFollow()
    {
        // the saved follow name is only cleared when no logout-unsummon is configured
        if (m_tameable.m_unsummonOnOwnerLogoutSeconds <= 0f)
            m_tameable.m_nview.GetZDO().Set(ZDOVars.s_follow, "");
    }

    private void Update()
    {
        // Checks run at most once per CheckInterval and only on the owner, so only one peer
        // decides on release.
        if (Time.time < m_nextCheck || !m_tameable.m_nview.IsValid() ||
            !m_tameable.m_nview.IsOwner())
            return;
        m_nextCheck = Time.time + CheckInterval;

        var postId = GetPost(m_tameable.m_nview);
        // A tied animal is judged only by its post. Holder rules do not apply.
        if (postId != 0L)
        {
            CheckPost(postId);
            return;
        }

        // not tied: drop a leftover post as follow target
        var target = m_tameable.m_monsterAI ? m_tameable.m_monsterAI.GetFollowTarget() : null;
        if (target && target.GetComponent<HitchingPost>())
            m_tameable.m_monsterAI.SetFollowTarget(null);

        var holder = GetHolder(m_tameable);
        var player = holder.IsNone() ? null : FindPlayer(holder);
        // beyond the hard limit the leash breaks, except while the holder lands from a portal
        if (player && !LeashPortal.IsLanding(player) &&
            Vector3.Distance(player.transform.position, transform.position) > m_hardLimit)
        {
            Release();
            return;
        }

        if (holder.IsNone() || IsHolderValid(player))
        {
            m_invalidSince = -1f;
            return;
        }

        ReleaseAfterGrace();
    }

    private void CheckPost(long postId)
    {
        // Falls back to the animal's own position, which makes the distance zero, so an unloaded
        // post with no saved position never forces a release.
        var postPos = m_tameable.m_nview.GetZDO()
           .GetVec3(PostPosKey, transform.position);
        var post = HitchingPost.Find(postId);
        if (post)
        {
            if (!IsInPostReach(post))
            {
                // too far from the post
                Release();
                return;
            }

            // move back towards the post
            if (m_tameable.m_monsterAI &&
                m_tameable.m_monsterAI.GetFollowTarget() != post.gameObject)
                m_tameable.m_monsterAI.SetFollowTarget(post.gameObject);

            m_invalidSince = -1f;
            return;
        }

        // An unloaded area may still contain the post. Example: randomMoveRange 10 allows 18 + 20
        // = 38 m before release.
        if (!ZNetScene.instance.IsAreaReady(postPos))
        {
            // post not loaded: release only if the animal is beyond reach plus twice its roaming range
            var radius = m_tameable.m_monsterAI
                ? 2f * m_tameable.m_monsterAI.m_randomMoveRange
                : 0f;
            if (Vector3.Distance(postPos, transform.position) > HardLimit + radius)
            {
                Release();
                return;
            }

            m_invalidSince = -1f;
            return;
        }

        // The area is loaded but the post is absent, so it is treated as gone, with grace.
        ReleaseAfterGrace();
    }

    private void ReleaseAfterGrace()
    {
        // The first invalid check only starts the timer. With 1 s checks, release follows on the
        // fourth consecutive invalid check (3 s later, since >= is used).
        if (m_invalidSince < 0f)
        {
            m_invalidSince = Time.time;
            return;
        }

        if (Time.time - m_invalidSince >= GraceSeconds)
            Release();
    }

    private static bool IsHolderValid(Player player)
    {
        // The holder is valid only while loaded, alive and holding the leash.
        return player && !player.IsDead() && LeashItem.IsHeld(player.m_nview.GetZDO());
    }

    private static Player FindPlayer(ZDOID id)
    {
        var go = ZNetScene.instance.FindInstance(id);
        return go ? go.GetComponent<Player>() : null;
    }
}
