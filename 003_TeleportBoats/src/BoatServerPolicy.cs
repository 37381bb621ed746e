/*
 * Holds the server policy for carrying boats through portal and dungeon transitions, and the small
 * decision helpers that act on it. The policy is a tree of config objects with defaults, and
 * BoatServerPolicyValidator rejects null sections and out-of-range numbers. BoatTransportAttempt
 * and BoatArrivalDecision turn boolean checks into an outcome. BoatTransportLifecycle keeps
 * per-transport flags that move through native result, completion, observation and finish or
 * expiry. The water-surface and world-gate helpers are pure predicates with no shared state.
 */
using System;
using System.IO;

namespace TeleportBoats;

public sealed class BoatServerPolicy
{
    public int SchemaVersion { get; set; } = 1;
    public BoatFeatureConfig Boats { get; set; } = new BoatFeatureConfig();
    public BoatPlacementConfig Placement { get; set; } = new BoatPlacementConfig();
}
public sealed class BoatFeatureConfig
{
    public bool Enabled { get; set; } = true;
    public BoatTeleportConfig Teleport { get; set; } = new BoatTeleportConfig();
    public float SearchRadius { get; set; } = 40f;
}
public sealed class BoatTeleportConfig
{
    public BoatPortalTransportConfig Portals { get; set; } = new BoatPortalTransportConfig();
    public BoatTransitionToggleConfig Dungeons { get; set; } = new BoatTransitionToggleConfig();
}
public sealed class BoatPortalTransportConfig
{
    public bool Enabled { get; set; } = true;
}
public sealed class BoatTransitionToggleConfig { public bool Enabled { get; set; } = true; }
public sealed class BoatPlacementConfig
{
    public float ForwardOffset { get; set; } = 5f;
    public float Radius { get; set; } = 30f;
}
public static class BoatServerPolicyValidator
{
    /// <summary>
    /// Checks run in this order: null policy, schema version, missing sections, then numeric
    /// ranges. The first failure throws InvalidDataException. Allowed values are SearchRadius in
    /// (0, 500], ForwardOffset and Radius in (0, 100], and ForwardOffset no larger than Radius.
    /// </summary>
    public static void Validate(BoatServerPolicy? policy)
    {
        if (policy is null) throw new InvalidDataException("Boat server policy cannot be null.");
        if (policy.SchemaVersion != 1)
            throw new InvalidDataException("Only SchemaVersion 1 is supported.");
        // The sections must be checked for null before the range checks below dereference them.
        if (policy.Boats is null || policy.Boats.Teleport is null || policy.Placement is null
            || policy.Boats.Teleport.Portals is null || policy.Boats.Teleport.Dungeons is null)
            throw new InvalidDataException("Boats, Boats.Teleport, Boats.Teleport.Portals, Boats.Teleport.Dungeons, and Placement sections are required.");
        // NaN needs its own test, because both `<= 0f` and `> 500f` are false for NaN and it would
        // otherwise pass.
        if (float.IsNaN(policy.Boats.SearchRadius) || float.IsInfinity(policy.Boats.SearchRadius)
            || policy.Boats.SearchRadius <= 0f || policy.Boats.SearchRadius > 500f)
            throw new InvalidDataException("Boats.SearchRadius must be between 0 and 500.");
        if (float.IsNaN(policy.Placement.ForwardOffset) || float.IsInfinity(policy.Placement.ForwardOffset)
            || policy.Placement.ForwardOffset <= 0f || policy.Placement.ForwardOffset > 100f)
            throw new InvalidDataException("Placement.ForwardOffset must be between 0 and 100.");
        if (float.IsNaN(policy.Placement.Radius) || float.IsInfinity(policy.Placement.Radius)
            || policy.Placement.Radius <= 0f || policy.Placement.Radius > 100f)
            throw new InvalidDataException("Placement.Radius must be greater than 0 and at most 100.");
        // Cross-field rule. The defaults of 5 and 30 pass, while ForwardOffset 40 with Radius 30
        // throws here, even though each value is in range on its own.
        if (policy.Placement.ForwardOffset > policy.Placement.Radius)
            throw new InvalidDataException("Placement.ForwardOffset cannot exceed Placement.Radius.");
    }
}
internal static class BoatTransitionPolicy
{
    /// <summary>
    /// Any kind other than Portal uses the Dungeons toggle.
    /// </summary>
    public static bool IsEnabled(BoatTeleportConfig config, BoatTransitionKind kind) =>
        kind == BoatTransitionKind.Portal ? config.Portals.Enabled : config.Dungeons.Enabled;

    public static bool IsEnabled(PlayerBoatTeleportConfig config, BoatTransitionKind kind) =>
        kind == BoatTransitionKind.Portal ? config.Portals.Enabled : config.Dungeons.Enabled;
}
internal readonly struct BoatTransportAttempt
{
    /// <summary>
    /// IsStarted is false here, so Complete on None always yields NoAttempt.
    /// </summary>
    public static BoatTransportAttempt None { get; } = new(string.Empty, BoatTransitionKind.Portal, string.Empty, false);
    private BoatTransportAttempt(string attemptId, BoatTransitionKind transition, string boatId, bool isStarted)
    { AttemptId = attemptId; Transition = transition; BoatId = boatId; IsStarted = isStarted; }

    public string AttemptId { get; }
    public BoatTransitionKind Transition { get; }
    public string BoatId { get; }
    public bool IsStarted { get; }
    public static BoatTransportAttempt Started(string attemptId, BoatTransitionKind transition, string boatId)
        => new(attemptId, transition, boatId, true);

    /// <summary>
    /// Conditions are tested in a fixed priority, and the first false one names the outcome, with
    /// ShouldMoveBoat false. For example, nativeStarted true, nativeSucceeded false and
    /// hasArrivalWater false gives NativeFailed. Only when every check passes is the result
    /// MoveBoat with true.
    /// </summary>
    public BoatTransportCompletion Complete(
        bool nativeStarted, bool nativeSucceeded, bool hasArrivalWater, bool hasOwnedNetworkState)
    {
        if (!IsStarted) return new BoatTransportCompletion(
            BoatTransportOutcome.NoAttempt, false);
        if (!nativeStarted) return new BoatTransportCompletion(
            BoatTransportOutcome.NativeNotStarted, false);
        if (!nativeSucceeded) return new BoatTransportCompletion(
            BoatTransportOutcome.NativeFailed, false);
        if (!hasArrivalWater) return new BoatTransportCompletion(
            BoatTransportOutcome.NoArrivalWater, false);
        if (!hasOwnedNetworkState) return new BoatTransportCompletion(
            BoatTransportOutcome.NoOwnedNetworkState, false);
        return new BoatTransportCompletion(BoatTransportOutcome.MoveBoat, true);
    }
}
internal readonly struct BoatTransportCompletion
{
    public BoatTransportCompletion(BoatTransportOutcome outcome, bool shouldMoveBoat)
    { Outcome = outcome; ShouldMoveBoat = shouldMoveBoat; }
    public BoatTransportOutcome Outcome { get; }
    public bool ShouldMoveBoat { get; }
}
internal static class BoatArrivalDecision
{
    /// <summary>
    /// A move needs record, owned and sourceUnoccupied. A live boat also needs arrivalUnoccupied.
    /// With live false, the arrival check is ignored and MoveOwnedRecord is returned. With live
    /// true and arrivalUnoccupied false, the result is Skip.
    /// </summary>
    public static BoatArrivalAction Select(
        bool live, bool record, bool owned, bool sourceUnoccupied, bool arrivalUnoccupied)
    {
        if (record && owned && sourceUnoccupied && (!live || arrivalUnoccupied))
            return live ? BoatArrivalAction.MoveLive : BoatArrivalAction.MoveOwnedRecord;
        return BoatArrivalAction.Skip;
    }
}
internal sealed class BoatTransportLifecycle
{
    private bool _accepted;
    private bool _completed;
    private bool _finished;
    private float? _observeAt;
    private float _nativeAcceptedAt;

    public bool NativeStarted { get; private set; }
    public bool NativeSucceeded { get; private set; }
    /// <summary>
    /// Ignored once finished. A failed result clears _accepted, so completion and expiry are then
    /// never possible. If now is omitted, the expiry timer counts from 0.
    /// </summary>
    public void RecordNativeResult(bool succeeded, float now = 0f)
    {
        if (_finished) return;
        NativeStarted = true;
        NativeSucceeded = succeeded;
        _accepted = succeeded;
        _nativeAcceptedAt = now;
    }
    public bool CanComplete(bool arrived, bool areaReady) =>
        _accepted && !_completed && !_finished && arrived && areaReady;
    /// <summary>
    /// One-shot: only the first call after an accepted native result returns true.
    /// </summary>
    public bool TryBeginCompletion()
    {
        if (!_accepted || _completed || _finished) return false;
        _completed = true;
        return true;
    }
    /// <summary>
    /// Has an effect only between TryBeginCompletion and finish; otherwise _observeAt stays null
    /// and ShouldObserve is false. For example, now 10 and delay 2 means observation is due at 12.
    /// </summary>
    public void AwaitObservation(float now, float delay)
    {
        if (_completed && !_finished) _observeAt = now + delay;
    }
    public bool ShouldObserve(float now) =>
        !_finished && _observeAt.HasValue && now >= _observeAt.Value;
    /// <summary>
    /// Returns true only on the first call. Cancel sets the same flag but reports nothing.
    /// </summary>
    public bool TryFinish()
    {
        if (_finished) return false;
        _finished = true;
        return true;
    }
    public void Cancel() => _finished = true;
    /// <summary>
    /// Expiry applies only while the native result is accepted and completion has not begun. For
    /// example, accepted at 3 with timeout 5 expires once now reaches 8.
    /// </summary>
    public bool ShouldExpire(float now, float timeout) =>
        _accepted && !_completed && !_finished && now - _nativeAcceptedAt >= timeout;
}
internal static class BoatWaterSurfaceDecision
{
    /// <summary>
    /// The surface must be finite, above ground plus clearance, and near the reference height. For
    /// example, surface 10, ground 8 and clearance 1 gives 10 &gt; 9. With reference 12 and max
    /// distance 3, |10 − 12| = 2 ≤ 3, so the surface is usable.
    /// </summary>
    public static bool IsUsable(
        float surface, float ground, float referenceHeight,
        float maxVerticalDistance, float waterClearance,
        bool colliderContainsWaterPoint) =>
        colliderContainsWaterPoint &&
        !float.IsNaN(surface) && !float.IsInfinity(surface) &&
        surface > ground + waterClearance &&
        Math.Abs(surface - referenceHeight) <= maxVerticalDistance;
}
internal static class BoatWorldGate
{
    /// <summary>
    /// noPortals always blocks; noBossPortals blocks only while a boss event is active.
    /// </summary>
    public static bool ShouldBlock(bool noPortals, bool noBossPortals, bool bossEventActive) =>
        noPortals || (noBossPortals && bossEventActive);
}
