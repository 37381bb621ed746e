/*
 * Parses, checks and labels a saved station priority list whose keys are joined by '|'.
 */
namespace TallaTix.Efficiencies
{
    using System;
    using System.Linq;

    internal static class StationPriority
    {
        internal const int Limit = 3;

        internal static string[] Read(string saved)
        {
            return string.IsNullOrEmpty(saved) ? Array.Empty<string>() : saved.Split('|');
        }

        internal static bool Valid(string saved, Func<string, bool> accepts)
        {
            // An empty string reads as zero keys and is valid; it must have at most 3 unique,
            // non-empty keys that the callback accepts, and at most 1024 chars.
            if (saved == null || saved.Length > 1024) return false;
            var keys = Read(saved);
            return keys.Length <= Limit && keys.Distinct().Count() == keys.Length && keys.All(k => k.Length > 0 && accepts(k));
        }

        internal static string Label(string saved, Func<string, string> label)
        {
            // For example, "a|b" becomes "A > B" when label uppercases each key.
            return string.IsNullOrEmpty(saved) ? "Off" : string.Join(" > ", Read(saved).Select(label));
        }
    }
}
