/*
 * Disables configuration UI rows whose features the server policy or the local module switch has
 * turned off, and attaches a "Disabled by server:" reason to each. Rows are only ever set to
 * disabled here, and the stored values are not changed.
 */
using System.Linq;
using Branomex.Shared.ConfigurationUi;

namespace TeleportBoats
{
    internal static class PlayerDescriptorAvailability
    {
        internal static void Apply(ModuleConfigurationView view, bool moduleEnabled, BoatServerPolicy server)
        {
            // When the module or boats as a whole are off, every row is disabled and the method
            // returns early, so the narrower portal and dungeon reasons cannot overwrite this one.
            if (!moduleEnabled || !server.Boats.Enabled)
            {
                Disable(view, _ => true, !moduleEnabled ? "The boat module is off. Saved preferences are retained." : "Boat transport is off. Saved preferences are retained.");
                return;
            }

            // The portal and dungeon checks are independent, so both can apply in the same call.
            if (!server.Boats.Teleport.Portals.Enabled)
                Disable(view, row => Under(row, "Boats.Teleport.Portals"), "Portal boat transport is off. Saved preferences are retained.");
            if (!server.Boats.Teleport.Dungeons.Enabled)
                Disable(view, row => Under(row, "Boats.Teleport.Dungeons"), "Dungeon boat transport is off. Saved preferences are retained.");
        }

        private static bool Under(ConfigurationDescriptor row, string path)
        {
            // Appending "." limits the match to rows strictly below the path:
            // "Boats.Teleport.Portals.X" matches, while the path itself and
            // "Boats.Teleport.PortalsX" do not.
            return row.StableId.StartsWith(path + ".", System.StringComparison.Ordinal);
        }

        private static void Disable(ModuleConfigurationView view, System.Func<ConfigurationDescriptor, bool> matches, string reason)
        {
            foreach (var row in view.Descriptors.Where(matches))
            {
                row.Enabled = false;
                row.DisabledReason = "Disabled by server: " + reason;
            }
        }
    }
}
