/*
 * Player preference model read from YAML, with boat transport enabled by default and every nested
 * section created by default. The validator rejects null input, any schema version other than 1,
 * and missing sections; TryReplace parses new YAML, validates it, and on any failure keeps the
 * last valid preferences and returns the error message.
 */
using System;
using System.IO;
using YamlDotNet.Serialization;

namespace TeleportBoats
{
    public sealed class PlayerBoatPreferences
    {
        public int SchemaVersion { get; set; } = 1;
        public PlayerBoatFeaturePreferences Boats { get; set; } = new PlayerBoatFeaturePreferences();

        public static PlayerBoatPreferences CreateDefault() => new PlayerBoatPreferences();
    }

    public sealed class PlayerBoatFeaturePreferences
    {
        public bool Enabled { get; set; } = true;
        public PlayerBoatTeleportConfig Teleport { get; set; } = new PlayerBoatTeleportConfig();
    }

    public sealed class PlayerBoatTeleportConfig
    {
        public BoatPortalTransportConfig Portals { get; set; } = new BoatPortalTransportConfig();
        public BoatTransitionToggleConfig Dungeons { get; set; } = new BoatTransitionToggleConfig();
    }

    public static class PlayerBoatPreferencesValidator
    {
        public static void Validate(PlayerBoatPreferences preferences)
        {
            if (preferences == null) throw new InvalidDataException("Player boat preferences cannot be null.");
            // Only version 1 is accepted.
            if (preferences.SchemaVersion != 1) throw new InvalidDataException("Only SchemaVersion 1 is supported.");
            // Default initializers do not guarantee these sections, since YAML can set them to
            // null explicitly.
            if (preferences.Boats == null || preferences.Boats.Teleport == null || preferences.Boats.Teleport.Portals == null || preferences.Boats.Teleport.Dungeons == null)
                throw new InvalidDataException("Boats and Boats.Teleport sections are required.");
        }
    }

    public static class PlayerBoatPreferenceSnapshot
    {
        public static bool TryReplace(PlayerBoatPreferences lastValid, string yaml, out PlayerBoatPreferences retained, out string error)
        {
            try
            {
                // Parse errors and validation errors land in the same catch; empty YAML
                // deserializes to null, fails validation, and so keeps the last valid preferences.
                PlayerBoatPreferences candidate = new DeserializerBuilder()
                    .Build()
                    .Deserialize<PlayerBoatPreferences>(yaml);
                PlayerBoatPreferencesValidator.Validate(candidate);
                retained = candidate;
                error = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                // The previous preferences are returned unchanged, and may themselves be null.
                retained = lastValid;
                error = exception.Message;
                return false;
            }
        }
    }
}
