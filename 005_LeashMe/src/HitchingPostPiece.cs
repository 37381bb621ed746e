using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace LeashMe;

/// <summary>
/// The three hitching posts in the hammer's build menu: the weak wooden one, silver and blackmetal,
/// each holding animals of one more star.
/// </summary>
internal static class HitchingPostPiece
{
    public static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
    }

    private static void AddPieces()
    {
        AddPiece("LeashMe_HitchingPost", "$leashme_post", 1, null);
        AddPiece("LeashMe_HitchingPost_Silver", "$leashme_post_silver", 2, "Silver");
        AddPiece("LeashMe_HitchingPost_Blackmetal", "$leashme_post_blackmetal", 3, "BlackMetal");
        PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;
    }

    private static void AddPiece(string name, string displayName, int strength, string metal)
    {
        var wood = new RequirementConfig("Wood", 4, 0, true);
        var piece = new CustomPiece(name, "wood_pole", new PieceConfig
        {
            Name = displayName,
            Description = "$leashme_post_desc",
            PieceTable = "Hammer",
            Requirements = metal == null ? [wood] : [wood, new RequirementConfig(metal, 2, 0, true)]
        });
        piece.PiecePrefab.AddComponent<HitchingPost>().m_strength = strength;
        PieceManager.Instance.AddPiece(piece);
    }
}
