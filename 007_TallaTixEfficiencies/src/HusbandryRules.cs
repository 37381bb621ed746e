/*
 * Small pure formulas for animal feeding and breeding limits, chances and speeds, with rank
 * scaling handed to ForgeRules.
 */
using System;
using TallaTix.Blacksmithing;

namespace TallaTix.Efficiencies;

internal static class HusbandryRules
{
    /// <summary>
    /// Wanted 5, available 3, occupied 8, capacity 10 gives min(3, 2) = 2; a full or overfull
    /// container gives 0.
    /// </summary>
    internal static int TransferUnits(int wanted, int available, int occupied, int capacity)
    { return Math.Max(0, Math.Min(Math.Min(wanted, available), capacity - occupied)); }
    /// <summary>
    /// Only a strictly newer value counts as a meal.
    /// </summary>
    internal static bool ConfirmedMeal(long previous, long current) { return current > previous; }
    /// <summary>
    /// Extra is clamped to 0..10 and scaled by the rank chance over 100, rounded up; if that chance
    /// were 50, extra 10 would add 5.
    /// </summary>
    internal static int Limit(int original, int rank, int extra)
    { return original + (int)Math.Ceiling(Math.Min(10, Math.Max(0, extra)) * ForgeRules.Chance(rank, 25, 100f) / 100f); }
    internal static int BirthLevel(int inherited, int rank, int chance, double roll)
    {
        // Only levels 1 and 2 can rise by one; the configured chance is capped at 25 before
        // ForgeRules uses it.
        return inherited >= 1 && inherited < 3 && roll * 100 < ForgeRules.Chance(rank, 50, Math.Min(25, Math.Max(0, chance))) ? inherited + 1 : inherited;
    }
    internal static bool SaveMeal(int rank, int maxChance, double roll) { return roll * 100 < ForgeRules.Chance(rank, 25, maxChance); }
    internal static bool HasBirthSpace(int adults, int young, int limit) { return adults + young < limit; }
    /// <summary>
    /// Counts of 1 or less stay as they are; 10 at speed 1.5 gives ceil(6.67) = 7.
    /// </summary>
    internal static int CourtshipPoints(int normal, float speed)
    { return normal > 1 ? (int)Math.Ceiling(normal / speed) : normal; }
    /// <summary>
    /// Rank 0 or below gives 1 without calling ForgeRules.
    /// </summary>
    internal static float Speed(int rank, float cap) { return rank <= 0 ? 1f : ForgeRules.Speed(rank, cap); }
    internal static float BreedingSpeed(int rank, float baseline, float skillCap)
    { return baseline * Speed(rank, skillCap); }
    internal static float MealXp(int rank, float needed) { return ForgeRules.TrainingXp(rank, needed, 1f); }
}
