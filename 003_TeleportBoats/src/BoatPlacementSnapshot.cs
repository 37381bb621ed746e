/*
 * Immutable capture of a boat's hull dimensions, local boarding anchors, anchor source label and
 * optional waterline offset, so placement can run from these numbers alone. Only TryCreate builds
 * one, and only after validating the dimensions.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace TeleportBoats
{
    internal sealed class BoatPlacementSnapshot
    {
        private BoatPlacementSnapshot(
            float halfWidth,
            float halfLength,
            float halfHeight,
            float hullCenterY,
            ReadOnlyCollection<BoatPlacementPoint> boardingAnchors,
            string boardingAnchorSource,
            float? sourceWaterlineOffset)
        {
            HalfWidth = halfWidth;
            HalfLength = halfLength;
            HalfHeight = halfHeight;
            HullCenterY = hullCenterY;
            BoardingAnchors = boardingAnchors;
            BoardingAnchorSource = boardingAnchorSource;
            SourceWaterlineOffset = sourceWaterlineOffset;
        }

        public float HalfWidth { get; }
        public float HalfLength { get; }
        public float HalfHeight { get; }
        public float HullCenterY { get; }
        public IReadOnlyList<BoatPlacementPoint> BoardingAnchors { get; }
        public string BoardingAnchorSource { get; }
        public float? SourceWaterlineOffset { get; }

        /// <summary>
        /// Fails with a null snapshot when the footprint is unsupported, halfHeight is not finite
        /// or not within (0, 32], or hullCenterY is not finite.
        /// </summary>
        public static bool TryCreate(
            float halfWidth,
            float halfLength,
            float halfHeight,
            float hullCenterY,
            IEnumerable<BoatPlacementPoint> localBoardingAnchors,
            string boardingAnchorSource,
            out BoatPlacementSnapshot snapshot,
            float? sourceWaterlineOffset = null)
        {
            snapshot = null;
            if (!BoatPlacementSearch.IsSupportedFootprint(halfWidth, halfLength) ||
                !IsFinite(halfHeight) || halfHeight <= 0f || halfHeight > 32f ||
                !IsFinite(hullCenterY)) return false;

            // Anchors are copied into a new list exposed read-only, so later changes to the
            // caller's sequence do not reach the snapshot; a null sequence becomes an empty list.
            var anchors = new List<BoatPlacementPoint>();
            if (localBoardingAnchors != null) anchors.AddRange(localBoardingAnchors);
            // A non-finite or positive waterline offset is dropped to null rather than failing
            // creation, the same rule GetLandingRootHeight applies.
            if (sourceWaterlineOffset.HasValue &&
                (!IsFinite(sourceWaterlineOffset.Value) || sourceWaterlineOffset.Value > 0f))
                sourceWaterlineOffset = null;
            // A null anchor source is stored as an empty string.
            snapshot = new BoatPlacementSnapshot(
                halfWidth,
                halfLength,
                halfHeight,
                hullCenterY,
                anchors.AsReadOnly(),
                boardingAnchorSource ?? string.Empty,
                sourceWaterlineOffset);
            return true;
        }

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
