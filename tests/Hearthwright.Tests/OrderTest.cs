// What the 007 tests of station orders share: chests, the station keys, the picker on screen, the
// player's hand on a station, and a roof.
using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.UI;

public abstract class OrderTest : HearthwrightTest
{
    protected Container Chest(Vector3 at, params (string prefab, int amount)[] items)
    {
        Container chest = Build<Container>("piece_chest_wood", at);
        foreach (var (prefab, amount) in items) Put(chest.GetInventory(), prefab, amount);
        return chest;
    }

    protected static ZDO Data(Component station) => station.GetComponent<ZNetView>().GetZDO();

    protected static void Press(KeyCode key)
    {
        Input.SetKey(key, true);
        Frame.Step();
        Input.SetKey(key, false);
        Frame.Step();
    }

    protected static string[] Screen() => Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().Select(t => t.text).ToArray();

    protected static void Click(string caption) =>
        Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>().text == caption).Press();

    /// <summary>The builder looks at the station, presses B and saves the one choice.</summary>
    protected void Order(Component station, string choice)
    {
        Player.m_hovering = station.gameObject;
        Press(KeyCode.B);
        Click(choice);
        Click("Save");
    }

    protected static string Hover(Component target) => target.GetComponent<Hoverable>().GetHoverText();

    /// <summary>The player builds a wooden beam 4 m above the point.</summary>
    protected void Roof(Vector3 over)
    {
        Put(Player.GetInventory(), "Wood", 2);
        Build<Piece>("wood_beam", over + Vector3.up * 4f);
    }
}
