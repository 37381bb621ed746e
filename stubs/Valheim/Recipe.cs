// Stand-in for the game's recipes: what item a recipe makes and at which crafting station.
using UnityEngine;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}
