using System;
using TallaTix.Blacksmithing;

namespace TallaTix.Efficiencies;

/// <summary>Grid, seed and harvest arithmetic for planted plots.</summary>
internal static class FarmPlot
{
	/// <summary>The id a planted tier wears is its base pickable's name with this prefix.</summary>
	internal const string GrownPrefix = "RFH_Grown_";

	/// <summary>
	/// The rectangle has 4 columns across and 10 rows forward, so a full pass visits 40 cells.
	/// </summary>
	public const int Columns = 4, Rows = 10;

	/// <summary>
	/// Waiting wins over ripe, so a plot that is still waiting keeps growing even if it reads as
	/// ripe.
	/// </summary>
	internal static FarmPhase AfterGrowthCheck(bool waiting, bool ripe) =>
		waiting ? FarmPhase.Growing : ripe ? FarmPhase.Harvesting : FarmPhase.Planting;

	/// <summary>The natural forageables, by prefab name; a planted tier counts as its base pickable.</summary>
	internal static bool IsForagePrefab(string prefab)
	{
		// Strip the prefix so a planted tier matches the same names as its base pickable.
		if (prefab.StartsWith(GrownPrefix, StringComparison.Ordinal)) prefab = prefab[GrownPrefix.Length..];
		return prefab switch
		{
			"BlueberryBush" or "Pickable_SmokePuff" or "Pickable_Mushroom" or "Pickable_Thistle" or "Pickable_Mushroom_yellow"
				or "Pickable_Mushroom_blue" or "Pickable_Dandelion" or "RaspberryBush" or "CloudberryBush" or "LingonberryBush"
				or "Pickable_Fiddlehead" => true,

			_ => false
		};
	}

	/// <summary>One cell of a square of the given rings per call, resuming where the previous call stopped.</summary>
	public static (int x, int z) Cell(ref int cursor, int rings)
	{
		// Example: rings 1 gives side 3 and 9 cells. Index 0 is (-1,-1) and index 4 is the centre
		// (0,0).
		var side = 2 * rings + 1;
		// The modulo keeps a cursor left over from a larger square inside this one.
		var index = cursor % (side * side);
		cursor = (index + 1) % (side * side);
		return (index % side - rings, index / side - rings);
	}

	/// <summary>Whether a point lies within the square of the given rings and within 2m of height.</summary>
	public static bool Inside(float x, float z, float heightDifference, int rings, float spacing)
	{
		// Cell centres reach rings*spacing, and half a cell more covers their edges. Example:
		// rings 2 and spacing 1 give 2.5.
		var reach = (rings + 0.5f) * spacing;
		return Math.Abs(x) <= reach && Math.Abs(z) <= reach && Math.Abs(heightDifference) < 2f;
	}

	/// <summary>One cell of the rectangle in front of the plot per call, resuming where the previous call stopped.</summary>
	public static (float x, float z) RectangleCell(ref int cursor)
	{
		// Example: index 5 gives (-0.5, 2). Columns sit at -1.5..1.5 and rows at 1..10, so no cell
		// is at the plot itself.
		var index = cursor % (Columns * Rows);
		cursor = (index + 1) % (Columns * Rows);
		return (index % Columns - 1.5f, index / Columns + 1);
	}

	/// <summary>Whether a point lies within the rectangle in front of the plot and within 2m of height.</summary>
	public static bool InRectangle(float x, float z, float height, float gap) => Math.Abs(x) < 2f * gap && z > 0.5f * gap && z < (Rows + 0.5f) * gap && Math.Abs(height) < 2f;

	/// <summary>Whether cell `index` of `cells` uses a seed, spreading the seeds owed evenly over the grid.</summary>
	public static bool SeedCell(int index, int cells, int seedCost, int seedsProduced)
	{
		// Example: 40 cells, cost 1 and 3 produced give ceil(10) = 10 seeded cells.
		var seededCells = (int)Math.Ceiling((double)cells * seedCost / (seedCost + seedsProduced));
		// True exactly when the scaled index crosses a whole number. Across indices 0..cells-1
		// that happens seededCells times, evenly spaced: with 10 of 40 it is every fourth cell,
		// starting at index 3.
		return index * seededCells / cells != (index + 1) * seededCells / cells;
	}

	/// <summary>
	/// Soil requirements only matter while soil is enforced.
	/// </summary>
	public static bool NeedsCultivation(bool enforceSoil, bool growthRequiresSoil, bool placementRequiresSoil)
		=> enforceSoil && (growthRequiresSoil || placementRequiresSoil);

	/// <summary>How many cells a seed covers: a running reserve is used first, otherwise the rank decides.</summary>
	public static (bool consumesStock, bool spent, int rest) UseSeed(int rank, int remaining, double roll)
	{
		// A reserve above zero is used before the rank is rolled again.
		var cells = remaining > 0 ? remaining : ForgeRules.Tier(rank, 25, roll, 100f, 50f, 25f);
		// Example: reserve 3 gives (false, true, 2). A rolled 1 with no reserve gives (true,
		// false, 0).
		return (cells <= 1, remaining > 0 || cells > 1, cells - 1);
	}

	/// <summary>A same-item extra merges into the main stack.</summary>
	internal static (int main, int extra) HarvestStacks(int primary, int extra, bool sameItem) => sameItem ? (checked(primary + extra), 0) : (primary, extra);

	/// <summary>A planted tier multiplies the base count; otherwise the native bonus is added.</summary>
	public static int HarvestAmount(int baseCount, int nativeBonus, int plantedTier) => plantedTier > 0 ? baseCount * plantedTier : baseCount + nativeBonus;
}
