/*
 * Carries a nearby, unoccupied boat along with the local player through a portal or dungeon
 * teleport. BeginExplicitAttempt claims the boat's network ownership and stores its source state
 * and hull snapshot in a single static pending record. RecordNativeResult then notes whether the
 * game's own teleport worked, and UpdateAfterNativeArrival is polled until the player has arrived
 * and the area is ready. Completion searches for a clear water pose near the arrival point, writes
 * the boat's ZDO and transform there, and checks after a short delay whether the write held.
 * FinishPending clears the shared record, logs a summary and shows a moved or left-behind message,
 * while the hover helpers add a hotkey hint backed by a short-lived cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace TeleportBoats;

/// <summary>
/// All state is static, so at most one boat transport is pending at a time, and starting a new
/// attempt finishes any earlier one as superseded.
/// </summary>
internal static class BoatTransport
{
    /// <summary>
    /// A vertical margin used in three places: it sets how far below the surface the collider probe
    /// sits, the least depth of water required above ground, and the spacing passed to the
    /// footprint overlap test.
    /// </summary>
    private const float WaterClearance = 0.25f;
    /// <summary>
    /// The largest allowed vertical gap between the queried height and a water surface; a larger
    /// gap is rejected as SurfaceTooFar.
    /// </summary>
    private const float MaximumWaterSurfaceHeightDifference = 3f;
    /// <summary>
    /// Caps how many yaw turns are tried at the preferred points straight ahead of the arrival
    /// heading.
    /// </summary>
    private const int MaximumPreferredLandingTurns = 12;
    /// <summary>
    /// Yaw turns tried for each ring point lying within the near search distance; points farther
    /// out get the smaller cap below.
    /// </summary>
    private const int MaximumNearLandingTurnsPerPoint = 8;
    private const int MaximumFarLandingTurnsPerPoint = 4;
    /// <summary>
    /// Total budget of pose checks. Preferred poses count toward it, but only the ring search stops
    /// when it is reached.
    /// </summary>
    private const int MaximumLandingPoseChecks = 1024;
    /// <summary>
    /// The near ring reaches at least this far from the arrival point, though never past the
    /// placement radius.
    /// </summary>
    private const float NearLandingSearchDistance = 20f;
    /// <summary>
    /// Added to each horizontal half extent of the hull overlap box, so obstacles within this
    /// margin of the hull also block a pose.
    /// </summary>
    private const float HullClearancePadding = 0.5f;
    /// <summary>
    /// Set and cleared by the Enter/Exit methods below. ClassifyCurrentTransition checks this flag
    /// before the dungeon flag.
    /// </summary>
    private static bool _portalTransition;
    private static bool _dungeonTransition;
    /// <summary>
    /// The one in-flight attempt, or null when idle. FinishPending sets it back to null.
    /// </summary>
    private static PendingBoatTransport? _pendingTransport;
    /// <summary>
    /// Incremented with Interlocked to build ids of the form "boat-N". Rejected attempts use the
    /// same counter, so ids never repeat between the two.
    /// </summary>
    private static int _attemptSequence;
    /// <summary>
    /// Wait between a verified boat write and the follow-up observation that checks whether the
    /// boat stayed where it was put.
    /// </summary>
    private const float ObservationDelaySeconds = 0.25f;
    private const float ArrivalTimeoutSeconds = 120f;
    /// <summary>
    /// Distance within which a checkpoint treats the boat or its record as being at the
    /// destination. It is looser than the 0.1 write check and the 0.5 observation check.
    /// </summary>
    private const float DestinationVisibilityTolerance = 1.5f;
    /// <summary>
    /// Remembers whether a boat was nearby for a given hover context, so AppendHoverHint does not
    /// rescan every boat on each hover refresh. It is cleared whenever the hint cannot apply.
    /// </summary>
    private static readonly Branomex.Shared.Timing.TimedContextCache<
        BoatHoverContextKey,
        bool
    > HoverAvailability = new(0.2);

    /// <summary>
    /// Cache key for hover availability. Every object field is compared by reference, so a new
    /// policy object or a new network session starts a fresh entry even if their values are the
    /// same.
    /// </summary>
    private readonly struct BoatHoverContextKey : IEquatable<BoatHoverContextKey>
    {
        private readonly Player _player;
        private readonly object? _session;
        private readonly object? _hover;
        private readonly BoatTransitionKind _transition;
        private readonly EffectiveBoatPolicy? _policy;

        public BoatHoverContextKey(
            Player player,
            object? session,
            object? hover,
            BoatTransitionKind transition,
            EffectiveBoatPolicy? policy
        )
        {
            _player = player;
            _session = session;
            _hover = hover;
            _transition = transition;
            _policy = policy;
        }

        /// <summary>
        /// Reference comparison rather than value comparison: two keys match only when they hold
        /// the very same player, session, hover object and policy, and the same transition kind.
        /// </summary>
        public bool Equals(BoatHoverContextKey other) =>
            ReferenceEquals(_player, other._player)
            && ReferenceEquals(_session, other._session)
            && ReferenceEquals(_hover, other._hover)
            && _transition == other._transition
            && ReferenceEquals(_policy, other._policy);
    }

    /// <summary>
    /// Why a water lookup failed, kept for the placement probe counters. When several volumes are
    /// checked, the reason set by the last one that failed is the one reported.
    /// </summary>
    internal enum WaterRejection
    {
        /// <summary>
        /// Set only when a usable surface was found.
        /// </summary>
        None,
        /// <summary>
        /// ZoneSystem is missing or gave no ground height, so no water volume was checked at all.
        /// </summary>
        NoGround,
        /// <summary>
        /// No water volume with a collider covers the position's X/Z.
        /// </summary>
        NoVolume,
        InvalidSurface,
        OutsideCollider,
        GroundTooHigh,
        SurfaceTooFar,
    }

    /// <summary>
    /// Holds everything about one attempt from start to finish. Values about the source side are
    /// fixed by the constructor; the rest are filled in as the native result, the arrival
    /// placement, the write and the follow-up observation happen.
    /// </summary>
    internal sealed class PendingBoatTransport
    {
        /// <summary>
        /// Decides which phase may run next: native result, completion, observation, expiry and
        /// finish.
        /// </summary>
        public BoatTransportLifecycle Lifecycle { get; } = new();
        /// <summary>
        /// Replaced with the search's own probe once the arrival placement has run.
        /// </summary>
        public BoatPlacementProbe PlacementProbe { get; set; } = new();
        /// <summary>
        /// Keeps "none" until the arrival placement reports where its boarding anchors came from.
        /// </summary>
        public string BoardingAnchorSource { get; set; } = "none";
        /// <summary>
        /// After placement this holds the arrival action name, or the placement outcome when no
        /// landing was found. ObserveAndWakeOwnedBody compares it with the MoveOwnedRecord name.
        /// </summary>
        public string MovePath { get; set; } = "none";

        public PendingBoatTransport(
            BoatTransportAttempt attempt,
            Ship sourceInstance,
            ZDOID boatId,
            string prefabName,
            Vector3 sourcePosition,
            Vector3 sourceZdoPosition,
            Quaternion sourceRotation,
            Vector3 playerSourcePosition,
            Vector3 sourcePortal,
            bool sourceOwnedBeforeClaim,
            bool sourceOwnedAfterClaim,
            bool sourceUnoccupied,
            BoatPlacementSnapshot? placementSnapshot
        )
        {
            Attempt = attempt;
            SourceInstance = sourceInstance;
            BoatId = boatId;
            PrefabName = prefabName;
            SourcePosition = sourcePosition;
            SourceZdoPosition = sourceZdoPosition;
            SourceRotation = sourceRotation;
            PlayerSourcePosition = playerSourcePosition;
            SourcePortal = sourcePortal;
            SourceOwnedBeforeClaim = sourceOwnedBeforeClaim;
            SourceOwnedAfterClaim = sourceOwnedAfterClaim;
            SourceUnoccupied = sourceUnoccupied;
            PlacementSnapshot = placementSnapshot;
        }

        public BoatTransportAttempt Attempt { get; }
        public Ship SourceInstance { get; }
        public ZDOID BoatId { get; }
        public string PrefabName { get; }
        public Vector3 SourcePosition { get; }
        public Vector3 SourceZdoPosition { get; }
        public Quaternion SourceRotation { get; }
        public Vector3 PlayerSourcePosition { get; }
        public Vector3 SourcePortal { get; }
        public bool SourceOwnedBeforeClaim { get; }
        public bool SourceOwnedAfterClaim { get; }
        public bool SourceUnoccupied { get; }
        /// <summary>
        /// Null when hull bounds could not be measured at the start; CompleteAfterArrival then
        /// tries to capture one from the live boat.
        /// </summary>
        public BoatPlacementSnapshot? PlacementSnapshot { get; }
        /// <summary>
        /// Set by RecordNativeResult from the game's teleport target.
        /// </summary>
        public Vector3? NativeTarget { get; set; }
        public Quaternion NativeRotation { get; set; }
        public Vector3? Arrival { get; set; }
        public Vector3? Landing { get; set; }
        /// <summary>
        /// The water surface under the landing, worked back from the root height. For example,
        /// landing y 31.2 with waterline offset 1.2 gives 30.0; a missing offset counts as zero.
        /// </summary>
        public float? LandingWaterSurface { get; set; }
        public float? SourceWaterlineOffset { get; set; }
        public bool HasWater { get; set; }
        public int PlacementTries { get; set; }
        public int BoardingAnchorCount { get; set; }
        public float ArrivalYaw { get; set; }
        public float LandingYaw { get; set; }
        public bool ArrivalOwnership { get; set; }
        public BoatTransportCompletion? Completion { get; set; }
        public Vector3? MovedTo { get; set; }
        public Vector3? WrittenTransform { get; set; }
        public Vector3? WrittenZdo { get; set; }
        /// <summary>
        /// True only when the written ZDO position, and the transform when a live boat exists, are
        /// both within 0.1 of the landing.
        /// </summary>
        public bool WriteVerified { get; set; }
        /// <summary>
        /// Set only when the boat was not moved with a verified write. It selects which left-behind
        /// message is shown.
        /// </summary>
        public BoatLeaveBehindReason? LeaveBehindReason { get; set; }
        public Vector3? ObservedTransform { get; set; }
        public Vector3? ObservedZdo { get; set; }
        public float? NativeResultAt { get; set; }
        public float? ArrivalAt { get; set; }
        public float? BoatWriteAt { get; set; }
        /// <summary>
        /// Incremented by every visibility checkpoint, whatever its phase.
        /// </summary>
        public int ObservationCount { get; set; }
        public bool LastDestinationInstanceVisible { get; set; }
        public bool LastDestinationZdoAtTarget { get; set; }
        /// <summary>
        /// Set only by the follow-up checkpoint. FinishPending needs one of these two flags to be
        /// true before it shows the moved message.
        /// </summary>
        public bool? DestinationInstanceVisibleAtFollowup { get; set; }
        public bool? DestinationZdoAtTargetAtFollowup { get; set; }
        /// <summary>
        /// This and the next fields stay null whenever ObserveAndWakeOwnedBody returns before
        /// reaching them.
        /// </summary>
        public bool? FollowupBodyOwner { get; set; }
        public bool? FollowupBodyPresent { get; set; }
        public bool? FollowupBodyIsKinematic { get; set; }
        public bool? FollowupBodyWasSleeping { get; set; }
        public bool? FollowupWakeUpRequested { get; set; }
        public bool? FollowupBodyIsSleepingAfterWake { get; set; }
        /// <summary>
        /// Time of the first checkpoint that saw the live boat at its destination; it is never
        /// overwritten afterwards.
        /// </summary>
        public float? FirstDestinationInstanceVisibleAt { get; set; }
        public float? FirstDestinationZdoAtTargetAt { get; set; }
    }

    /// <summary>
    /// Counts why candidate poses were rejected, and keeps the first blocker seen, for the
    /// diagnostic logs.
    /// </summary>
    internal sealed class BoatPlacementProbe
    {
        /// <summary>
        /// Counts every water rejection. The specific counters below split this total by reason.
        /// </summary>
        public int NoWater { get; set; }
        public int WaterNoGround { get; private set; }
        public int WaterNoVolume { get; private set; }
        public int WaterInvalidSurface { get; private set; }
        public int WaterOutsideCollider { get; private set; }
        public int WaterGroundTooHigh { get; private set; }
        public int WaterSurfaceTooFar { get; private set; }
        /// <summary>
        /// Incremented by IsClearWaterPose when another boat's footprint overlaps or comes too
        /// close.
        /// </summary>
        public int BoatFootprint { get; set; }
        public int BoatCollider { get; set; }
        /// <summary>
        /// Solid, non-trigger, non-water colliders found inside the hull overlap box.
        /// </summary>
        public int Solid { get; set; }
        public string FirstBlockerKind { get; private set; } = "none";
        public string FirstBlockerName { get; private set; } = "none";
        /// <summary>
        /// Pose checks made at side (lateral) ring candidates.
        /// </summary>
        public int WideFanTries { get; set; }
        public Vector3? FirstBlockerPosition { get; private set; }
        public Vector3? FirstBlockedPose { get; private set; }
        public float? FirstBlockedYaw { get; private set; }

        /// <summary>
        /// Always adds to NoWater and, for a known reason, to exactly one specific counter. None
        /// increases only the total.
        /// </summary>
        public void RecordWaterRejection(WaterRejection rejection)
        {
            NoWater++;
            switch (rejection)
            {
                case WaterRejection.NoGround:
                    WaterNoGround++;
                    break;
                case WaterRejection.NoVolume:
                    WaterNoVolume++;
                    break;
                case WaterRejection.InvalidSurface:
                    WaterInvalidSurface++;
                    break;
                case WaterRejection.OutsideCollider:
                    WaterOutsideCollider++;
                    break;
                case WaterRejection.GroundTooHigh:
                    WaterGroundTooHigh++;
                    break;
                case WaterRejection.SurfaceTooFar:
                    WaterSurfaceTooFar++;
                    break;
            }
        }

        /// <summary>
        /// Keeps the first blocker only. FirstBlockedPose acts as the "already recorded" flag, so
        /// later calls do nothing.
        /// </summary>
        public void RecordFirstBlocker(
            string kind,
            string name,
            Vector3 blockerPosition,
            BoatPlacementPoint point,
            float waterSurface,
            float yaw
        )
        {
            if (FirstBlockedPose != null)
            {
                return;
            }

            FirstBlockerKind = kind;
            FirstBlockerName = name;
            FirstBlockerPosition = blockerPosition;
            // The blocked pose uses the water surface as its height, not the arrival height.
            FirstBlockedPose = new Vector3(point.X, waterSurface, point.Z);
            FirstBlockedYaw = yaw;
        }
    }

    public static void EnterPortalTransition() => _portalTransition = true;

    public static void ExitPortalTransition() => _portalTransition = false;

    public static void EnterDungeonTransition() => _dungeonTransition = true;

    public static void ExitDungeonTransition() => _dungeonTransition = false;

    /// <summary>
    /// Clears both transition flags, then finishes with a null player. ShowMovedMessage and
    /// ShowLeftBehindMessage need a player, so a cancel never shows either message.
    /// </summary>
    public static void CancelPending()
    {
        _portalTransition = false;
        _dungeonTransition = false;
        FinishPending("cancelled", null);
    }

    /// <summary>
    /// The explicit flags win, portal first. With neither flag set, a player inside an interior
    /// counts as a dungeon transition and anyone else as a portal transition.
    /// </summary>
    public static BoatTransitionKind ClassifyCurrentTransition(Player player)
    {
        if (_portalTransition)
            return BoatTransitionKind.Portal;
        if (_dungeonTransition)
            return BoatTransitionKind.Dungeon;
        return player.InInterior() ? BoatTransitionKind.Dungeon : BoatTransitionKind.Portal;
    }

    /// <summary>
    /// Lazily yields the Ship component of every registered network view, skipping views without
    /// one. Yields nothing when there is no scene instance.
    /// </summary>
    private static IEnumerable<Ship> FindBoats()
    {
        var sceneInstance = ZNetScene.instance;
        if (sceneInstance == null)
            yield break;

        foreach (var view in sceneInstance.m_instances.Values)
        {
            if (view == null)
                continue;

            var ship = view.GetComponent<Ship>();

            if (ship != null)
                yield return ship;
        }
    }

    /// <summary>
    /// Counts as unoccupied when the ship is null or its player list is null or empty.
    /// </summary>
    public static bool HasPlayersAboard(Ship? ship) =>
        ship != null && ship.m_players != null && ship.m_players.Count > 0;

    /// <summary>
    /// A portal the player is hovering wins over a dungeon teleport. A portal must have found its
    /// target, and a dungeon teleport must have a target point. On false, kind is left as Portal.
    /// </summary>
    public static bool TryGetHotkeyTransition(Player player, out BoatTransitionKind kind)
    {
        kind = BoatTransitionKind.Portal;
        var hovering = player.m_hovering;

        if (hovering == null)
            return false;

        var portal = hovering.GetComponentInParent<TeleportWorld>();
        if (portal != null && portal.TargetFound())
        {
            kind = BoatTransitionKind.Portal;
            return true;
        }

        var dungeon = hovering.GetComponentInParent<Teleport>();
        if (dungeon == null || dungeon.m_targetPoint == null)
            return false;

        kind = BoatTransitionKind.Dungeon;
        return true;
    }

    /// <summary>
    /// Picks the strictly nearest unoccupied boat within the policy radius, comparing squared
    /// distances. Example: radius 10 gives 100; boats at 6 and 8 units give 36 and 64, so 36 is
    /// kept and 64 is skipped. A boat exactly on the radius is accepted, and on a tie the first one
    /// found is kept.
    /// </summary>
    public static bool TryGetNearestBoat(
        Player? player,
        EffectiveBoatPolicy? policy,
        out Ship? boat
    )
    {
        boat = null;
        if (player == null || policy == null)
            return false;

        var origin = player.transform.position;
        var radius = policy.SearchRadius;
        var radiusSquared = radius * radius;
        var nearestDistanceSquared = float.PositiveInfinity;
        var found = false;

        foreach (var candidate in FindBoats())
        {
            if (candidate == null)
                continue;

            var distanceSquared = (candidate.transform.position - origin).sqrMagnitude;

            // The same rule holds here: a boat counts as within the radius when its squared
            // distance is at most the radius squared, and a later boat replaces the current choice
            // only when it is strictly closer.
            if (distanceSquared > radiusSquared || distanceSquared >= nearestDistanceSquared || HasPlayersAboard(candidate))
                continue;

            nearestDistanceSquared = distanceSquared;
            boat = candidate;
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Starts an attempt. Any earlier attempt is finished as superseded first, so its summary is
    /// logged before _pendingTransport is replaced. Returns the new attempt id for
    /// ClearUncompletedAttempt.
    /// </summary>
    public static string BeginExplicitAttempt(
        Player player,
        Ship boat,
        BoatTransitionKind transitionKind,
        Vector3 sourcePortal
    )
    {
        FinishPending("superseded", player);
        var attemptId = $"boat-{Interlocked.Increment(ref _attemptSequence)}";
        var view = boat.m_nview;
        var boatId = view.GetZDO().m_uid;
        // Occupancy and ownership are read before the claim, and ownership again after it, so the
        // diagnostics show the boat's state before the transport touched it.
        var unoccupiedBeforeClaim = !HasPlayersAboard(boat);
        var ownedBeforeClaim = view.IsOwner();
        view.ClaimOwnership();
        var ownedAfterClaim = view.IsOwner();
        _pendingTransport = new PendingBoatTransport(
            BoatTransportAttempt.Started(
                attemptId,
                transitionKind,
                boatId.ToString()
            ),
            boat,
            boatId,
            PrefabName(boat),
            boat.transform.position,
            view.GetZDO().GetPosition(),
            boat.transform.rotation,
            player.transform.position,
            sourcePortal,
            ownedBeforeClaim,
            ownedAfterClaim,
            unoccupiedBeforeClaim,
            CapturePlacementSnapshot(boat)
        );
        return attemptId;
    }

    /// <summary>
    /// Logs a rejection under a fresh attempt id without touching any pending state.
    /// </summary>
    public static void RejectAttempt(
        Player player,
        Ship boat,
        BoatTransitionKind transitionKind,
        Vector3 sourceInteractionPosition,
        string reason
    )
    {
        TeleportBoatsPlugin.LogDiagnostic(
            BoatTransportDiagnostics.Rejection(
                $"boat-{Interlocked.Increment(ref _attemptSequence)}",
                transitionKind,
                player,
                boat,
                sourceInteractionPosition,
                reason
            )
        );
    }

    /// <summary>
    /// Acts only on the matching attempt, and only when the game's teleport never started.
    /// Otherwise the arrival flow finishes the attempt.
    /// </summary>
    public static void ClearUncompletedAttempt(string attemptId)
    {
        if (_pendingTransport == null || _pendingTransport.Attempt.AttemptId != attemptId)
            return;

        if (!_pendingTransport.Lifecycle.NativeStarted)
            FinishPending("native-not-started", null);
    }

    /// <summary>
    /// Returns baseText unchanged unless every gate passes and a boat is nearby; otherwise it
    /// appends a hotkey line. Each failing gate clears the cache, so a stale answer is not reused
    /// once conditions change.
    /// </summary>
    public static string AppendHoverHint(
        string baseText,
        BoatTransitionKind transitionKind,
        object? hoverSource
    )
    {
        if (string.IsNullOrEmpty(baseText))
        {
            HoverAvailability.Clear();
            return baseText;
        }

        var player = Player.m_localPlayer;
        var policy = TeleportBoatsPlugin.Policy;
        if (
            player == null
            || policy == null
            || !TeleportBoatsPlugin.IsEnabled
            || !TeleportBoatsPlugin.IsHotkeyConfigured
        )
        {
            HoverAvailability.Clear();
            return baseText;
        }

        var hovering = player.m_hovering;
        var portal = hovering?.GetComponentInParent<TeleportWorld>();
        var dungeon = hovering?.GetComponentInParent<Teleport>();
        // The object the player is hovering must be the same portal or teleport that is asking for
        // the hint, and it must have a destination.
        var currentTarget =
            transitionKind == BoatTransitionKind.Portal
                ? portal != null && ReferenceEquals(portal, hoverSource) && portal.TargetFound()
                : dungeon != null
                    && ReferenceEquals(dungeon, hoverSource)
                    && dungeon.m_targetPoint != null;

        if (
            player.IsDead()
            || !currentTarget
            || !policy.IsTransitionEnabled(transitionKind)
            || !Branomex.Shared.Input.ShortcutInputWorkGate.ShouldDiscoverTransport(
                true,
                true,
                true,
                policy.IsTransitionEnabled(transitionKind),
                currentTarget,
                true
            )
            || BoatShortcutInput.IsUiBlocking()
        )
        {
            HoverAvailability.Clear();
            return baseText;
        }

        var context = new BoatHoverContextKey(
            player,
            ZNet.instance,
            hoverSource,
            transitionKind,
            policy
        );
        // Cached per context; on a miss the nearest-boat scan runs and its answer is stored at the
        // current time.
        if (!HoverAvailability.TryGet(context, Time.time, out var hasBoatNearby))
        {
            hasBoatNearby = TryGetNearestBoat(player, policy, out _);
            HoverAvailability.Store(context, Time.time, hasBoatNearby);
        }

        if (!hasBoatNearby)
            return baseText;

        // Localizes the hotkey tokens when localization is available and leaves them unchanged
        // when it is not.
        var displayedHotkey = Branomex.Shared.Unity.ShortcutHoverText.Format(
            TeleportBoatsPlugin.TeleportBoatHotkey,
            token => Localization.instance != null ? Localization.instance.Localize(token) : token
        );
        var question =
            Localization.instance != null
                ? Localization.instance.Localize("$tboat_hover_teleport_boat")
                : "Teleport with nearest boat";

        // Adds the hint as a new line under the game's own hover text, with the hotkey shown in
        // yellow bold.
        return $"{baseText}\n[<color=yellow><b>{displayedHotkey}</b></color>] {question}";
    }

    /// <summary>
    /// Re-checks a shortcut press against the same rules as the hint: a living player, the feature
    /// on, no UI in the way, the transition allowed, an empty boat within the search radius, and
    /// the player still hovering this exact portal or teleport. It assumes Policy is set.
    /// </summary>
    public static bool IsCurrentShortcutTarget(
        Player? player,
        Ship? boat,
        TeleportWorld? portal = null,
        Teleport? dungeon = null,
        BoatTransitionKind transition = BoatTransitionKind.Portal
    )
    {
        if (
            player == null
            || boat == null
            || player.IsDead()
            || !TeleportBoatsPlugin.IsEnabled
            || !TeleportBoatsPlugin.IsHotkeyConfigured
            || BoatShortcutInput.IsUiBlocking()
            || !TeleportBoatsPlugin.Policy!.IsTransitionEnabled(transition)
            || HasPlayersAboard(boat)
            || (boat.transform.position - player.transform.position).sqrMagnitude
                > TeleportBoatsPlugin.Policy.SearchRadius * TeleportBoatsPlugin.Policy.SearchRadius
        )
        {
            return false;
        }

        var hovering = player.m_hovering;
        if (transition == BoatTransitionKind.Portal)
        {
            return portal != null
                && portal.TargetFound()
                && hovering != null
                && ReferenceEquals(hovering.GetComponentInParent<TeleportWorld>(), portal);
        }

        return dungeon != null
            && dungeon.m_targetPoint != null
            && hovering != null
            && ReferenceEquals(hovering.GetComponentInParent<Teleport>(), dungeon);
    }

    /// <summary>
    /// A missing zone system or random-event system counts as "not set" for every input of the
    /// block decision.
    /// </summary>
    public static bool IsWorldTeleportBlocked()
    {
        var zoneSystem = ZoneSystem.instance;
        var randomEvents = RandEventSystem.instance;
        return BoatWorldGate.ShouldBlock(
            zoneSystem != null && zoneSystem.GetGlobalKey("noportals"),
            zoneSystem != null && zoneSystem.GetGlobalKey("nobossportals"),
            randomEvents != null && randomEvents.GetBossEvent() != null
        );
    }

    /// <summary>
    /// A boat with no container, or with a null inventory, counts as teleportable; only an
    /// inventory that reports false blocks it.
    /// </summary>
    public static bool BoatIsTeleportable(Ship boat, bool allowAllItems)
    {
        var container = boat.GetComponentInChildren<Container>();
        return container is null
            || container.m_inventory?.IsTeleportable(allowAllItems) != false;
    }

    /// <summary>
    /// Uses the same water rule as placement, taken at the position's own height.
    /// </summary>
    public static bool HasWaterAt(Vector3 position) =>
        TryGetWaterSurfaceHeight(position, MaximumWaterSurfaceHeightDifference, out _);

    private static bool TryGetWaterSurfaceHeight(
        Vector3 position,
        float maxVerticalDistance,
        out float surface
    ) => TryGetWaterSurfaceHeight(position, maxVerticalDistance, out surface, out _);

    /// <summary>
    /// Returns the first water volume whose surface is usable here. A volume must cover the
    /// position's X/Z bounds, give a finite surface, and pass the decision rule. On failure the
    /// surface falls back to position.y and the reason is reported.
    /// </summary>
    private static bool TryGetWaterSurfaceHeight(
        Vector3 position,
        float maxVerticalDistance,
        out float surface,
        out WaterRejection rejection
    )
    {
        var zoneSystem = ZoneSystem.instance;

        if (zoneSystem == null || !zoneSystem.GetGroundHeight(position, out var groundHeight))
        {
            surface = position.y;
            rejection = WaterRejection.NoGround;
            return false;
        }

        // Remains NoVolume when no volume's collider covers this X/Z.
        rejection = WaterRejection.NoVolume;
        foreach (var volume in WaterVolume.Instances)
        {
            if (volume == null)
                continue;

            var collider =
                volume.GetComponent<Collider>()
                ?? volume.GetComponentInChildren<Collider>()
                ?? volume.GetComponentInParent<Collider>();

            if (collider == null)
                continue;

            var bounds = collider.bounds;

            if (
                position.x < bounds.min.x
                || position.x > bounds.max.x
                || position.z < bounds.min.z
                || position.z > bounds.max.z
            )
            {
                continue;
            }

            var candidateSurface = volume.GetWaterSurface(position, Time.time);
            if (float.IsNaN(candidateSurface) || float.IsInfinity(candidateSurface))
            {
                rejection = WaterRejection.InvalidSurface;
                continue;
            }

            // Probes just below the surface and requires the collider's closest point to be within
            // 0.25 of the probe (0.0625 is 0.25 squared), so the surface must lie over the
            // volume's actual collider.
            var probe = new Vector3(position.x, candidateSurface - WaterClearance, position.z);
            var insideCollider = (collider.ClosestPoint(probe) - probe).sqrMagnitude <= 0.0625f;
            // These reasons are for diagnostics only. For example, with ground at 10 and surface
            // at 10.2, 10.2 ≤ 10.25 gives GroundTooHigh. Whether the surface is used is decided by
            // IsUsable below.
            if (!insideCollider)
                rejection = WaterRejection.OutsideCollider;
            else if (candidateSurface <= groundHeight + WaterClearance)
                rejection = WaterRejection.GroundTooHigh;
            else if (Mathf.Abs(candidateSurface - position.y) > maxVerticalDistance)
                rejection = WaterRejection.SurfaceTooFar;

            if (
                BoatWaterSurfaceDecision.IsUsable(
                    candidateSurface,
                    groundHeight,
                    position.y,
                    maxVerticalDistance,
                    WaterClearance,
                    insideCollider
                )
            )
            {
                surface = candidateSurface;
                rejection = WaterRejection.None;
                return true;
            }
        }

        surface = position.y;
        return false;
    }

    /// <summary>
    /// Acts only while a pending attempt exists and its lifecycle has not yet recorded a native
    /// start, so results arriving after that are ignored. A failed native teleport finishes the
    /// attempt straight away.
    /// </summary>
    public static void RecordNativeResult(
        Player player,
        Vector3 nativeTarget,
        Quaternion nativeRotation,
        bool nativeSucceeded
    )
    {
        if (_pendingTransport is not
            {
                Lifecycle.NativeStarted: false
            } pending)
        {
            return;
        }

        pending.NativeTarget = nativeTarget;
        pending.NativeRotation = nativeRotation;
        pending.NativeResultAt = Time.time;
        pending.Lifecycle.RecordNativeResult(nativeSucceeded, Time.time);

        if (!nativeSucceeded)
            FinishPending("native-failed", player);
    }

    /// <summary>
    /// Polled after a native teleport. The checks run in a fixed order: abort when disabled, dead
    /// or blocked by policy, then timeout, then the follow-up observation, and only then
    /// completion. Observation is checked before completion so an attempt that is already written
    /// goes to observation.
    /// </summary>
    public static void UpdateAfterNativeArrival(Player player)
    {
        if (_pendingTransport == null)
            return;

        if (
            !TeleportBoatsPlugin.IsEnabled
            || player.IsDead()
            || !TeleportBoatsPlugin.Policy!.IsTransitionEnabled(
                _pendingTransport.Attempt.Transition
            )
        )
        {
            FinishPending("disabled-or-dead-or-policy", player);
            return;
        }

        if (_pendingTransport.Lifecycle.ShouldExpire(Time.time, ArrivalTimeoutSeconds))
        {
            FinishPending("arrival-timeout", player);
            return;
        }

        if (_pendingTransport.Lifecycle.ShouldObserve(Time.time))
        {
            ObserveAndFinish(_pendingTransport, player);
            return;
        }

        // Completion waits for the player to stop teleporting and for the scene area around them
        // to be ready.
        var arrivalComplete = !player.IsTeleporting();
        var areaReady =
            ZNetScene.instance != null
            && ZNetScene.instance.IsAreaReady(player.transform.position);

        // TryBeginCompletion lets completion start only once, even though this method is polled
        // repeatedly.
        if (
            !_pendingTransport.Lifecycle.CanComplete(arrivalComplete, areaReady)
            || !_pendingTransport.Lifecycle.TryBeginCompletion()
        )
        {
            return;
        }

        CompleteAfterArrival(_pendingTransport, player);
    }

    /// <summary>
    /// Places the boat at the destination. It records the arrival, searches for a landing, settles
    /// who may write, moves the boat if owned, then either waits for observation or finishes with a
    /// leave-behind reason.
    /// </summary>
    private static void CompleteAfterArrival(PendingBoatTransport pending, Player player)
    {
        // The player's facing on arrival becomes the search heading.
        var arrivalYaw = player.transform.eulerAngles.y;
        pending.Arrival = player.transform.position;
        pending.ArrivalAt = Time.time;
        LogVisibilityCheckpoint(pending, "native-arrival", player);
        var liveBoat = ResolveBoat(pending);
        // Uses the snapshot from the source when there is one; otherwise it measures the live boat
        // if that can be found.
        var placementSnapshot =
            pending.PlacementSnapshot
            ?? (liveBoat == null ? null : CapturePlacementSnapshot(liveBoat));
        pending.SourceWaterlineOffset = placementSnapshot?.SourceWaterlineOffset;
        var found = TryFindWaterLanding(
            placementSnapshot,
            liveBoat,
            player,
            player.transform.position,
            arrivalYaw,
            TeleportBoatsPlugin.Policy!.ForwardOffset,
            TeleportBoatsPlugin.Policy.PlacementRadius,
            out var landing,
            out var landingRotation,
            out var placementOutcome,
            out var foundWater,
            out var tries,
            out var anchorCount,
            out var anchorSource,
            out var placementProbe
        );
        pending.PlacementTries = tries;
        pending.PlacementProbe = placementProbe;
        pending.BoardingAnchorCount = anchorCount;
        pending.BoardingAnchorSource = anchorSource;
        pending.ArrivalYaw = arrivalYaw;
        pending.LandingYaw = landingRotation.eulerAngles.y;
        pending.Landing = found ? landing : null;
        // Stores the water surface under the landing by removing the waterline offset from the
        // landing height.
        pending.LandingWaterSurface = found
            ? landing.y - (pending.SourceWaterlineOffset ?? 0f)
            : null;
        pending.HasWater = foundWater;
        // With no live instance, the boat's record is looked up by id; otherwise the live view's
        // record is used.
        var sourceRecord =
            liveBoat == null
                ? ZDOMan.instance?.GetZDO(pending.BoatId)
                : liveBoat.m_nview?.GetZDO();
        var sourceOwnedAtWrite = false;
        if (found && liveBoat != null && liveBoat.m_nview != null && liveBoat.m_nview.IsValid())
        {
            // Reacquire ownership for every attempt.
            liveBoat.m_nview.ClaimOwnership();
            sourceOwnedAtWrite = liveBoat.m_nview.IsOwner();
        }
        else if (found && sourceRecord != null)
        {
            // No live boat is a valid detached/root-only state; its ZDO lease is
            // the only write authority.
            sourceOwnedAtWrite = sourceRecord.IsOwner();
        }
        pending.ArrivalOwnership = sourceOwnedAtWrite;
        // Chooses how to move the boat from whether a live boat and a record exist, whether the
        // record is owned now, and whether the boat was and still is empty.
        var action = BoatArrivalDecision.Select(
            liveBoat != null,
            sourceRecord != null,
            sourceOwnedAtWrite,
            pending.SourceUnoccupied,
            liveBoat != null && !HasPlayersAboard(liveBoat)
        );
        pending.MovePath = found ? action.ToString() : placementOutcome;
        pending.Completion = pending.Attempt.Complete(
            true,
            true,
            found,
            action != BoatArrivalAction.Skip
        );

        // The boat is written only when completion wants the move and the record is owned at this
        // moment.
        if (
            pending.Completion.Value.ShouldMoveBoat
            && sourceRecord is { } arrivalRecord
            && arrivalRecord.IsOwner()
        )
        {
            pending.MovedTo = MoveBoat(liveBoat, arrivalRecord, landing, landingRotation);
            pending.BoatWriteAt = Time.time;
            LogVisibilityCheckpoint(pending, "boat-write", player);
            pending.WrittenZdo = arrivalRecord.GetPosition();
            pending.WrittenTransform =
                liveBoat == null ? null : liveBoat.transform.position;
            // Reads back the written ZDO and transform; each must be within 0.1 of the target.
            pending.WriteVerified =
                Vector3.Distance(pending.WrittenZdo!.Value, pending.MovedTo.Value) < 0.1f
                && (liveBoat == null
                    || Vector3.Distance(pending.WrittenTransform!.Value, pending.MovedTo.Value)
                        < 0.1f);
        }

        // A verified write waits for the follow-up observation instead of finishing now.
        if (pending.MovedTo.HasValue && pending.WriteVerified)
        {
            pending.Lifecycle.AwaitObservation(Time.time, ObservationDelaySeconds);
            return;
        }

        // Every path that reaches this point leaves the boat behind, with the reason based on
        // placement, record presence, ownership, occupancy and whether the write was verified.
        pending.LeaveBehindReason = BoatLeaveBehindReasonPolicy.Select(
            found ? "arrival" : placementOutcome,
            sourceRecord == null,
            sourceRecord != null && !sourceOwnedAtWrite,
            !pending.SourceUnoccupied || (liveBoat != null && HasPlayersAboard(liveBoat)),
            pending.Completion.Value.ShouldMoveBoat && !pending.WriteVerified
        );
        // The outcome string becomes "write-unverified-or-occupied" when a move was wanted but did
        // not verify; otherwise it is the completion outcome, or the placement outcome when no
        // landing was found.
        FinishPending(
            pending.Completion.Value.ShouldMoveBoat
                ? "write-unverified-or-occupied"
                : found
                ? pending.Completion.Value.Outcome.ToString()
                : placementOutcome,
            player
        );
    }

    /// <summary>
    /// Measures the hull, finds boarding anchors, and finds the source waterline offset. Returns
    /// null when the hull bounds or the snapshot cannot be built. The waterline offset is null when
    /// the boat is not over usable water.
    /// </summary>
    private static BoatPlacementSnapshot? CapturePlacementSnapshot(Ship boat)
    {
        if (
            !TryGetHullBounds(
                boat,
                out var halfWidth,
                out var halfLength,
                out var halfHeight,
                out var hullCenterY,
                out _
            )
        )
        {
            return null;
        }

        var boardingAnchors = GetBoardingAnchors(boat, out var anchorSource);
        float? sourceWaterlineOffset =
            TryGetWaterSurfaceHeight(
                boat.transform.position,
                MaximumWaterSurfaceHeightDifference,
                out var sourceWaterSurface
            )
                ? BoatPlacementSearch.GetSourceWaterlineOffset(
                    boat.transform.position.y,
                    sourceWaterSurface,
                    hullCenterY,
                    halfHeight
                )
                : null;
        return BoatPlacementSnapshot.TryCreate(
            halfWidth,
            halfLength,
            halfHeight,
            hullCenterY,
            boardingAnchors,
            anchorSource,
            out var snapshot,
            sourceWaterlineOffset
        )
            ? snapshot
            : null;
    }

    /// <summary>
    /// Searches for a landing in two stages. First come preferred poses straight along the arrival
    /// heading, at a distance set by each yaw's hull extent and sorted by closeness to the boarding
    /// ladders. Then come near and far ring points, forward before side, with capped yaw turns per
    /// point and a shared budget. On failure it returns a fallback pose and an outcome string.
    /// </summary>
    private static bool TryFindWaterLanding(
        BoatPlacementSnapshot? placementSnapshot,
        Ship? liveBoat,
        Player player,
        Vector3 arrival,
        float yaw,
        float forwardOffset,
        float radius,
        out Vector3 landing,
        out Quaternion landingRotation,
        out string placementOutcome,
        out bool foundCenterWater,
        out int placementTries,
        out int boardingAnchorCount,
        out string boardingAnchorSource,
        out BoatPlacementProbe placementProbe
    )
    {
        placementTries = 0;
        placementProbe = new BoatPlacementProbe();
        boardingAnchorCount = 0;
        boardingAnchorSource = "none";

        // Fail closed without allocating destination candidates or scanning inactive
        // boat geometry when the immutable pre-native snapshot is unavailable.
        if (placementSnapshot == null)
        {
            // Fallback pose without geometry: the forward offset straight along the arrival
            // heading.
            landing = arrival + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * forwardOffset;
            landingRotation = Quaternion.Euler(0f, yaw, 0f);
            placementOutcome = "hull-geometry-unavailable";
            foundCenterWater = false;
            return false;
        }

        var halfWidth = placementSnapshot.HalfWidth;
        var halfLength = placementSnapshot.HalfLength;
        var halfHeight = placementSnapshot.HalfHeight;
        var hullCenterY = placementSnapshot.HullCenterY;
        var sourceWaterlineOffset = placementSnapshot.SourceWaterlineOffset;
        // The moving boat's own colliders are skipped by the overlap test so its old hull cannot
        // block its new pose.
        var sourceHullColliders = liveBoat != null
            ? new HashSet<Collider>(liveBoat.GetComponentsInChildren<Collider>())
            : [];

        foundCenterWater = false;
        var foundObstacle = false;
        var foundBoatObstacle = false;
        var otherBoatFootprints = new List<(
            Ship Boat,
            BoatPlacementPoint Position,
            float Yaw,
            float HalfWidth,
            float HalfLength
        )>();

        // Footprints of every other boat with measurable hull bounds are gathered once and reused
        // for every pose.
        foreach (var otherBoat in FindBoats())
        {
            if (
                otherBoat == null
                || otherBoat == liveBoat
                || !TryGetHullBounds(
                    otherBoat,
                    out var otherHalfWidth,
                    out var otherHalfLength,
                    out _,
                    out _,
                    out _
                )
            )
            {
                continue;
            }

            otherBoatFootprints.Add(
                (
                    otherBoat,
                    new BoatPlacementPoint(
                        otherBoat.transform.position.x,
                        otherBoat.transform.position.z
                    ),
                    otherBoat.transform.eulerAngles.y,
                    otherHalfWidth,
                    otherHalfLength
                )
            );
        }

        // Pushes current transforms into the physics scene so the overlap queries below see
        // positions as they are after the teleport.
        Physics.SyncTransforms();
        var boardingAnchors = placementSnapshot.BoardingAnchors;
        boardingAnchorSource = placementSnapshot.BoardingAnchorSource;
        boardingAnchorCount = boardingAnchors.Count;
        // The first non-trigger collider on the player gives their projected size. Without one the
        // projected size is computed from zero extents.
        var playerCollider = player.GetComponents<Collider>().FirstOrDefault(collider =>
            collider != null && !collider.isTrigger
        );
        var projectedRadius = playerCollider == null
            ? BoatPlacementSearch.GetPlayerProjectedHalfExtent(0f, 0f, yaw)
            : BoatPlacementSearch.GetPlayerProjectedHalfExtent(
                playerCollider.bounds.extents.x,
                playerCollider.bounds.extents.z,
                yaw
            );
        var forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        var headingYaw = yaw;
        // A point ahead of the player, at least 1 unit out. For example, a forward offset of 0.3
        // becomes 1. Yaw candidates are ordered relative to it.
        var heading = new BoatPlacementPoint(
            arrival.x + forward.x * Mathf.Max(1f, forwardOffset),
            arrival.z + forward.z * Mathf.Max(1f, forwardOffset)
        );
        List<(
            BoatPlacementPoint Point,
            float CandidateYaw,
            float CenterDistance,
            double LadderDistance,
            int SearchOrder
        )> preferredLandingPoses = [];
        var preferredLandingOrder = 0;

        // Generate rotated centers only from the hull center and player radius.
        // Never apply a radial shift afterwards: an off-axis point rotates
        // around the player/portal and moves a fixed distance nearer or farther.
        foreach (
            var candidateYaw in BoatPlacementSearch
                .CandidateYawsForLadders(
                    arrival.x,
                    arrival.z,
                    heading,
                    headingYaw,
                    boardingAnchors
                )
                .Take(MaximumPreferredLandingTurns)
        )
        {
            // Hull half extent projected along the arrival heading for this yaw; a turned hull
            // needs a different clearance from the player.
            var hullRadiusAtYaw = BoatPlacementSearch.GetProjectedHullHalfExtent(
                halfWidth,
                halfLength,
                candidateYaw,
                yaw
            );
            var centerDistance = BoatPlacementSearch.GetPreferredCenterDistance(
                forwardOffset,
                hullRadiusAtYaw,
                projectedRadius
            );

            // A yaw whose needed clearance lies beyond the placement radius is dropped.
            if (centerDistance > radius)
                continue;

            var offsetPoint = new BoatPlacementPoint(
                arrival.x + forward.x * centerDistance,
                arrival.z + forward.z * centerDistance
            );
            // With no anchors, the current list length is used, which keeps poses in the order
            // they were generated.
            var ladderDistance = boardingAnchors.Count == 0
                ? preferredLandingPoses.Count
                : BoatPlacementSearch.GetLadderDistanceSquared(
                    arrival.x,
                    arrival.z,
                    offsetPoint,
                    candidateYaw,
                    boardingAnchors
                );
            preferredLandingPoses.Add((
                offsetPoint,
                candidateYaw,
                centerDistance,
                ladderDistance,
                preferredLandingOrder++
            ));
        }

        // List.Sort is not stable, so SearchOrder breaks ties to keep generation order among equal
        // ladder distances.
        preferredLandingPoses.Sort((left, right) =>
        {
            var ladderDifference = left
                .LadderDistance
                .CompareTo(right.LadderDistance);
            return ladderDifference == 0
                ? left.SearchOrder.CompareTo(right.SearchOrder)
                : ladderDifference;
        });

        // At most 12 preferred poses, each counted as a try. This stage never checks the budget.
        foreach (var pose in preferredLandingPoses)
        {
            placementTries++;
            if (
                IsClearWaterPose(
                    pose.Point,
                    pose.CandidateYaw,
                    arrival,
                    halfWidth,
                    halfHeight,
                    halfLength,
                    hullCenterY,
                    sourceWaterlineOffset,
                    sourceHullColliders,
                    liveBoat,
                    otherBoatFootprints,
                    placementProbe,
                    ref foundCenterWater,
                    ref foundObstacle,
                    ref foundBoatObstacle,
                    out var waterSurface
                )
            )
            {
                landing = new Vector3(
                    pose.Point.X,
                    BoatPlacementSearch.GetLandingRootHeight(waterSurface, sourceWaterlineOffset),
                    pose.Point.Z
                );
                landingRotation = Quaternion.Euler(0f, pose.CandidateYaw, 0f);
                placementOutcome = "clear-water-landing";
                return true;
            }
        }

        // If every native turn is invalid, retain the nearest-angle ring search.
        // Its first distance is the smallest attempted preferred distance,
        // preserving closeness without hiding every valid landing behind
        // the unavailable native heading.
        var preferredDistance = preferredLandingPoses.Count == 0
            ? forwardOffset
            : preferredLandingPoses.Min(pose => pose.CenterDistance);
        var budgetExhausted = false;
        if (preferredDistance <= radius)
        {
            // Example: radius 40 with preferred 6 gives a near distance of 20; with radius 15 it
            // is clamped to 15.
            var nearDistance = Mathf.Min(
                radius,
                Mathf.Max(preferredDistance, NearLandingSearchDistance)
            );
            // Forward candidates from the preferred distance out to the near distance, 2 units
            // apart.
            IEnumerable<(BoatPlacementPoint Point, bool WideFan)> forwardCandidates =
                BoatPlacementSearch.Candidates(
                    arrival.x,
                    arrival.z,
                    yaw,
                    preferredDistance,
                    nearDistance - preferredDistance,
                    2f
                )
                .Select(point => (point, false));
            if (radius > nearDistance)
            {
                // Example: radius 40 and near 20 give a step of 20/8 = 2.5; radius 25 gives 5/8,
                // raised to the minimum of 2.
                var farStep = Mathf.Max(2f, (radius - nearDistance) / 8f);
                forwardCandidates = forwardCandidates.Concat(
                    BoatPlacementSearch.Candidates(
                        arrival.x,
                        arrival.z,
                        yaw,
                        nearDistance,
                        radius - nearDistance,
                        farStep
                    )
                    // Candidates begins with its heading. Those headings are
                    // already covered by explicit prioritized ladder turns.
                    .Skip(1)
                    .Select(point => (point, false))
                );
            }
            // Side candidates come after every forward one and are flagged so the probe can count
            // them.
            var candidates = forwardCandidates.Concat(
                BoatPlacementSearch.SideCandidates(
                    arrival.x,
                    arrival.z,
                    yaw,
                    preferredDistance,
                    nearDistance,
                    2f
                )
                .Select(point => (point, true))
            );
            if (radius > nearDistance)
            {
                // Far side rings are spaced the same way as the far forward rings, never less than
                // 2 apart.
                var sideStep = Mathf.Max(2f, (radius - nearDistance) / 8f);
                candidates = candidates.Concat(
                    BoatPlacementSearch.SideCandidates(
                        arrival.x,
                        arrival.z,
                        yaw,
                        nearDistance,
                        radius,
                        sideStep
                    )
                    // The generator includes the nearest lateral ring, already
                    // scanned by the extensive near sweep and prioritized ladders.
                    .Skip(4)
                    .Select(point => (point, true))
                );
            }

            // Points within the near distance, with a 0.001 tolerance, get up to 8 yaw turns;
            // points farther out get up to 4.
            foreach (var (point, wideFan) in candidates)
            {
                var distance = Vector2.Distance(
                    new Vector2(arrival.x, arrival.z),
                    new Vector2(point.X, point.Z)
                );
                var maximumTurnsForPoint = distance <= nearDistance + 0.001f
                    ? MaximumNearLandingTurnsPerPoint
                    : MaximumFarLandingTurnsPerPoint;

                foreach (
                    var candidateYaw in BoatPlacementSearch
                        .CandidateYawsForLadders(
                            arrival.x,
                            arrival.z,
                            point,
                            headingYaw,
                            boardingAnchors
                        )
                        .Take(maximumTurnsForPoint)
                )
                {
                    var hullRadiusAtYaw = BoatPlacementSearch.GetProjectedHullHalfExtent(
                        halfWidth,
                        halfLength,
                        candidateYaw,
                        yaw
                    );
                    var centerDistance = BoatPlacementSearch.GetPreferredCenterDistance(
                        forwardOffset,
                        hullRadiusAtYaw,
                        projectedRadius
                    );
                    // Skips a yaw when the point is closer than that yaw's hull needs, or when it
                    // repeats a preferred pose already tried (same X, Z and yaw within 0.001).
                    if (
                        distance + 0.001f < centerDistance
                        || preferredLandingPoses.Any(pose =>
                            Mathf.Abs(pose.Point.X - point.X) < 0.001f
                            && Mathf.Abs(pose.Point.Z - point.Z) < 0.001f
                            && Mathf.Abs(pose.CandidateYaw - candidateYaw) < 0.001f
                        )
                    )
                    {
                        continue;
                    }

                    // The budget is checked before counting, and it includes the preferred tries.
                    // Reaching it ends the whole ring search.
                    if (placementTries >= MaximumLandingPoseChecks)
                    {
                        budgetExhausted = true;
                        break;
                    }

                    placementTries++;
                    if (wideFan)
                        placementProbe.WideFanTries++;

                    if (
                        IsClearWaterPose(
                            point,
                            candidateYaw,
                            arrival,
                            halfWidth,
                            halfHeight,
                            halfLength,
                            hullCenterY,
                            sourceWaterlineOffset,
                            sourceHullColliders,
                            liveBoat,
                            otherBoatFootprints,
                            placementProbe,
                            ref foundCenterWater,
                            ref foundObstacle,
                            ref foundBoatObstacle,
                            out var waterSurface
                        )
                    )
                    {
                        landing = new Vector3(
                            point.X,
                            BoatPlacementSearch.GetLandingRootHeight(waterSurface,
                                sourceWaterlineOffset
                            ),
                            point.Z
                        );
                        landingRotation = Quaternion.Euler(0f, candidateYaw, 0f);
                        placementOutcome = "clear-water-landing";
                        return true;
                    }
                }

                if (budgetExhausted)
                    break;
            }
        }

        // Fallback pose straight ahead at the forward offset, capped at the radius.
        landing = arrival + forward * Mathf.Min(radius, forwardOffset);
        landingRotation = Quaternion.Euler(0f, yaw, 0f);
        // Outcome priority: budget exhausted, then nothing tried, then blocked by a boat, then
        // blocked by something else, and otherwise no water found.
        placementOutcome = budgetExhausted
            ? "placement-budget-exhausted"
            : placementTries == 0
                ? "outside-placement-radius"
                : foundBoatObstacle
                    ? "boat-obstructed-landing"
                : foundObstacle
                    ? "obstructed-landing"
                    : "no-water";
        return false;
    }

    /// <summary>
    /// Anchor sources are tried in order: active Ladder components, then active transforms whose
    /// names contain "ladder" or "stair", then a Raft's rudder. The first source that gives any
    /// anchor wins; otherwise the list is empty and reported as "generic-fallback".
    /// </summary>
    private static List<BoatPlacementPoint> GetBoardingAnchors(
        Ship ship,
        out string source
    )
    {
        var anchors = new List<BoatPlacementPoint>();

        foreach (var ladder in ship.GetComponentsInChildren<Ladder>(true))
        {
            if (ladder != null && ladder.gameObject.activeInHierarchy)
                AddBoardingAnchor(ship, ladder.transform, anchors);
        }

        if (anchors.Count > 0)
        {
            source = "ladder-component";
            return anchors;
        }

        foreach (var transform in ship.GetComponentsInChildren<Transform>(true))
        {
            if (transform == null
                || transform == ship.transform
                || !transform.gameObject.activeInHierarchy)
            {
                continue;
            }

            var name = transform.name;
            if (
                name.IndexOf("ladder", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("stair", StringComparison.OrdinalIgnoreCase) >= 0
            )
            {
                AddBoardingAnchor(ship, transform, anchors);
            }
        }

        if (anchors.Count > 0)
        {
            source = "named-transform";
            return anchors;
        }

        if (
            string.Equals(PrefabName(ship), "Raft", StringComparison.OrdinalIgnoreCase)
            && ship.m_rudderObject != null
        )
        {
            AddBoardingAnchor(ship, ship.m_rudderObject.transform, anchors);
            if (anchors.Count > 0)
            {
                source = "raft-rudder";
                return anchors;
            }
        }

        source = "generic-fallback";
        return anchors;
    }

    /// <summary>
    /// Stores an anchor as ship-local X/Z. Non-finite points, points within 0.25 of the ship
    /// origin, and points within 0.25 of an existing anchor are skipped (0.0625 is 0.25 squared).
    /// </summary>
    private static void AddBoardingAnchor(
        Ship ship,
        Transform anchor,
        List<BoatPlacementPoint> anchors
    )
    {
        var localPosition = ship.transform.InverseTransformPoint(anchor.position);
        if (float.IsNaN(localPosition.x)
            || float.IsInfinity(localPosition.x)
            || float.IsNaN(localPosition.z)
            || float.IsInfinity(localPosition.z)
            || localPosition.x * localPosition.x + localPosition.z * localPosition.z
                < 0.0625f)
        {
            return;
        }

        foreach (var existing in anchors)
        {
            var deltaX = existing.X - localPosition.x;
            var deltaZ = existing.Z - localPosition.z;
            if (deltaX * deltaX + deltaZ * deltaZ < 0.0625f)
                return;
        }

        anchors.Add(new BoatPlacementPoint(localPosition.x, localPosition.z));
    }

    /// <summary>
    /// Checks one pose in three steps: water at the point, measured from the arrival height; no
    /// other boat footprint too close; and a clear hull overlap box. The water surface found here
    /// is handed back for the landing height.
    /// </summary>
    private static bool IsClearWaterPose(
        BoatPlacementPoint point,
        float candidateYaw,
        Vector3 arrival,
        float halfWidth,
        float halfHeight,
        float halfLength,
        float hullCenterY,
        float? sourceWaterlineOffset,
        HashSet<Collider> ignoredColliders,
        Ship? liveBoat,
        List<(
            Ship Boat,
            BoatPlacementPoint Position,
            float Yaw,
            float HalfWidth,
            float HalfLength
        )> otherBoatFootprints,
        BoatPlacementProbe placementProbe,
        ref bool foundCenterWater,
        ref bool foundObstacle,
        ref bool foundBoatObstacle,
        out float waterSurface
    )
    {
        // The heading position has already been chosen by the caller. This
        // pose-only check preserves height and avoids radial ring drift.
        if (
            !TryGetWaterSurfaceHeight(
                new Vector3(point.X, arrival.y, point.Z),
                MaximumWaterSurfaceHeightDifference,
                out waterSurface,
                out var waterRejection
            )
        )
        {
            placementProbe.RecordWaterRejection(waterRejection);
            return false;
        }

        // Accept only live water at the candidate's own pose; nearby water
        // alone must never place a potentially tight ship hull in open sea.
        foundCenterWater = true;

        // Generated and placed hulls can overlap; reject such a pose before
        // a centre overlap could select it as clear water.
        foreach (var otherFootprint in otherBoatFootprints)
        {
            var otherBoat = otherFootprint.Boat;
            if (
                BoatPlacementSearch.FootprintsOverlapOrTooClose(
                    point.X,
                    point.Z,
                    halfWidth,
                    halfLength,
                    candidateYaw,
                    otherFootprint.Position.X,
                    otherFootprint.Position.Z,
                    otherFootprint.HalfWidth,
                    otherFootprint.HalfLength,
                    otherFootprint.Yaw,
                    WaterClearance
                )
            )
            {
                foundBoatObstacle = true;
                placementProbe.BoatFootprint++;
                placementProbe.RecordFirstBlocker(
                    "boat-footprint",
                    PrefabName(otherBoat),
                    otherBoat.transform.position,
                    point,
                    waterSurface,
                    candidateYaw
                );
                return false;
            }
        }

        if (
            IsHullClearAt(
                point,
                waterSurface,
                candidateYaw,
                halfWidth,
                halfHeight,
                halfLength,
                hullCenterY,
                sourceWaterlineOffset,
                ignoredColliders,
                liveBoat,
                placementProbe,
                ref foundBoatObstacle
            )
        )
        {
            return true;
        }

        // Any failed hull check counts as a general obstacle; IsHullClearAt has already flagged a
        // boat obstacle when one caused it.
        foundObstacle = true;
        return false;
    }

    /// <summary>
    /// Builds a box around the hull's vertical band relative to the waterline and tests it against
    /// every layer, triggers included. Example: hullCenterY 1 with offset 0.5 puts the hull centre
    /// 1.5 above the water; with halfHeight 1 the top is max(2.5, 0.5) = 2.5.
    /// </summary>
    private static bool IsHullClearAt(
        BoatPlacementPoint point,
        float waterSurface,
        float yaw,
        float halfWidth,
        float halfHeight,
        float halfLength,
        float hullCenterY,
        float? sourceWaterlineOffset,
        HashSet<Collider> ignoredColliders,
        Ship? liveBoat,
        BoatPlacementProbe placementProbe,
        ref bool foundBoatObstacle
    )
    {
        var hullCenterOffsetFromWaterline =
            hullCenterY + sourceWaterlineOffset.GetValueOrDefault();
        var hullClearanceBottom = BoatPlacementSearch.GetHullClearanceBottomRelativeToWaterline(
            hullCenterOffsetFromWaterline,
            halfHeight
        );
        var hullClearanceTop = Mathf.Max(hullCenterOffsetFromWaterline + halfHeight, 0.5f);
        var probeCenter = new Vector3(
            point.X,
            waterSurface + (hullClearanceBottom + hullClearanceTop) / 2f,
            point.Z
        );
        var extents = new Vector3(
            halfWidth + HullClearancePadding,
            (hullClearanceTop - hullClearanceBottom) / 2f,
            halfLength + HullClearancePadding
        );
        // Triggers are included so boat colliders are found even when they are triggers. Non-boat
        // triggers and water volumes are then ignored below.
        var hits = Physics.OverlapBox(
            probeCenter,
            extents,
            Quaternion.Euler(0f, yaw, 0f),
            ~0,
            QueryTriggerInteraction.Collide
        );

        foreach (var hit in hits)
        {
            if (hit == null || ignoredColliders.Contains(hit))
                continue;

            // Colliders belonging to the boat being moved never count as blockers.
            var hitBoat = hit.GetComponentInParent<Ship>();
            var isLiveBoat = hitBoat != null && ReferenceEquals(hitBoat, liveBoat);
            if (isLiveBoat)
                continue;

            if (hitBoat != null)
            {
                foundBoatObstacle = true;
                placementProbe.BoatCollider++;
                placementProbe.RecordFirstBlocker(
                    "boat-collider",
                    PrefabName(hitBoat),
                    hitBoat.transform.position,
                    point,
                    waterSurface,
                    yaw
                );
            }
            else if (!hit.isTrigger && hit.GetComponent<WaterVolume>() == null)
            {
                placementProbe.Solid++;
                placementProbe.RecordFirstBlocker(
                    "solid",
                    hit.name,
                    hit.bounds.center,
                    point,
                    waterSurface,
                    yaw
                );
            }

            // The first blocking hit ends the test, so only that hit is counted in the probe.
            if (hitBoat != null || (!hit.isTrigger && hit.GetComponent<WaterVolume>() == null))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Measures the hull in ship-local space from the eight corners of each non-trigger collider's
    /// bounds. Width and length use the largest distance from the root rather than from the centre,
    /// with floors of 0.5, 0.25 and 0.75. It fails on no colliders, an unsupported footprint, or a
    /// half height that is non-finite or above 32.
    /// </summary>
    private static bool TryGetHullBounds(
        Ship? ship,
        out float halfWidth,
        out float halfLength,
        out float halfHeight,
        out float centerY,
        out HashSet<Collider> ownColliders
    )
    {
        halfWidth = halfLength = halfHeight = centerY = 0f;
        ownColliders = [];
        if (ship == null)
            return false;

        var colliders = ship.GetComponentsInChildren<Collider>();
        var minX = float.PositiveInfinity;
        var maxX = float.NegativeInfinity;
        var minY = float.PositiveInfinity;
        var maxY = float.NegativeInfinity;
        var minZ = float.PositiveInfinity;
        var maxZ = float.NegativeInfinity;

        foreach (var collider in colliders)
        {
            if (collider == null || collider.isTrigger)
                continue;

            ownColliders.Add(collider);
            // Prefer Unity's local geometry. If that type changes, keep the
            // world bound instead of guessing from an empty scale or mesh.
            var hasLocalBounds = TryGetLocalColliderBounds(collider, out var b);
            if (!hasLocalBounds)
                b = collider.bounds;

            for (var xi = 0; xi <= 1; xi++)
                for (var yi = 0; yi <= 1; yi++)
                    for (var zi = 0; zi <= 1; zi++)
                    {
                        var corner = new Vector3(
                            xi == 0 ? b.min.x : b.max.x,
                            yi == 0 ? b.min.y : b.max.y,
                            zi == 0 ? b.min.z : b.max.z
                        );
                        var world = hasLocalBounds
                            ? collider.transform.TransformPoint(corner)
                            : corner;
                        var local = ship.transform.InverseTransformPoint(world);

                        minX = Mathf.Min(minX, local.x);
                        maxX = Mathf.Max(maxX, local.x);
                        minY = Mathf.Min(minY, local.y);
                        maxY = Mathf.Max(maxY, local.y);
                        minZ = Mathf.Min(minZ, local.z);
                        maxZ = Mathf.Max(maxZ, local.z);
                    }
        }

        if (ownColliders.Count == 0)
            return false;

        halfWidth = Mathf.Max(0.5f, Mathf.Max(Mathf.Abs(minX), Mathf.Abs(maxX)));
        halfHeight = Mathf.Max(0.25f, (maxY - minY) / 2f);
        centerY = (minY + maxY) / 2f;
        halfLength = Mathf.Max(0.75f, Mathf.Max(Mathf.Abs(minZ), Mathf.Abs(maxZ)));

        return BoatPlacementSearch.IsSupportedFootprint(halfWidth, halfLength)
            && !float.IsNaN(halfHeight)
            && !float.IsInfinity(halfHeight)
            && halfHeight <= 32f;
    }

    /// <summary>
    /// Local-space bounds for box, mesh, sphere and capsule colliders. Box sizes are made absolute.
    /// A capsule's long axis follows its direction: 0 is X, 1 is Y, anything else is Z. Its half
    /// span is never less than its radius.
    /// </summary>
    private static bool TryGetLocalColliderBounds(Collider collider, out Bounds bounds)
    {
        switch (collider)
        {
            case BoxCollider box:
                bounds = new Bounds(box.center, Abs(box.size));
                return true;

            case MeshCollider { sharedMesh: { } mesh }:
                bounds = mesh.bounds;
                return true;

            case SphereCollider sphere:
            {
                var diameter = Mathf.Abs(sphere.radius) * 2f;
                bounds = new Bounds(sphere.center, new Vector3(diameter, diameter, diameter));
                return true;
            }

            case CapsuleCollider capsule:
            {
                var radius = Mathf.Abs(capsule.radius);
                var halfSpan = Mathf.Max(
                    radius,
                    Mathf.Abs(capsule.height) / 2f
                );
                var halfSize = capsule.direction switch
                {
                    0 => new Vector3(halfSpan, radius, radius),
                    1 => new Vector3(radius, halfSpan, radius),
                    _ => new Vector3(radius, radius, halfSpan),
                };
                bounds = new Bounds(capsule.center, halfSize * 2f);
                return true;
            }

            default:
                bounds = default;
                return false;
        }
    }

    /// <summary>
    /// Flips negative components so a collider with a negative size still gives a valid bounds
    /// size.
    /// </summary>
    private static Vector3 Abs(Vector3 value) =>
        new(
            Mathf.Abs(value.x),
            Mathf.Abs(value.y),
            Mathf.Abs(value.z)
        );

    /// <summary>
    /// Runs once the observation delay has passed. It wakes the body if needed, logs a checkpoint,
    /// then counts the move as observed only when the record, and the live transform if there is
    /// one, is still within 0.5 of the write.
    /// </summary>
    private static void ObserveAndFinish(PendingBoatTransport pending, Player player)
    {
        var liveBoat = ResolveBoat(pending);
        var sourceRecord =
            liveBoat == null
                ? ZDOMan.instance?.GetZDO(pending.BoatId)
                : liveBoat.m_nview?.GetZDO();

        ObserveAndWakeOwnedBody(pending, liveBoat);

        LogVisibilityCheckpoint(
            pending,
            "follow-up-observation",
            player,
            liveBoat,
            sourceRecord
        );
        pending.ObservedTransform = liveBoat == null
            ? null
            : liveBoat.transform.position;
        pending.ObservedZdo = sourceRecord?.GetPosition();

        var observedMove = pending.MovedTo != null
            && pending.ObservedZdo != null
            && Vector3.Distance(pending.MovedTo.Value, pending.ObservedZdo.Value) < 0.5f
            && (
                pending.ObservedTransform == null
                || Vector3.Distance(
                    pending.MovedTo.Value,
                    pending.ObservedTransform.Value
                ) < 0.5f
            );

        FinishPending(
            observedMove
                ? liveBoat == null ? "owned-record-observed" : "live-observed"
                : "snapback-or-unobserved",
            player
        );
    }

    /// <summary>
    /// Applies only to a verified MoveOwnedRecord write with a live boat still within 1.5
    /// horizontally of the target (2.25 is 1.5 squared). It wakes a sleeping, non-kinematic body
    /// that this client owns, and records each fact it checks.
    /// </summary>
    private static void ObserveAndWakeOwnedBody(
        PendingBoatTransport pending,
        Ship? liveBoat
    )
    {
        if (
            !pending.WriteVerified
            || pending.MovePath != nameof(BoatArrivalAction.MoveOwnedRecord)
            || pending.MovedTo is not { } movedTo
            || liveBoat == null
        )
        {
            return;
        }

        var liveTransformPosition = liveBoat.transform.position;
        var deltaX = liveTransformPosition.x - movedTo.x;
        var deltaZ = liveTransformPosition.z - movedTo.z;
        // A delayed missed frame remains diagnostic only; never repair a boat
        // that has been displaced or has snapped back by a later owner.
        if (deltaX * deltaX + deltaZ * deltaZ > 2.25f)
            return;

        var body = liveBoat.m_body;
        var view = liveBoat.m_nview;
        var isRigidOwner = view != null && view.IsValid() && view.IsOwner();
        pending.FollowupBodyOwner = isRigidOwner;
        if (!isRigidOwner)
            return;

        var bodyPresent = body != null;
        pending.FollowupBodyPresent = bodyPresent;
        if (!bodyPresent)
            return;

        pending.FollowupBodyIsKinematic = body!.isKinematic;
        pending.FollowupBodyWasSleeping = body.IsSleeping();
        pending.FollowupWakeUpRequested = false;
        if (!body.isKinematic && pending.FollowupBodyWasSleeping.GetValueOrDefault())
        {
            // Keep the already-written transform and velocities; only wake
            // the sleeping body.
            body.WakeUp();
            pending.FollowupWakeUpRequested = true;
        }

        pending.FollowupBodyIsSleepingAfterWake = body.IsSleeping();
    }

    /// <summary>
    /// Logs where the boat and its record are compared with the write target. It resolves them when
    /// the caller did not pass them, and it stamps the last, follow-up and first-seen visibility
    /// flags.
    /// </summary>
    private static void LogVisibilityCheckpoint(
        PendingBoatTransport pending,
        string phase,
        Player player,
        Ship? liveBoat = null,
        ZDO? sourceRecord = null
    )
    {
        if (liveBoat == null)
            liveBoat = ResolveBoat(pending);
        sourceRecord ??= liveBoat == null
            ? ZDOMan.instance?.GetZDO(pending.BoatId)
            : liveBoat.m_nview?.GetZDO();
        pending.ObservationCount++;

        // Both flags stay false until a boat write has happened and a target exists.
        var destinationInstanceVisible = pending.BoatWriteAt.HasValue
            && pending.MovedTo is { } liveDestination
            && liveBoat != null
            && Vector3.Distance(
                liveBoat.transform.position,
                liveDestination
            ) <= DestinationVisibilityTolerance;
        var destinationZdoAtTarget = pending.BoatWriteAt.HasValue
            && pending.MovedTo is { } recordDestination
            && sourceRecord != null
            && Vector3.Distance(
                sourceRecord.GetPosition(),
                recordDestination
            ) <= DestinationVisibilityTolerance;

        pending.LastDestinationInstanceVisible = destinationInstanceVisible;
        pending.LastDestinationZdoAtTarget = destinationZdoAtTarget;
        if (phase == "follow-up-observation")
        {
            pending.DestinationInstanceVisibleAtFollowup = destinationInstanceVisible;
            pending.DestinationZdoAtTargetAtFollowup = destinationZdoAtTarget;
        }
        if (!pending.FirstDestinationInstanceVisibleAt.HasValue
            && destinationInstanceVisible)
        {
            pending.FirstDestinationInstanceVisibleAt = Time.time;
        }
        if (!pending.FirstDestinationZdoAtTargetAt.HasValue
            && destinationZdoAtTarget)
        {
            pending.FirstDestinationZdoAtTargetAt = Time.time;
        }

        TeleportBoatsPlugin.LogDiagnostic(
            BoatTransportDiagnostics.Checkpoint(
                pending,
                phase,
                player,
                liveBoat,
                sourceRecord
            )
        );
    }

    /// <summary>
    /// Runs only while an attempt is pending and its lifecycle allows the finish. The static record
    /// is cleared before logging, so later calls find nothing. The moved message needs a follow-up
    /// flag, and the left-behind message needs an arrival after a successful native teleport.
    /// </summary>
    private static void FinishPending(string outcome, Player? player)
    {
        if (_pendingTransport is not { } pending || !pending.Lifecycle.TryFinish())
            return;

        _pendingTransport = null;
        TeleportBoatsPlugin.LogDiagnostic(
            BoatTransportDiagnostics.Summary(
                pending,
                outcome,
                player
            )
        );

        if (
            pending.WriteVerified
            && pending.MovedTo != null
            && (
                pending.DestinationInstanceVisibleAtFollowup == true
                || pending.DestinationZdoAtTargetAtFollowup == true
            )
        )
        {
            ShowMovedMessage(player);
            TeleportBoatsPlugin.LogBoatDestination(
                BoatTransportDiagnostics.BoatDestination(pending)
            );
        }
        else if (pending.LeaveBehindReason is { } reason)
        {
            if (pending.Arrival is not null && pending.Lifecycle.NativeSucceeded)
                ShowLeftBehindMessage(player, reason);
        }
    }

    /// <summary>
    /// Prefers the instance captured at the start while its view is valid; otherwise it looks the
    /// boat up in the scene by its ZDO id.
    /// </summary>
    private static Ship? ResolveBoat(PendingBoatTransport pending)
    {
        if (
            pending.SourceInstance != null
            && pending.SourceInstance.m_nview != null
            && pending.SourceInstance.m_nview.IsValid()
        )
        {
            return pending.SourceInstance;
        }

        var instance = ZNetScene.instance?.FindInstance(pending.BoatId);
        return instance != null ? instance.GetComponent<Ship>() : null;
    }

    /// <summary>
    /// Writes the record first and then the live transform, zeroing the body's velocities so it
    /// does not drift from the new pose. Returns the target position for later checks.
    /// </summary>
    private static Vector3 MoveBoat(
        Ship? ship,
        ZDO record,
        Vector3 position,
        Quaternion rotation
    )
    {
        record.SetPosition(position);
        record.SetRotation(rotation);

        if (ship != null)
        {
            ship.transform.SetPositionAndRotation(position, rotation);

            if (ship.m_body != null)
            {
                ship.m_body.linearVelocity = Vector3.zero;
                ship.m_body.angularVelocity = Vector3.zero;
            }
        }

        return position;
    }

    /// <summary>
    /// Uses "boat" when the ship has no network view.
    /// </summary>
    private static string PrefabName(Ship ship) =>
        ship.m_nview != null ? ship.m_nview.GetPrefabName() : "boat";

    /// <summary>
    /// Only the living local player sees the message, and only when the HUD and localization exist.
    /// </summary>
    private static void ShowMovedMessage(Player? player)
    {
        if (
            player == null
            || player != Player.m_localPlayer
            || player.IsDead()
            || MessageHud.instance == null
            || Localization.instance == null
        )
        {
            return;
        }

        MessageHud.instance.ShowMessage(
            MessageHud.MessageType.TopLeft,
            Localization.instance.Localize("$tboat_transported_message")
        );
    }

    /// <summary>
    /// Localizes the reason key first, then passes it into the left-behind message shown at the
    /// centre of the screen.
    /// </summary>
    private static void ShowLeftBehindMessage(
        Player? player,
        BoatLeaveBehindReason reason
    )
    {
        if (
            player == null
            || player != Player.m_localPlayer
            || player.IsDead()
            || MessageHud.instance == null
            || Localization.instance == null
        )
        {
            return;
        }

        var reasonText = Localization.instance.Localize(
            BoatLeaveBehindReasonPolicy.TranslationKey(reason)
        );
        var message = Localization.instance.Localize(
            "$tboat_left_behind_message",
            reasonText
        );
        MessageHud.instance.ShowMessage(
            MessageHud.MessageType.Center,
            message
        );
    }
}
