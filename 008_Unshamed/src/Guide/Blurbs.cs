/*
 * Supplies the Guide write-up for an achievement. For looks the achievement's m_id up in the Text
 * table and returns a fixed fallback message when the id has no entry, so callers always get a
 * non-null string. Most entries are single paragraphs, but DeathByAllTypes and DeathByTreeAll hold
 * \n-separated lines, so whatever displays the result has to cope with line breaks. KillCredit is
 * appended to the single-boss kills, the all-bosses and mini-boss entries and both
 * creature-hunting entries, and SpiritCaller goes only into the creature-hunting pair. Editing
 * either shared paragraph therefore changes every entry that uses it.
 */
using System.Collections.Generic;

namespace Unshamed.Guide
{
    // Per-achievement write-ups for the Guide panel, keyed by the achievement's id, so the same
    // text covers every difficulty tier of a multi-tier achievement.
    internal static class Blurbs
    {
        /// <summary>
        /// Internal, so other code in the assembly can show the same paragraph. Entries join it
        /// after a sentence that ends in ". ", as in "Kill Eikthyr. " + KillCredit, so it should
        /// keep starting with a capital letter and ending with a full stop. Being const, its value
        /// is fixed at compile time, so Text's static initializer can concatenate it without any
        /// dependence on the order in which static fields are initialized. SoloBoss and
        /// MultiplayerBoss don't append it, because their text explains credit on its own terms.
        /// </summary>
        internal const string KillCredit =
            "Kill credit goes to every player who damaged it at any point and is still online when it dies, the last hit doesn't matter. Damage from your tames doesn't put you on the list.";
        /// <summary>
        /// Private and used only by KillAllCreatures and KillAllCreaturesHard. In both of them it
        /// is followed by " " + KillCredit, so the space that separates the two paragraphs comes
        /// from the entry and not from either constant. It is const for the same reason as
        /// KillCredit: its value is available while Text is being built. If a third entry needs it,
        /// repeat the same " " joining so the spacing stays consistent.
        /// </summary>
        private const string SpiritCaller =
            "The Spirit Caller staff's wolf, boar, moose and bjorn summons are on the list too, as their own entries (vanilla gives them no name, they show as Wolf spiritcaller and so on). They're friendly, so you need the Butcher knife or PvP on to hurt them, and they have to actually die: unsummoning one or walking away from it doesn't count.";

        /// <summary>
        /// Looks the id up with the dictionary's default string comparer, which is ordinal and
        /// case-sensitive. An id such as "boss1eikthyr" therefore misses and gets the fallback text
        /// rather than the Eikthyr write-up. A null m_id makes TryGetValue throw
        /// ArgumentNullException instead of falling back, so the achievement must carry an id.
        /// Achievements from mods, or vanilla ones missing from the table, always land on the
        /// fallback, which points the reader to the details list.
        /// </summary>
        internal static string For(Achievement a) =>
            Text.TryGetValue(a.m_id, out var s) ? s :
            "No write-up for this one, it isn't a vanilla achievement I know about. The list on the right is what it actually checks.";

        /// <summary>
        /// Built once when the class is first used, with indexer-style initializers. Because of
        /// that, a repeated key silently replaces the earlier text instead of throwing as Add-style
        /// initializers would, so keep each id unique. Figures in the prose, such as 500 pieces, 49
        /// m, 10,350 m, 115% or the 16 death causes, are plain text. Nothing here ties them to the
        /// values the achievement checks use, so they have to be kept in step by hand.
        /// </summary>
        private static readonly Dictionary<string, string> Text = new Dictionary<string, string>
        {
            ["FirstDeath"] = "Die once. Any cause at all.",
            ["Arrived"] = "Spawn into a world once. \"The tenth world\" is Valheim itself in the lore, it is not asking you to visit ten worlds.",
            ["BigFish"] = "Catch a quality 4 fish on a fishing rod. That's the [4] shown after its name when you hover it. " +
                "A fish grabbed by hand out of the water doesn't count, the stat only moves when a catch comes in on the rod.",
            ["GrindFish"] = "Catch one of each of the 12 fish on a rod: Perch, Pike, Tuna, Tetra, Trollfish, Giant Herring, Grouper, Coral Cod, " +
                "Anglerfish, Northern Salmon, Magmafish and Pufferfish. Hand-grabbed fish don't count.",

            ["Boss1Eikthyr"] = "Kill Eikthyr. " + KillCredit,
            ["Boss2Elder"] = "Kill The Elder. " + KillCredit,
            ["Boss3Bonemass"] = "Kill Bonemass. " + KillCredit,
            ["Boss4Moder"] = "Kill Moder. " + KillCredit,
            ["Boss5Yagluth"] = "Kill Yagluth. " + KillCredit,
            ["Boss6Queen"] = "Kill The Queen. " + KillCredit,
            ["Boss7Fader"] = "Kill Fader. " + KillCredit,
            ["Boss8FrozenKing"] = "Kill Kall Fimbulbringer, the Deep North boss. It's his final phase that registers as the kill. " + KillCredit,

            ["SoloBoss"] = "Kill any boss where you were the only player who damaged it. " +
                "Friends can stand and watch, they just can't land a single hit, and one who hit it and then logged off still counts against you.",
            ["MultiplayerBoss"] = "Kill any boss that at least two different players damaged. Everyone who hit it gets the achievement.",
            ["AllBosses"] = "Kill all eight bosses on any difficulty: Eikthyr, The Elder, Bonemass, Moder, Yagluth, The Queen, Fader and Kall Fimbulbringer. " + KillCredit,
            ["AllBossesNormal"] = "Kill all eight bosses with the world's Combat modifier on Normal, Hard or Very hard at the moment of each kill. " +
                "Kills on Easy, Very easy or Casual don't count, and neither do kills from before you changed the setting. " + KillCredit,
            ["AllBossesHard"] = "Kill all eight bosses with the world's Combat modifier on Hard or Very hard at the moment of each kill. " + KillCredit,
            ["AllMiniBosses"] = "Kill Hildir's three quest bosses and Lord Reto: Brenna (Black Forest), Geirrhafa (Mountains), " +
                "both Plains brothers (the list has one entry for Zil & Thungr and a separate one for Zil), and Lord Reto in the Ashlands. " + KillCredit,

            ["BuildDyrnwyn"] = "Craft Dyrnwyn from its recipe. It has to actually come out of crafting.",

            ["KillAllCreatures"] = "Kill one of every creature on the list. The list is built when you load in, from every creature prefab " +
                "flagged for this achievement, so a modded creature cloned from a vanilla one can end up on it too. The details list on the right is your exact list, with the ones you still need at the top. " +
                SpiritCaller + " " + KillCredit,
            ["KillAllCreaturesHard"] = "Same list as The Hunter, but each kill has to happen with the world's Combat modifier on Hard or Very hard. " + SpiritCaller + " " + KillCredit,
            ["FindAllTrophies"] = "Pick up one of every trophy. The list is every trophy item loaded (mod trophies included) minus a few Iron Gate excluded. " +
                "Trophies you already carry get counted the next time your inventory changes, so move them around if old ones aren't showing.",

            ["AllFoodEaten"] = "Eat one of every item that fills a food slot. The list is built from every loaded item with a food value, so modded food makes it longer. " +
                "Meads and potions aren't food and aren't on it.",
            ["AllFoodCooked"] = "Make one of every dish. That's everything with a food value that comes out of a crafting recipe (the cauldron, mostly) plus " +
                "everything with a food value a cooking station turns out: the grill, the iron cooking station, the oven. Pulling cooked meat off the grill counts.",

            ["AllItemCraft"] = "Craft one of every recipe that needs a crafting station, minus the handful Iron Gate excluded. " +
                "Taking finished food off a cooking station counts as crafting it. Modded recipes with a station are on the list too, which can make this a lot longer in a modded game.",
            ["AllWeaponCraft"] = "Craft one of every weapon that has a recipe, minus Iron Gate's exclusions.",

            ["AllBuildPieces"] = "Place one of every build piece on every tool that can deconstruct pieces (the hammer, plus any modded tool that allows removal). " +
                "The repair \"piece\" isn't on it. The details list shows exactly which pieces are left.",
            ["GrindBuild"] = "Place 500 pieces with a tool that trains Crafting (the hammer). The catch: every piece you remove puts you one placement in debt, " +
                "up to 20, and those placements pay the debt off without counting. Tear down and rebuild and you're treading water. The debt isn't saved, relogging clears it.",

            ["BuildHigh"] = "Place a piece at least 49 m above whatever terrain is straight below it. It also has to sit on your own foundation: " +
                "a line straight down from it has to pass through at least 5 pieces, and more than 45% of those have to be ones you placed. " +
                "No terrain within 200 m below means no reading.",
            ["BuildHighWorld"] = "Place a piece outdoors at world height 432 or more (sea level is 30). Height alone isn't enough, it has to sit on your own foundation: " +
                "a line straight down from it (up to 200 m) has to pass through at least 5 build pieces, and more than 45% of those have to be ones you placed. " +
                "Terrain and rock don't count toward that, so a single piece dropped on a tall peak gives no reading. Stack a tower of 5+ of your own pieces and place the last one on top, above 432. " +
                "Build up from a mountain peak.",

            ["BuildHouse"] = "Have your own placed pieces loaded around you with these build menu tags: Floor 6, Wall 8, Roof 4, Furniture 1, Lighting 1, Storage 1. " +
                "It's lenient: each tag counts up to 115% of its target and the capped total has to beat 21, so being over in one tag can cover being a little short in another. " +
                "It isn't checked on every placement: the first check is your 11th piece after loading in, then every 21st piece after that, so keep placing.",
            ["BuildVillage"] = "Have your own placed pieces loaded around you with these build menu tags: Building 10, Floor 40, Wall 40, Roof 20, Architecture 10, " +
                "Furniture 10, Lighting 5, Decor 5. Lenient like The Homesteader: each tag counts up to 115% of its target and the capped total has to beat 140. " +
                "Checked on the same schedule too, every 21st piece you place.",

            ["ChildOfOdin"] = "Unlock The Pathfinder, The Toughest Viking, The Master Hunter and The Survivor. " +
                "It checks whenever another achievement unlocks and when you load in.",
            ["KingsQueens"] = "Unlock The Viking, The Explorer, The Carpenter, The Hunter, The Master Chef and The Artisan. " +
                "It checks whenever another achievement unlocks and when you load in.",

            ["DeathByAllTypes"] = "Die once to each of 16 causes. Only the hit that actually kills you counts: poisoned by a blob and finished off by a draugr is Enemy, not Poison.\n" +
                "- Enemy: a creature's attack. Other players don't count.\n" +
                "- Falling: fall damage.\n" +
                "- Drowning: running out of stamina while swimming.\n" +
                "- Burning: the burning damage over time, not the fire hit itself.\n" +
                "- Freezing: the Freezing status, cold with no frost protection.\n" +
                "- Poisoning: poison damage over time.\n" +
                "- Smoke: breathing smoke indoors.\n" +
                "- Edge of the world: going over the edge, past about 10,420 m out and dropping below the sea.\n" +
                "- Tree: a falling tree or its log landing on you.\n" +
                "- Ballista: shot by a ballista.\n" +
                "- Stalactite: a falling icicle in the frost caves.\n" +
                "- Catapult: a catapult shot.\n" +
                "- Ashlands ocean: the boiling Ashlands water.\n" +
                "- Obliterator: standing in the Obliterator.\n" +
                "- Drawbridge: a drawbridge coming down on you.\n" +
                "- Ashlands lava: lava.\n" +
                "Not on the list: other players, carts, boats, structures, cinder fire, and killing yourself.",
            ["DeathByTree"] = "Get killed by a falling tree or its log. Chop, don't run.",
            ["DeathByObliterator"] = "Die inside the Obliterator.",
            ["SailEdge"] = "Die by going over the edge of the world. Sailing out there isn't enough, " +
                "it's counted from the death: past about 10,420 m from the centre, dropping below the sea.",
            ["DeathByTreeAll"] = "Get killed by each of 10 kinds of tree. The log that kills you remembers which tree it came from, and its half logs do too.\n" +
                "- Fir and Pine: Black Forest and Meadows.\n" +
                "- Beech: Meadows.\n" +
                "- Birch and Oak: Meadows and Plains, needs a bronze axe.\n" +
                "- Swamp tree: Swamp, needs a bronze axe.\n" +
                "- Snow fir and Snow pine: Deep North. In game they both just say Timber Tree when you hover them.\n" +
                "- Yggdrasil shoot: Mistlands, needs a black metal axe.\n" +
                "- Ashlands tree: Ashlands.\n" +
                "Heads up: in the game data, some meadows and heath treasure chests, Deep North loot, glow worms, frost cores and mountain cave crystals carry a stale stat id " +
                "that lands on Death by Birch. If Birch is already green and a birch never flattened you, that's why.",

            ["ExploreNSEW"] = "Go more than 10,350 m from the centre of the world to the north, south, east and west. " +
                "It only ticks while you're moving (more than a metre every 2.5 seconds) and never while debug flying. " +
                "The world ends at 10,500 m, so it's a thin strip and mostly ocean.",
            ["ExploreNSEWNoMap"] = "Same as The Explorer, but the world has to have the No Map modifier on while you're out there.",

            ["GrindComfort"] = "Reach comfort level 20. You start at 1, get +1 for being sheltered, then each comfort piece within 10 m adds its value (only the best one from each group). " +
                "The record only updates when your base value changes, so if you're sat at 20 and nothing happens, walk out of the base and back in.",
            ["GrindCook"] = "Craft 100 consumables from a crafting menu, the cauldron mostly. It counts every item made, meads and potions included. " +
                "Bait doesn't count, and the grill and oven don't count here at all.",
            ["GrindDays"] = "Survive 30 in-game days in a row. A day counts when the morning \"Day N\" message shows while you're in the world, and " +
                "dying resets the streak to 0. Your best streak is what's kept.",
            ["GrindEat"] = "Eat 500 food items. Repeats count.",
            ["GrindForager"] = "Pick 250 berries and 250 mushrooms. Berries are raspberry, blueberry, cloudberry and lingonberry bushes plus vineberry vines. " +
                "Mushrooms are the red, yellow and blue ones, Jotun puffs, magecaps and smoke puffs. Replanted and wild both count.",
            ["GrindHarvest"] = "Harvest 500 grown crops: barley, carrots, flax, kale, oats, onions, poteitr and turnips. " +
                "Seed carrots, seed onions and seed turnips don't count, their stat id in the game data is stale.",
            ["GrindHoney"] = "Take 500 honey out of beehives. Emptying a full hive counts everything in it.",
            ["GrindLeviathan"] = "Be within 10 m of a Leviathan (measured flat, height ignored) when it dives. Every pickaxe hit on its back has a 25% chance " +
                "to make it shake, and it goes under 5 seconds later. It doesn't have to be your hit, anyone close enough when it dives gets it, so don't row off after it shakes.",
            ["GrindSail"] = "Travel 131,946 m while aboard a ship, anywhere on deck.",
            ["GrindSailHelm"] = "Travel 65,973 m while steering a ship.",
            ["GrindTreasure"] = "Open 10 buried treasure chests, the ones you dig up. Dungeon and location chests don't count. " +
                "Each chest counts once per character name.",
            ["GrindTrees"] = "Fell 500 trees yourself. Your hit has to be the one that brings it down. Logs and stumps don't count.",
        };
    }
}
