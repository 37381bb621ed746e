/*
 * Chooses the reason shown to a player whose boat stays behind after a transition, and maps that
 * reason to a translation key. A placement outcome string outranks the record flags, and a null
 * result means no reason is reported.
 */
namespace TeleportBoats
{
    internal static class BoatLeaveBehindReasonPolicy
    {
        public static BoatLeaveBehindReason? Select(string outcome, bool missingRecord, bool ownershipFailure, bool occupied, bool writeUnverified)
        {
            // An unverified write or a snapback outcome reports nothing, even if other flags are
            // set.
            if (writeUnverified || outcome == "snapback-or-unobserved") return null;
            BoatLeaveBehindReason? mapped = outcome switch
            {
                "no-water" => BoatLeaveBehindReason.NoWater,
                "obstructed-landing" or "boat-obstructed-landing" or "outside-placement-radius" or "placement-budget-exhausted" or "hull-geometry-unavailable" => BoatLeaveBehindReason.NoSpace,
                _ => null,
            };
            // The outcome decides first: "no-water" with occupied set still yields NoWater.
            if (mapped.HasValue) return mapped.Value;
            // Flag order matters: a missing record beats occupied, and occupied beats an ownership
            // failure.
            if (missingRecord) return BoatLeaveBehindReason.BoatUnavailable;
            if (occupied) return BoatLeaveBehindReason.BoatOccupied;
            if (ownershipFailure) return BoatLeaveBehindReason.BoatUnavailable;
            return null;
        }

        /// <summary>
        /// Any reason other than the three named ones falls back to the boat-unavailable key.
        /// </summary>
        public static string TranslationKey(BoatLeaveBehindReason reason) => reason switch
        {
            BoatLeaveBehindReason.NoWater => "$tboat_reason_no_water",
            BoatLeaveBehindReason.NoSpace => "$tboat_reason_no_space",
            BoatLeaveBehindReason.BoatOccupied => "$tboat_reason_boat_occupied",
            _ => "$tboat_reason_boat_unavailable",
        };
    }
}
