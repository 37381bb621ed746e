/*
 * Rewrites the label and help text of each known configuration descriptor, keyed by its StableId,
 * then sets bounds on every descriptor whose Kind is "Number" and appends a range hint to its
 * help. The first pass chooses wording by Scope, so player and non-player copies of one setting
 * read differently. The second pass must run after the first, so that the range hint follows the
 * help just written instead of being lost when the help is reassigned.
 */
using System.Linq;
using Branomex.Shared.ConfigurationUi;

namespace TeleportBoats
{
    internal static class BoatConfigurationUiModel
    {
        internal static void Apply(ModuleConfigurationView view)
        {
            foreach (ConfigurationDescriptor descriptor in view.Descriptors)
            {
                switch (descriptor.StableId)
                {
                    case "Boats.Enabled":
                        // Scope "Player" gets the short label; any other scope, including a
                        // missing one, gets the "Allow" wording that describes a server-wide
                        // permission.
                        descriptor.Label = descriptor.Scope == "Player" ? "Boat Transport" : "Allow Boat Transport";
                        descriptor.Help = descriptor.Scope == "Player"
                            ? "Your preference can turn boat transport off, subject to server rules."
                            : "The server-wide setting for boat transport. Player preferences can only restrict it.";
                        break;
                    case "Boats.SearchRadius":
                        descriptor.Label = "Boat Search Distance";
                        descriptor.Help = "Maximum distance from you to find a boat.";
                        break;
                    case "Boats.Teleport.Portals.Enabled":
                        // For player scope the prefix is empty, giving "Boat Transport Through
                        // Portals"; otherwise it reads "Allow Boat Transport Through Portals".
                        descriptor.Label = (descriptor.Scope == "Player" ? "" : "Allow ") + "Boat Transport Through Portals";
                        descriptor.Help = descriptor.Scope == "Player"
                            ? "Your preference for taking boats through portals, subject to server rules."
                            : "Allows boats to travel through portals, subject to world rules.";
                        break;
                    case "Boats.Teleport.Dungeons.Enabled":
                        descriptor.Label = (descriptor.Scope == "Player" ? "" : "Allow ") + "Boat Transport Through Dungeons";
                        descriptor.Help = descriptor.Scope == "Player"
                            ? "Your preference for taking boats through dungeon entrances, subject to server rules."
                            : "Allows boats to travel through dungeon entrances and exits, subject to world rules.";
                        break;
                    case "Placement.ForwardOffset":
                        descriptor.Label = "Boat Landing Forward Offset";
                        descriptor.Help = "Minimum distance ahead of your arrival point for boat placement.";
                        break;
                    case "Placement.Radius":
                        descriptor.Label = "Maximum Boat Landing Distance";
                        descriptor.Help = "Maximum distance from your arrival point to a boat landing candidate.";
                        break;
                }
            }

            // Covers every numeric descriptor, including ones the switch above does not name,
            // which keep their own help and only gain the hint.
            foreach (ConfigurationDescriptor descriptor in view.Descriptors.Where(r => r.Kind == "Number"))
            {
                descriptor.Minimum = 0;
                // Only the search radius may reach 500; every other number is capped at 100.
                descriptor.Maximum = descriptor.StableId == "Boats.SearchRadius" ? 500d : 100d;
                // Forward offset gets fixed text naming the placement radius; other numbers build
                // the hint from Maximum, e.g. Placement.Radius ends with "at most 100.".
                string constraint = descriptor.StableId == "Placement.ForwardOffset"
                    ? "Enter a number greater than zero and at most 100; it cannot exceed the placement radius."
                    : "Enter a number greater than zero and at most " + descriptor.Maximum + ".";
                // Empty or whitespace help becomes the hint alone, so no leading space appears.
                descriptor.Help = string.IsNullOrWhiteSpace(descriptor.Help)
                    ? constraint
                    : descriptor.Help + " " + constraint;
            }
        }
    }
}
