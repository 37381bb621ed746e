// Stand-in for the library's piece settings: name, description, build menu and requirements.
using System;
using System.Linq;

namespace Jotunn.Configs
{
    /// <summary>
    /// Apply ignores PieceTable; Jotunn adds the piece to that build table.
    /// </summary>
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

        internal void Apply(Piece piece)
        {
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            piece.m_resources = Requirements.Select(r => r.GetRequirement()).ToArray();
        }
    }
}
