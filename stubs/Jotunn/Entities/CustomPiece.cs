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

        /// <summary>A copy of a game piece for the build menu of the named tool, keeping the piece's own settings.</summary>
        public CustomPiece(string name, string basePrefabName, string pieceTable)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (!PiecePrefab) throw new System.ArgumentException("No prefab " + basePrefabName);
            Piece = PiecePrefab.GetComponent<Piece>();
            PieceTable = pieceTable;
        }
    }
}
