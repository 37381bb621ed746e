// Stand-in for the library's piece manager: adds a mod's piece to the game's prefabs and to the
// build menu of the tool its table names.
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        public bool AddPiece(CustomPiece customPiece)
        {
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            GameObject tool = ObjectDB.instance.GetItemPrefab(customPiece.PieceTable);
            PieceTable table = tool ? tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (!table) return false;
            table.m_pieces.Add(customPiece.PiecePrefab);
            return true;
        }
    }
}
