/*
 * Holds the number rules for Sailing: force and rudder multipliers, hull and cargo unlock levels,
 * a per-captain tailwind roll, and the 10-second training step.
 */
namespace TallaTix.Efficiencies
{
    using System;
    using BlacksmithingRules = TallaTix.Blacksmithing.ForgeRules;

    internal static class SailingRules
    {
        public const float TrainingSeconds = 10f;

        public static float Propulsion(int level, float cap) => BlacksmithingRules.Speed(level, cap);
        /// <summary>
        /// For example, level 50 gives 1.5; levels above 100 are capped at 2.0; levels below 1 give
        /// 1.
        /// </summary>
        public static float Rudder(int level) => level < 1 ? 1f : 1f + .01f * Math.Min(100, level);
        public static float Hull(int level) => 1f + BlacksmithingRules.Chance(level, 25, 1f);

        /// <summary>
        /// Levels 50, 80 and 100 give 1, 2 and 3 extra rows.
        /// </summary>
        public static int Rows(int level) => level < 50 ? 0 : level < 80 ? 1 : level < 100 ? 2 : 3;

        public static float RescaleHealth(float current, float oldMax, float newMax)
        {
            // The ratio is clamped to 0–1; when oldMax is zero or less, current is returned
            // unchanged.
            return oldMax <= 0 ? current : newMax * Math.Max(0f, Math.Min(1f, current / oldMax));
        }

        public static bool Tailwind(int level, long creator, uint objectId, long captain, long window)
        {
            // A missing captain or a level of 0 or below never gets a tailwind; level 100 always
            // does.
            if (level <= 0 || captain == 0) return false;
            if (level >= 100) return true;
            // Mixes the ship, captain and window through multiplies and shifts into one value that
            // is the same for the same inputs.
            var z = creator ^ objectId * unchecked((long)0xD6E8FEB86659FD93) ^ captain * unchecked((long)0x9E3779B97F4A7C15) ^ window * unchecked((long)0xBF58476D1CE4E5B9);
            z = (z ^ (long)((ulong)z >> 30)) * unchecked((long)0xBF58476D1CE4E5B9);
            z = (z ^ (long)((ulong)z >> 27)) * unchecked((long)0x94D049BB133111EB);
            // Passes when the value mod 10000 is below level×100; for example, level 40 passes for
            // results 0–3999.
            return ((ulong)(z ^ (long)((ulong)z >> 31)) % 10000) < (ulong)(level * 100);
        }

        public static bool Advance(ref float elapsed, float seconds)
        {
            // Gaps of zero or less, or of more than 2 seconds, add nothing.
            if (seconds <= 0 || seconds > 2) return false;
            elapsed += seconds;
            if (elapsed < TrainingSeconds) return false;
            elapsed -= TrainingSeconds;
            return true;
        }
    }
}
