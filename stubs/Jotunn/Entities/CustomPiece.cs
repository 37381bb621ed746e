// Stand-in for a mod's piece in the library: a copy of a game piece under a new name, set up from a
// PieceConfig, for the build menu its table names.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        internal string PieceTable { get; }

        public CustomPiece(string name, string basePrefabName, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            Piece = PiecePrefab.GetComponent<Piece>();
            PieceTable = pieceConfig.PieceTable;
            pieceConfig.Apply(Piece);
        }
    }
}
