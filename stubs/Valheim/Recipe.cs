// Stand-in for the game's crafting recipes: the item made and what it takes.
using System;

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}
