/*
 * Stateless geometry for picking where, and at what yaw, a boat lands near an arriving player, on
 * the horizontal XZ plane with yaw in degrees, where yaw 0 points along +Z and yaw 90 along +X
 * (see AtDistance). Point and pose generators lazily yield candidates in order of preference,
 * first straight ahead, then fans on rings that grow outward; callers test each one and keep the
 * first that passes, as TryFindFirst does. Other helpers derive footprint clearances, waterline
 * and hull heights, rank headings by ladder reach, and test two rotated rectangles for overlap
 * with a separating-axis check. The only shared data are the constants below.
 */
using System;
using System.Collections.Generic;

namespace TeleportBoats
{
    /// <summary>
    /// A horizontal position only; heights are computed separately.
    /// </summary>
    internal readonly struct BoatPlacementPoint
    {
        public BoatPlacementPoint(float x, float z)
        {
            X = x;
            Z = z;
        }

        public float X { get; }
        public float Z { get; }
    }

    internal static class BoatPlacementSearch
    {
        /// <summary>
        /// Default ring spacing in world units; a non-positive spacing argument falls back to it,
        /// and SearchDistances always uses it.
        /// </summary>
        private const float Step = 2f;
        /// <summary>
        /// Pairs a yaw with its nearest squared ladder distance and its insertion index, so sorting
        /// can break ties by insertion order.
        /// </summary>
        private readonly struct YawCandidate
        {
            public YawCandidate(float yaw, double distanceSquared, int order)
            {
                Yaw = yaw;
                DistanceSquared = distanceSquared;
                Order = order;
            }

            public float Yaw { get; }
            public double DistanceSquared { get; }
            public int Order { get; }
        }

        /// <summary>
        /// Side fan alternates left and right, trying 60 degrees before the wider 75.
        /// </summary>
        private static readonly float[] SideSearchAngles = { -60f, 60f, -75f, 75f };
        /// <summary>
        /// Offsets around the ladder-facing yaw: exact first, then widening turns on both sides,
        /// and finally the reverse heading.
        /// </summary>
        private static readonly float[] LadderYawAdjustments = { 0f, -30f, 30f, -60f, 60f, -90f, 90f, 180f };
        /// <summary>
        /// Slot 0 is straight ahead; slots 1 to 8 fan out at ±11.25, ±22.5, ±33.75 and ±45 degrees.
        /// </summary>
        private const int PositionsPerRing = 9;
        private const float ForwardHalfAngleDegrees = 45f;
        /// <summary>
        /// Largest half width or half length accepted for a hull footprint.
        /// </summary>
        private const float MaximumFootprintHalfExtent = 32f;
        private const float MinimumPlayerHalfExtent = 0.5f;
        private const float PlayerHullGap = 0.75f;
        private const float WaterlineRockClearance = 0.25f;
        /// <summary>
        /// Depth returned when hull inputs are invalid, so callers still get a conservative
        /// clearance below the waterline.
        /// </summary>
        private const float InvalidHullClearanceDepth = 1.5f;
        private const float YawDeduplicationTolerance = 0.001f;

        /// <summary>
        /// Yields the preferred point straight ahead at forwardOffset, then rings of nine fanned
        /// points at forwardOffset plus each ring distance.
        /// </summary>
        public static IEnumerable<BoatPlacementPoint> Candidates(
            float x,
            float z,
            float forwardYawDegrees,
            float forwardOffset,
            float radius,
            float spacing = Step)
        {
            yield return AtDistance(x, z, forwardYawDegrees, forwardOffset, 0f);
            // A zero or negative radius yields only the preferred point.
            if (radius <= 0f) yield break;

            float searchStep = spacing > 0f ? spacing : Step;
            // Radius 5 with step 2 gives three rings at distances 2, 4 and 5, the last clamped to
            // the radius.
            int rings = (int)Math.Ceiling(radius / searchStep);
            for (int ring = 1; ring <= rings; ring++)
            {
                float distance = Math.Min(ring * searchStep, radius);
                for (int slot = 0; slot < PositionsPerRing; slot++)
                    yield return AtDistance(x, z, forwardYawDegrees, forwardOffset + distance, GetForwardSearchAngle(slot));
            }
        }

        /// <summary>
        /// Yields points at ±60 and ±75 degrees from the heading, on rings from firstDistance out
        /// to maximumDistance.
        /// </summary>
        public static IEnumerable<BoatPlacementPoint> SideCandidates(
            float x,
            float z,
            float forwardYawDegrees,
            float firstDistance,
            float maximumDistance,
            float spacing = Step)
        {
            // Non-finite or inverted distances, or a non-finite yaw, yield nothing rather than
            // throwing.
            if (!IsFinite(firstDistance) || !IsFinite(maximumDistance) || firstDistance < 0f ||
                maximumDistance < firstDistance || !IsFinite(forwardYawDegrees))
            {
                yield break;
            }

            float searchStep = (IsFinite(spacing) && spacing > 0f) ? spacing : Step;
            // Ring 0 sits at firstDistance itself; first 3, max 6, step 2 gives rings = 2 and
            // distances 3, 5, 6, so twelve points.
            int rings = (int)Math.Ceiling((maximumDistance - firstDistance) / searchStep);
            for (int ring = 0; ring <= rings; ring++)
            {
                float distance = Math.Min(firstDistance + (ring * searchStep), maximumDistance);
                for (int angleIndex = 0; angleIndex < SideSearchAngles.Length; ++angleIndex)
                    yield return AtDistance(x, z, forwardYawDegrees, distance, SideSearchAngles[angleIndex]);
            }
        }

        /// <summary>
        /// True when the point matches the straight-ahead point at forwardOffset within 0.0001 on
        /// both axes.
        /// </summary>
        public static bool IsAtPreferredPoint(
            BoatPlacementPoint point,
            float x,
            float z,
            float forwardYawDegrees,
            float forwardOffset)
        {
            BoatPlacementPoint preferred = AtDistance(x, z, forwardYawDegrees, forwardOffset, 0f);
            return Math.Abs(point.X - preferred.X) < 0.0001f && Math.Abs(point.Z - preferred.Z) < 0.0001f;
        }

        /// <summary>
        /// Widens the radius by however much the clearance offset exceeds the configured offset:
        /// radius 10, offset 2, clearance 6 gives 14; a non-positive radius stays disabled at 0.
        /// </summary>
        public static float GetFallbackRadius(float configuredRadius, float configuredForwardOffset, float clearanceOffset)
        {
            if (configuredRadius <= 0f) return 0f;
            return configuredRadius + Math.Max(0f, clearanceOffset - configuredForwardOffset);
        }

        /// <summary>
        /// When the hull's larger half extent exceeds the offset, the offset grows by that extent:
        /// offset 2 with half extents 1.5 and 3 gives 5, while offset 4 stays 4.
        /// </summary>
        public static float GetForwardClearanceOffset(float configuredForwardOffset, float halfWidth, float halfLength)
        {
            float footprintHalfExtent = Math.Max(halfWidth, halfLength);
            return footprintHalfExtent > configuredForwardOffset
                ? configuredForwardOffset + footprintHalfExtent
                : configuredForwardOffset;
        }

        /// <summary>
        /// Zero extents pass here; FootprintsOverlapOrTooClose rejects them separately.
        /// </summary>
        public static bool IsSupportedFootprint(float halfWidth, float halfLength)
        {
            return !float.IsNaN(halfWidth) && !float.IsInfinity(halfWidth) &&
                !float.IsNaN(halfLength) && !float.IsInfinity(halfLength) &&
                halfWidth >= 0f && halfLength >= 0f &&
                halfWidth <= MaximumFootprintHalfExtent && halfLength <= MaximumFootprintHalfExtent;
        }

        /// <summary>
        /// Result is never above -0.25: min(center - halfHeight, 0) - 0.25, so center -0.2 and
        /// halfHeight 0.5 give -0.95.
        /// </summary>
        public static float GetHullClearanceBottomRelativeToWaterline(float hullCenterRelativeToWaterline, float hullHalfHeight)
        {
            if (!IsFinite(hullCenterRelativeToWaterline) || !IsFinite(hullHalfHeight) || hullHalfHeight < 0f)
                return -InvalidHullClearanceDepth;
            return Math.Min(hullCenterRelativeToWaterline - hullHalfHeight, 0f) - WaterlineRockClearance;
        }

        /// <summary>
        /// Only a finite, non-positive offset lowers the root below the surface; surface 30 with
        /// offset -0.4 gives 29.6, and anything else lands the root on the surface.
        /// </summary>
        public static float GetLandingRootHeight(float destinationSurface, float? sourceWaterlineOffset)
        {
            float usableWaterlineOffset = sourceWaterlineOffset.HasValue &&
                IsFinite(sourceWaterlineOffset.Value) && sourceWaterlineOffset.Value <= 0f
                    ? sourceWaterlineOffset.Value
                    : 0f;
            return destinationSurface + usableWaterlineOffset;
        }

        /// <summary>
        /// Returns how far the boat root sits below the water surface, or null when the surface is
        /// not near the hull's vertical span or the root is above water.
        /// </summary>
        public static float? GetSourceWaterlineOffset(
            float sourceRootY,
            float sourceSurfaceY,
            float hullCenterY,
            float hullHalfHeight)
        {
            if (!IsFinite(sourceRootY) || !IsFinite(sourceSurfaceY) ||
                !IsFinite(hullCenterY) || !IsFinite(hullHalfHeight) || hullHalfHeight < 0f) return null;

            // Sums in double so large world heights lose less precision.
            double hullBottom = (double)sourceRootY + hullCenterY - hullHalfHeight;
            double hullTop = (double)sourceRootY + hullCenterY + hullHalfHeight;
            // Root 10, center 0.5, halfHeight 0.5 spans 10 to 11, so the surface must lie within
            // 9.75 to 11.25; surface 10.3 gives offset -0.3, surface 9.9 gives +0.1 and so null.
            if (sourceSurfaceY < hullBottom - 0.25 || sourceSurfaceY > hullTop + 0.25) return null;

            float offset = sourceRootY - sourceSurfaceY;
            return IsFinite(offset) && offset <= 0f ? offset : (float?)null;
        }

        /// <summary>
        /// Separating-axis test for two yawed rectangles; any invalid or zero-sized input returns
        /// true, so callers treat bad data as a collision and reject the spot.
        /// </summary>
        public static bool FootprintsOverlapOrTooClose(
            float firstX,
            float firstZ,
            float firstHalfWidth,
            float firstHalfLength,
            float firstYawDegrees,
            float secondX,
            float secondZ,
            float secondHalfWidth,
            float secondHalfLength,
            float secondYawDegrees,
            float safetyGap = 0.25f)
        {
            if (!IsFinite(firstX) || !IsFinite(firstZ) || !IsFinite(firstYawDegrees) ||
                !IsFinite(secondX) || !IsFinite(secondZ) || !IsFinite(secondYawDegrees) ||
                !IsSupportedFootprint(firstHalfWidth, firstHalfLength) ||
                !IsSupportedFootprint(secondHalfWidth, secondHalfLength) ||
                firstHalfWidth <= 0f || firstHalfLength <= 0f || secondHalfWidth <= 0f || secondHalfLength <= 0f ||
                !IsFinite(safetyGap) || safetyGap < 0f) return true;

            // Each hull's local X axis is (cos, -sin) and local Z axis is (sin, cos), matching
            // AtDistance where yaw 0 faces +Z.
            double firstTheta = (double)firstYawDegrees * System.Math.PI / 180.0;
            double secondTheta = (double)secondYawDegrees * System.Math.PI / 180.0;
            double firstCos = System.Math.Cos(firstTheta);
            double firstSin = System.Math.Sin(firstTheta);
            double secondCos = System.Math.Cos(secondTheta);
            double secondSin = System.Math.Sin(secondTheta);
            double deltaX = (double)secondX - firstX;
            double deltaZ = (double)secondZ - firstZ;

            // The four candidate axes are each rectangle's two edge directions; the hulls count as
            // too close only when none of them separates them by more than safetyGap.
            return !IsSeparated(deltaX, deltaZ, firstHalfWidth, firstHalfLength,
                       firstCos, -firstSin, firstSin, firstCos,
                       secondHalfWidth, secondHalfLength, secondCos, -secondSin, secondSin, secondCos,
                       firstCos, -firstSin, safetyGap) &&
                   !IsSeparated(deltaX, deltaZ, firstHalfWidth, firstHalfLength,
                       firstCos, -firstSin, firstSin, firstCos,
                       secondHalfWidth, secondHalfLength, secondCos, -secondSin, secondSin, secondCos,
                       firstSin, firstCos, safetyGap) &&
                   !IsSeparated(deltaX, deltaZ, firstHalfWidth, firstHalfLength,
                       firstCos, -firstSin, firstSin, firstCos,
                       secondHalfWidth, secondHalfLength, secondCos, -secondSin, secondSin, secondCos,
                       secondCos, -secondSin, safetyGap) &&
                   !IsSeparated(deltaX, deltaZ, firstHalfWidth, firstHalfLength,
                       firstCos, -firstSin, firstSin, firstCos,
                       secondHalfWidth, secondHalfLength, secondCos, -secondSin, secondSin, secondCos,
                       secondSin, secondCos, safetyGap);
        }

        /// <summary>
        /// Yields the heading itself and the heading turned by -90 degrees, both normalized.
        /// </summary>
        public static IEnumerable<float> CandidateYaws(float yawDegrees)
        {
            yield return NormalizeYaw(yawDegrees);
            yield return NormalizeYaw(yawDegrees - 90f);
        }

        /// <summary>
        /// For each finite ladder offset, finds the boat yaw that turns that ladder toward the
        /// player, adds the fixed adjustments, appends player-based yaws, then orders all by how
        /// near the closest ladder lands to the player.
        /// </summary>
        public static IEnumerable<float> CandidateYawsForLadders(
            float playerX,
            float playerZ,
            BoatPlacementPoint center,
            float playerYaw,
            IReadOnlyList<BoatPlacementPoint> localLadderOffsets)
        {
            var ladders = localLadderOffsets ?? Array.Empty<BoatPlacementPoint>();
            var yaws = new List<float>();
            bool hasGeometry = false;
            for (int index = 0; index < ladders.Count; index++)
            {
                BoatPlacementPoint ladder = ladders[index];
                if (!IsFinite(ladder.X) || !IsFinite(ladder.Z)) continue;
                // Bearing of the ladder in the boat's own frame; subtracting it from the bearing
                // from center to player gives the yaw that puts that ladder on the player's side.
                double localYaw = Math.Atan2(ladder.X, ladder.Z) * 180.0 / Math.PI;
                float ladderFacingYaw = NormalizeYaw((float)(Math.Atan2(
                    playerX - center.X,
                    playerZ - center.Z) * 180.0 / Math.PI - localYaw));
                foreach (float adjustment in LadderYawAdjustments)
                    AddUniqueYaw(yaws, NormalizeYaw(ladderFacingYaw + adjustment));
                hasGeometry = true;
            }

            // The four quarter turns of the player yaw are always offered, after the ladder yaws
            // and without duplicates.
            AddUniqueYaw(yaws, NormalizeYaw(playerYaw));
            AddUniqueYaw(yaws, NormalizeYaw(playerYaw - 90f));
            AddUniqueYaw(yaws, NormalizeYaw(playerYaw + 90f));
            AddUniqueYaw(yaws, NormalizeYaw(playerYaw + 180f));
            // Without any finite ladder the order is player yaw, -90, +90, +180, with no ranking.
            if (!hasGeometry)
            {
                foreach (float yaw in yaws) yield return yaw;
                yield break;
            }

            var ranked = new List<YawCandidate>(yaws.Count);
            for (int index = 0; index < yaws.Count; index++)
            {
                ranked.Add(new YawCandidate(
                    yaws[index],
                    GetLadderDistanceSquared(playerX, playerZ, center, yaws[index], ladders),
                    index));
            }

            // Equal distances keep insertion order, so ladder-derived yaws stay ahead of the
            // player-based ones.
            ranked.Sort((left, right) =>
            {
                int distanceOrder = left.DistanceSquared.CompareTo(right.DistanceSquared);
                return distanceOrder != 0 ? distanceOrder : left.Order.CompareTo(right.Order);
            });
            foreach (YawCandidate candidate in ranked) yield return candidate.Yaw;
        }

        /// <summary>
        /// Half extent of the hull along the player's heading: Δ 0 gives halfLength, Δ 90 gives
        /// halfWidth, with negative extents treated as zero.
        /// </summary>
        public static float GetProjectedHullHalfExtent(float halfWidth, float halfLength, float candidateYaw, float playerYaw)
        {
            double deltaRadians = (candidateYaw - playerYaw) * Math.PI / 180.0;
            return (float)(Math.Abs(Math.Sin(deltaRadians)) * Math.Max(0f, halfWidth) +
                Math.Abs(Math.Cos(deltaRadians)) * Math.Max(0f, halfLength));
        }

        /// <summary>
        /// Rotates each ladder offset into world space at the given yaw and returns the smallest
        /// squared distance to the player, or positive infinity when no ladder is finite.
        /// </summary>
        public static double GetLadderDistanceSquared(
            float playerX,
            float playerZ,
            BoatPlacementPoint center,
            float yawDegrees,
            IReadOnlyList<BoatPlacementPoint> localLadderOffsets)
        {
            double theta = yawDegrees * Math.PI / 180.0;
            double cosine = Math.Cos(theta);
            double sine = Math.Sin(theta);
            double nearest = double.PositiveInfinity;
            for (int index = 0; index < localLadderOffsets.Count; index++)
            {
                BoatPlacementPoint ladder = localLadderOffsets[index];
                if (!IsFinite(ladder.X) || !IsFinite(ladder.Z)) continue;
                double worldX = center.X + cosine * ladder.X + sine * ladder.Z;
                double worldZ = center.Z - sine * ladder.X + cosine * ladder.Z;
                double dx = playerX - worldX;
                double dz = playerZ - worldZ;
                double distanceSquared = dx * dx + dz * dz;
                if (distanceSquared < nearest) nearest = distanceSquared;
            }

            return nearest;
        }

        /// <summary>
        /// Compares yaws on the circle, so 359.9995 and 0 count as the same and only the first is
        /// kept.
        /// </summary>
        private static void AddUniqueYaw(List<float> yaws, float yaw)
        {
            foreach (float existing in yaws)
            {
                float delta = System.Math.Abs(NormalizeYaw(existing - yaw));
                delta = System.Math.Min(delta, 360f - delta);
                if (delta < YawDeduplicationTolerance) return;
            }

            yaws.Add(yaw);
        }

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Projects the center offset and each rectangle's half extents onto the axis; a gap larger
        /// than both extents plus safetyGap proves separation.
        /// </summary>
        private static bool IsSeparated(
            double deltaX,
            double deltaZ,
            double firstHalfWidth,
            double firstHalfLength,
            double firstXAxisX,
            double firstXAxisZ,
            double firstZAxisX,
            double firstZAxisZ,
            double secondHalfWidth,
            double secondHalfLength,
            double secondXAxisX,
            double secondXAxisZ,
            double secondZAxisX,
            double secondZAxisZ,
            double axisX,
            double axisZ,
            double safetyGap)
        {
            double centerDistance = System.Math.Abs(deltaX * axisX + deltaZ * axisZ);
            double firstExtent =
                firstHalfWidth * System.Math.Abs(firstXAxisX * axisX + firstXAxisZ * axisZ) +
                firstHalfLength * System.Math.Abs(firstZAxisX * axisX + firstZAxisZ * axisZ);
            double secondExtent =
                secondHalfWidth * System.Math.Abs(secondXAxisX * axisX + secondXAxisZ * axisZ) +
                secondHalfLength * System.Math.Abs(secondZAxisX * axisX + secondZAxisZ * axisZ);
            return centerDistance > firstExtent + secondExtent + safetyGap;
        }

        /// <summary>
        /// Player's half extent along the forward direction; non-finite input, or any result below
        /// 0.5, gives 0.5.
        /// </summary>
        public static float GetPlayerProjectedHalfExtent(float halfExtentX, float halfExtentZ, float forwardYawDegrees)
        {
            if (float.IsNaN(halfExtentX) || float.IsInfinity(halfExtentX) ||
                float.IsNaN(halfExtentZ) || float.IsInfinity(halfExtentZ))
                return MinimumPlayerHalfExtent;
            double theta = forwardYawDegrees * Math.PI / 180.0;
            float extent = (float)(Math.Abs(Math.Sin(theta)) * Math.Max(0f, halfExtentX) +
                                   Math.Abs(Math.Cos(theta)) * Math.Max(0f, halfExtentZ));
            return Math.Max(MinimumPlayerHalfExtent, extent);
        }

        /// <summary>
        /// Offset 2, boat extent 3, player extent 0.5 gives max(2, 3 + 0.5 + 0.75) = 4.25, so the
        /// hull clears the player by the gap.
        /// </summary>
        public static float GetPreferredCenterDistance(float configuredForwardOffset, float boatHalfExtent, float playerHalfExtent)
        {
            return Math.Max(
                configuredForwardOffset,
                Math.Max(0f, boatHalfExtent) + Math.Max(MinimumPlayerHalfExtent, playerHalfExtent) + PlayerHullGap);
        }

        /// <summary>
        /// Two poses straight ahead: at the heading yaw the hull's length faces the player, so its
        /// distance uses halfLength; at yaw -90 it is turned sideways and uses halfWidth.
        /// </summary>
        public static IEnumerable<(BoatPlacementPoint Point, float Yaw)> PreferredPoses(
            float x, float z, float forwardYawDegrees, float forwardOffset,
            float halfWidth, float halfLength, float playerExtent)
        {
            float headingYaw = NormalizeYaw(forwardYawDegrees);
            float headingDistance = GetPreferredCenterDistance(forwardOffset, halfLength, playerExtent);
            float counterClockwiseDistance = GetPreferredCenterDistance(forwardOffset, halfWidth, playerExtent);
            yield return (AtDistance(x, z, forwardYawDegrees, headingDistance, 0f), headingYaw);
            yield return (AtDistance(x, z, forwardYawDegrees, counterClockwiseDistance, 0f), NormalizeYaw(forwardYawDegrees - 90f));
        }

        /// <summary>
        /// Fans nine slots on each ring from SearchDistances; each yaw appears only once the ring
        /// reaches that yaw's own minimum distance, and the exact pose PreferredPoses already
        /// yields is skipped.
        /// </summary>
        public static IEnumerable<(BoatPlacementPoint Point, float Yaw)> FallbackPoses(
            float x, float z, float forwardYawDegrees, float headingMinimumDistance,
            float counterClockwiseMinimumDistance, float maximumDistance)
        {
            float minimumDistance = Math.Min(headingMinimumDistance, counterClockwiseMinimumDistance);
            // Yields nothing when the maximum is below the smaller minimum.
            if (maximumDistance < minimumDistance) yield break;
            float headingYaw = NormalizeYaw(forwardYawDegrees);
            float counterClockwiseYaw = NormalizeYaw(forwardYawDegrees - 90f);
            foreach (float distance in SearchDistances(minimumDistance, headingMinimumDistance, counterClockwiseMinimumDistance, maximumDistance))
            {
                for (int slot = 0; slot < PositionsPerRing; slot++)
                {
                    BoatPlacementPoint point = AtDistance(x, z, forwardYawDegrees, distance, GetForwardSearchAngle(slot));
                    if (distance >= headingMinimumDistance && !IsPreferredPose(
                        point, headingYaw, x, z, forwardYawDegrees, headingMinimumDistance, headingYaw))
                        yield return (point, headingYaw);
                    if (distance >= counterClockwiseMinimumDistance && !IsPreferredPose(
                        point, counterClockwiseYaw, x, z, forwardYawDegrees, counterClockwiseMinimumDistance, counterClockwiseYaw))
                        yield return (point, counterClockwiseYaw);
                }
            }
        }

        /// <summary>
        /// Largest of the clearance offset and both minima, plus the non-negative configured
        /// radius.
        /// </summary>
        public static float GetMaximumSearchDistance(
            float configuredRadius, float clearanceOffset,
            float headingMinimumDistance, float counterClockwiseMinimumDistance)
        {
            return Math.Max(clearanceOffset, Math.Max(headingMinimumDistance, counterClockwiseMinimumDistance))
                + Math.Max(0f, configuredRadius);
        }

        /// <summary>
        /// C# remainder keeps the dividend's sign, so negatives are shifted up: -90 gives 270 and
        /// 450 gives 90.
        /// </summary>
        public static float NormalizeYaw(float yawDegrees)
        {
            yawDegrees %= 360f;
            return yawDegrees < 0f ? yawDegrees + 360f : yawDegrees;
        }

        /// <summary>
        /// Tests candidates in Candidates order and stops at the first that passes; on no match
        /// result is default and the return is false.
        /// </summary>
        public static bool TryFindFirst(
            float x,
            float z,
            float forwardYawDegrees,
            float forwardOffset,
            float radius,
            Func<BoatPlacementPoint, bool> isValid,
            out BoatPlacementPoint result)
        {
            foreach (BoatPlacementPoint candidate in Candidates(x, z, forwardYawDegrees, forwardOffset, radius))
            {
                if (isValid(candidate))
                {
                    result = candidate;
                    return true;
                }
            }

            result = default;
            return false;
        }

        /// <summary>
        /// Slot 1 gives fanStep 1 with sign -1, so -11.25; slot 2 gives +11.25; slot 8 gives +45.
        /// </summary>
        private static float GetForwardSearchAngle(int slot)
        {
            if (slot == 0) return 0f;
            int fanStep = (slot + 1) / 2;
            int sign = slot % 2 == 0 ? 1 : -1;
            return sign * ForwardHalfAngleDegrees * fanStep / 4f;
        }

        /// <summary>
        /// Merges both minima, steps of 2 and the maximum, then sorts and drops near-duplicates;
        /// min 3, heading 3, counterclockwise 4, max 8 gives 3, 4, 5, 7, 8.
        /// </summary>
        private static IEnumerable<float> SearchDistances(
            float minimumDistance,
            float headingMinimumDistance,
            float counterClockwiseMinimumDistance,
            float maximumDistance)
        {
            var distances = new List<float> { minimumDistance, headingMinimumDistance, counterClockwiseMinimumDistance };
            for (float distance = minimumDistance + Step; distance < maximumDistance; distance += Step)
                distances.Add(distance);
            distances.Add(maximumDistance);
            distances.Sort();
            float previous = float.NegativeInfinity;
            foreach (float distance in distances)
            {
                if (distance - previous < 0.0001f) continue;
                previous = distance;
                yield return distance;
            }
        }

        /// <summary>
        /// Exact match within 0.0001 on position and yaw, used only to skip the pose already
        /// offered first.
        /// </summary>
        private static bool IsPreferredPose(
            BoatPlacementPoint point, float yaw, float x, float z, float forwardYawDegrees,
            float preferredDistance, float preferredYaw)
        {
            BoatPlacementPoint preferred = AtDistance(x, z, forwardYawDegrees, preferredDistance, 0f);
            return Math.Abs(point.X - preferred.X) < 0.0001f && Math.Abs(point.Z - preferred.Z) < 0.0001f &&
                Math.Abs(NormalizeYaw(yaw) - NormalizeYaw(preferredYaw)) < 0.0001f;
        }

        /// <summary>
        /// Yaw 90 at distance 2 from the origin gives roughly (2, 0).
        /// </summary>
        private static BoatPlacementPoint AtDistance(float x, float z, float yawDegrees, float distance, float angleDegrees)
        {
            double theta = (yawDegrees + angleDegrees) * Math.PI / 180.0;
            return new BoatPlacementPoint(
                x + (float)Math.Sin(theta) * distance,
                z + (float)Math.Cos(theta) * distance);
        }
    }
}
