// Stand-in for the game's containers (chests, a ship's storage): an inventory of its own.
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 4;
    public int m_height = 2;
    public Inventory m_inventory;

    private void Awake() => m_inventory = new Inventory(m_name, null, m_width, m_height);

    public Inventory GetInventory() => m_inventory;
}
