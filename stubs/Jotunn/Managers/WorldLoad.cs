// Stand-in for the library's part in each world load: the mods' items (with their recipes, made
// anew from the world's own items and stations), pieces and prefabs go into every world loaded
// after they were added.
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    [HarmonyPatch(typeof(Game), nameof(Game.Awake))]
    internal static class WorldLoad
    {
        private static void Postfix()
        {
            foreach (GameObject prefab in PrefabManager.s_added) ZNetScene.instance.AddPrefab(prefab);
            foreach (CustomItem item in ItemManager.s_items)
            {
                if (!ObjectDB.instance.m_items.Contains(item.ItemPrefab)) ObjectDB.instance.m_items.Add(item.ItemPrefab);
                item.Recipe = null;
                item.Config.Apply(item);
                if (item.Recipe != null) ObjectDB.instance.m_recipes.Add(item.Recipe);
            }
            foreach (CustomPiece piece in PieceManager.s_pieces.ToArray())
            {
                piece.Config?.Apply(piece.Piece);
                PieceManager.Instance.AddPiece(piece);
            }
        }
    }
}
