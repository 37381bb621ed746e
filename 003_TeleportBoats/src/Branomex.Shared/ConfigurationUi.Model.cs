/*
 * Data classes for the configuration exchange. A request names a scope and an operation and may
 * carry a candidate. A response carries either an error or a view, whose descriptors list each
 * leaf setting with its current and default values. ModuleConfigProtocolV1 converts all of these
 * to and from YAML, so the property names here are the field names on the wire.
 */
using System.Collections.Generic;

namespace Branomex.Shared.ConfigurationUi
{
    /// <summary>
    /// A draft of one scope: its YAML document and its cfg settings as "Section/Key" to TOML text.
    /// </summary>
    public sealed class ModuleConfigurationCandidate
    {
        public string Yaml { get; set; } = string.Empty;
        public Dictionary<string, string> Cfg { get; set; } = new Dictionary<string, string>();
    }

    public sealed class ConfigurationDescriptor
    {
        /// <summary>
        /// Dotted property path built by ConfigurationFields.Describe. A nested setting B inside A
        /// gets "A.B", and Group is the first segment, "A".
        /// </summary>
        public string StableId { get; set; }
        public string Scope { get; set; }
        public string Group { get; set; }
        public string Label { get; set; }
        public string Help { get; set; }
        /// <summary>
        /// Filled by ConfigurationFields.Scalar, so numbers use invariant culture, bools are
        /// lowercase and null is empty text.
        /// </summary>
        public string ValueYaml { get; set; }
        public string DefaultYaml { get; set; }
        /// <summary>
        /// One of Toggle, Enum, Text or Number. AllowedValues holds the enum names and is set only
        /// for Enum.
        /// </summary>
        public string Kind { get; set; }
        public List<string> AllowedValues { get; set; }
        /// <summary>
        /// Describe never sets these bounds, so they stay null for every descriptor it produces.
        /// </summary>
        public double? Minimum { get; set; }
        public double? Maximum { get; set; }
        public bool Enabled { get; set; } = true;
        public string DisabledReason { get; set; }
    }

    public sealed class CompatibilityWarning
    {
        public string ModName { get; set; }
        public string DetectedVersion { get; set; }
        public string Reason { get; set; }
        public string SuggestedAction { get; set; }
    }

    public sealed class ModuleConfigurationView
    {
        public string Version { get; set; }
        public ModuleConfigurationCandidate Candidate { get; set; }
        public List<ConfigurationDescriptor> Descriptors { get; set; } = new List<ConfigurationDescriptor>();
        public List<CompatibilityWarning> CompatibilityWarnings { get; set; } = new List<CompatibilityWarning>();
    }

    /// <summary>
    /// A V1 request. Operation is Read, Defaults, Validate or Commit; Scope is Server or Player.
    /// </summary>
    public sealed class ModuleConfigurationRequest
    {
        /// <summary>
        /// Defaults to 1, so a request that leaves Protocol out still passes the service's version
        /// check.
        /// </summary>
        public int Protocol { get; set; } = 1;
        public string Operation { get; set; }
        public string Scope { get; set; }
        public ModuleConfigurationCandidate Candidate { get; set; }
    }

    public sealed class ModuleConfigurationResponse
    {
        public int Protocol { get; set; } = 1;
        /// <summary>
        /// The service sets this to true exactly when Error is null.
        /// </summary>
        public bool Ok { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Set by the service to its utcNow argument in round-trip "o" format.
        /// </summary>
        public string Time { get; set; }
        public ModuleConfigurationView View { get; set; }
        public ModuleConfigurationCandidate Candidate { get; set; }
    }

    /// <summary>
    /// True while an outside configuration screen holds the keyboard.
    /// </summary>
    public static class WrapperUiInput
    {
        public static bool IsBlocking { get; set; }
    }
}
