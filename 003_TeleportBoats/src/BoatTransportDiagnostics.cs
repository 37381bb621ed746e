using System;
using System.Globalization;

namespace TeleportBoats
{
    internal static class BoatTransportDiagnostics
    {
        /// <summary>
        /// Uses the same "phase=summary" shape as Summary but needs no pending record, and always
        /// ends with native started=False and succeeded=False whatever the inputs are.
        /// </summary>
        public static string Rejection(string attemptId, BoatTransitionKind transition, Player player, Ship boat, UnityEngine.Vector3 sourceInteractionPosition, string reason)
        {
            return "boat-transition attempt=" + attemptId + " phase=summary outcome=" + reason + " transition=" + transition +
                " | identity: player=" + SafePlayer(player) + " boat=" + SafeBoat(boat) + " boatId=" + SafeBoatId(boat) +
                " | source: portal=" + FormatPosition(sourceInteractionPosition) +
                " | native: started=False succeeded=False";
        }

        /// <summary>
        /// When boat or position is null, its whole segment is left out instead of printing a
        /// placeholder, so the fields present vary from call to call.
        /// </summary>
        public static string Event(Player player, BoatTransitionKind transition, string outcome, Ship boat = null, UnityEngine.Vector3? position = null)
        {
            return "boat-transition outcome=" + outcome + " transition=" + transition + " | identity: player=" + SafePlayer(player) +
                (boat == null ? string.Empty : " boat=" + SafeBoat(boat) + " boatId=" + SafeBoatId(boat)) +
                (position == null ? string.Empty : " | position: " + FormatPosition(position));
        }

        /// <summary>
        /// Reads pending.Attempt, pending.Lifecycle and pending.PlacementProbe directly, so all
        /// three must be non-null or this throws; nullable fields inside them go through the
        /// placeholder formatters. Each timing field is the difference of two stored timestamps:
        /// NativeResultAt 10.0 and ArrivalAt 10.25 give "nativeResultToArrival=0.250s". The
        /// displacement is the straight-line distance from SourcePosition to MovedTo, or "0" when
        /// MovedTo is unset.
        /// </summary>
        public static string Summary(BoatTransport.PendingBoatTransport pending, string outcome, Player player)
        {
            return "boat-transition attempt=" + pending.Attempt.AttemptId + " phase=summary outcome=" + outcome +
                " transition=" + pending.Attempt.Transition +
                " | identity: player=" + SafePlayer(player) + " boat=" + pending.PrefabName + " boatId=" + pending.BoatId +
                " | route: sourcePortal=" + FormatPosition(pending.SourcePortal) + " playerSource=" + FormatPosition(pending.PlayerSourcePosition) + " nativeTarget=" + FormatPosition(pending.NativeTarget) +
                " arrival=" + FormatPosition(pending.Arrival) + " landing=" + FormatPosition(pending.Landing) +
                " | authority: nativeStarted=" + pending.Lifecycle.NativeStarted + " nativeSucceeded=" + pending.Lifecycle.NativeSucceeded +
                " sourceOwnedBeforeClaim=" + pending.SourceOwnedBeforeClaim + " sourceOwnedAfterClaim=" + pending.SourceOwnedAfterClaim +
                " arrivalOwned=" + pending.ArrivalOwnership +
                " | placement: water=" + pending.HasWater + " tries=" + pending.PlacementTries + " wideFanTries=" + pending.PlacementProbe.WideFanTries +
                " sourceWaterlineOffset=" + FormatHeight(pending.SourceWaterlineOffset) +
                " landingWaterSurface=" + FormatHeight(pending.LandingWaterSurface) +
                " rejectedWater=" + pending.PlacementProbe.NoWater + " waterNoGround=" + pending.PlacementProbe.WaterNoGround +
                " waterNoVolume=" + pending.PlacementProbe.WaterNoVolume + " waterOutsideCollider=" + pending.PlacementProbe.WaterOutsideCollider +
                " waterGroundTooHigh=" + pending.PlacementProbe.WaterGroundTooHigh +
                " waterSurfaceTooFar=" + pending.PlacementProbe.WaterSurfaceTooFar +
                " waterInvalidSurface=" + pending.PlacementProbe.WaterInvalidSurface +
                " rejectedBoatFootprint=" + pending.PlacementProbe.BoatFootprint +
                " rejectedBoatCollider=" + pending.PlacementProbe.BoatCollider +
                " rejectedSolid=" + pending.PlacementProbe.Solid +
                " firstBlocker=" + pending.PlacementProbe.FirstBlockerKind + ":" + pending.PlacementProbe.FirstBlockerName +
                " blockerAt=" + FormatPosition(pending.PlacementProbe.FirstBlockerPosition) + " blockedPose=" + FormatPosition(pending.PlacementProbe.FirstBlockedPose) + " blockedYaw=" + FormatAngle(pending.PlacementProbe.FirstBlockedYaw) +
                " boardingAnchors=" + pending.BoardingAnchorCount + " boardingAnchorSource=" + pending.BoardingAnchorSource +
                " arrivalYaw=" + FormatAngle(pending.ArrivalYaw) + " landingYaw=" + FormatAngle(pending.LandingYaw) + " movePath=" + pending.MovePath +
                " beforeTransform=" + FormatPosition(pending.SourcePosition) + " beforeZdo=" + FormatPosition(pending.SourceZdoPosition) +
                " | verification: writtenTransform=" + FormatPosition(pending.WrittenTransform) + " writtenZdo=" + FormatPosition(pending.WrittenZdo) +
                " writeVerified=" + pending.WriteVerified + " observedTransform=" + FormatPosition(pending.ObservedTransform) +
                " observedZdo=" + FormatPosition(pending.ObservedZdo) + " visibilityCheckpoints=" + pending.ObservationCount +
                " destinationInstanceVisibleAtFollowup=" + FormatVisibility(pending.DestinationInstanceVisibleAtFollowup) +
                " destinationZdoAtTargetAtFollowup=" + FormatVisibility(pending.DestinationZdoAtTargetAtFollowup) +
                " | followupPhysics: owner=" + FormatVisibility(pending.FollowupBodyOwner) +
                " body=" + FormatVisibility(pending.FollowupBodyPresent) + " isKinematic=" + FormatVisibility(pending.FollowupBodyIsKinematic) +
                " sleepingBeforeWake=" + FormatVisibility(pending.FollowupBodyWasSleeping) +
                " wakeUpRequested=" + FormatVisibility(pending.FollowupWakeUpRequested) +
                " sleepingAfterWake=" + FormatVisibility(pending.FollowupBodyIsSleepingAfterWake) +
                " | timing: firstDestinationInstanceVisibleAfterWrite=" + FormatElapsed(pending.BoatWriteAt, pending.FirstDestinationInstanceVisibleAt) +
                " firstDestinationZdoAtTargetAfterWrite=" + FormatElapsed(pending.BoatWriteAt, pending.FirstDestinationZdoAtTargetAt) +
                " nativeResultToArrival=" + FormatElapsed(pending.NativeResultAt, pending.ArrivalAt) +
                " arrivalToBoatWrite=" + FormatElapsed(pending.ArrivalAt, pending.BoatWriteAt) +
                " arrivalToDestinationInstanceVisible=" + FormatElapsed(pending.ArrivalAt, pending.FirstDestinationInstanceVisibleAt) +
                " visibilityRole=local-observer playerRole=" + ObserverRole() +
                " displacement=" + FormatDistance(pending.SourcePosition, pending.MovedTo);
        }

        /// <summary>
        /// Prints pending.MovedTo under the label "landing", not pending.Landing, and dereferences
        /// pending.Attempt.
        /// </summary>
        public static string BoatDestination(BoatTransport.PendingBoatTransport pending)
        {
            return "Boat observed at destination: prefab=" + pending.PrefabName + " landing=" + FormatPosition(pending.MovedTo) +
                " tries=" + pending.PlacementTries + " transition=" + pending.Attempt.Transition +
                " attempt=" + pending.Attempt.AttemptId;
        }

        /// <summary>
        /// Elapsed times are measured against UnityEngine.Time.time at the moment of the call, so
        /// each checkpoint shows how far it is from the native result, arrival and write. Whether
        /// the ship and ZDO are present comes from the arguments, while the destination flags come
        /// from values already stored on pending.
        /// </summary>
        public static string Checkpoint(BoatTransport.PendingBoatTransport pending, string phase, Player player, Ship ship, ZDO record)
        {
            return "boat-transition attempt=" + pending.Attempt.AttemptId + " phase=" + phase +
                " observerRole=" + ObserverRole() +
                " | identity: player=" + SafePlayer(player) + " boat=" + pending.PrefabName + " boatId=" + pending.BoatId +
                " | timing: sinceNativeResult=" + FormatElapsed(pending.NativeResultAt, UnityEngine.Time.time) + " sinceArrival=" + FormatElapsed(pending.ArrivalAt, UnityEngine.Time.time) + " sinceWrite=" + FormatElapsed(pending.BoatWriteAt, UnityEngine.Time.time) +
                " | visibility: boatInstancePresent=" + (ship != null) + " boatZdoPresent=" + (record != null) +
                " destinationInstanceVisible=" + pending.LastDestinationInstanceVisible +
                " destinationZdoAtTarget=" + pending.LastDestinationZdoAtTarget +
                " | observed: boatTransform=" + FormatPosition(ship == null ? (UnityEngine.Vector3?)null : ship.transform.position) + " boatZdo=" + FormatPosition(record == null ? (UnityEngine.Vector3?)null : record.GetPosition());
        }

        /// <summary>
        /// Returns "unknown" when there is no ZNet instance; otherwise IsServer() selects
        /// "host-or-server" or "client".
        /// </summary>
        private static string ObserverRole()
        {
            return ZNet.instance == null ? "unknown" : ZNet.instance.IsServer() ? "host-or-server" : "client";
        }

        /// <summary>
        /// One decimal at most, trailing zeros dropped: 90.0 prints "90" and 12.34 prints "12.3".
        /// </summary>
        private static string FormatAngle(float angle) { return angle.ToString("0.#", CultureInfo.InvariantCulture); }
        private static string FormatAngle(float? angle) { return angle == null ? "<none>" : FormatAngle(angle.Value); }
        private static string FormatHeight(float? height) { return height == null ? "<unavailable>" : height.Value.ToString("0.##", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Negative spans are clamped to zero, so start 5.2 and end 5.0 print "0.000s" rather than
        /// a negative time.
        /// </summary>
        private static string FormatElapsed(float? start, float? end) { return start == null || end == null ? "<unavailable>" : Math.Max(0.0f, end.Value - start.Value).ToString("0.000", CultureInfo.InvariantCulture) + "s"; }
        /// <summary>
        /// Same clamping as above, but the end time is always known, so only a missing start gives
        /// "&lt;unavailable&gt;".
        /// </summary>
        private static string FormatElapsed(float? start, float now) { return start == null ? "<unavailable>" : Math.Max(0.0f, now - start.Value).ToString("0.000", CultureInfo.InvariantCulture) + "s"; }
        /// <summary>
        /// A known value prints as bool.ToString(), that is "True" or "False".
        /// </summary>
        private static string FormatVisibility(bool? visible) { return visible == null ? "<not-checked>" : visible.Value.ToString(); }
        /// <summary>
        /// Gives the same placeholder text for a null player and for a lookup that throws, and
        /// keeps the "playerId=" label so the line format stays fixed.
        /// </summary>
        private static string SafePlayer(Player player)
        {
            if (player == null) return "<unknown> playerId=<unknown>";
            try
            {
                return player.GetPlayerName() + " playerId=" + player.GetZDOID();
            }
            catch
            {
                return "<unknown> playerId=<unknown>";
            }
        }
        /// <summary>
        /// A null boat throws on the m_nview access and is caught, and a null m_nview falls through
        /// ?? ; both end as "&lt;unknown&gt;".
        /// </summary>
        private static string SafeBoat(Ship boat) { try { return boat.m_nview?.GetPrefabName() ?? "<unknown>"; } catch { return "<unknown>"; } }
        /// <summary>
        /// Any null step from view to ZDO to uid gives "&lt;unknown&gt;" instead of throwing.
        /// </summary>
        private static string SafeBoatId(Ship boat) { try { return boat.m_nview?.GetZDO()?.m_uid.ToString() ?? "<unknown>"; } catch { return "<unknown>"; } }
        private static string FormatPosition(UnityEngine.Vector3? position) { return position == null ? "<none>" : FormatPosition(position.Value); }
        /// <summary>
        /// Each axis is rounded to two decimals with trailing zeros dropped, e.g. (1, 2.5, -3.456)
        /// prints "(x=1, y=2.5, z=-3.46)".
        /// </summary>
        private static string FormatPosition(UnityEngine.Vector3 position) { return "(x=" + position.x.ToString("0.##", CultureInfo.InvariantCulture) + ", y=" + position.y.ToString("0.##", CultureInfo.InvariantCulture) + ", z=" + position.z.ToString("0.##", CultureInfo.InvariantCulture) + ")"; }
        /// <summary>
        /// Uses the same two-decimal rounding as positions; a missing destination prints "0", not a
        /// placeholder.
        /// </summary>
        private static string FormatDistance(UnityEngine.Vector3 from, UnityEngine.Vector3? to) { return to == null ? "0" : UnityEngine.Vector3.Distance(from, to.Value).ToString("0.##", CultureInfo.InvariantCulture); }
    }
}
