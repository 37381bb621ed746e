// What every 001 test needs: the plugin loaded as the host loads it, and pieces, chests and drops
// placed in the stand-in world as a player would place them.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Host;
using SELDAZO.Autosmelter;
using UnityEngine;

/// <summary>
/// Scenes are built at height 32, and the creator defaults to the local player, so pieces count as
/// the player's own unless a test passes another id.
/// </summary>
public abstract class AutosmelterTest : HostTest
{
    /// <summary>
    /// Single() fails the test unless the assembly yields exactly one plugin. Tests bind settings
    /// at runtime through the returned plugin's Config.
    /// </summary>
    protected BaseUnityPlugin Load() => GameHost.Load(typeof(Plugin).Assembly).Single();

    /// <summary>
    /// This replaces the whole Autosmelter config file. The tests call it before Load so that the
    /// plugin starts with these values.
    /// </summary>
    protected void Settings(string text) => File.WriteAllText(ConfigFile("Autosmelter"), text);

    protected GameObject Place(string prefab, float x, float z, long? creator = null)
    {
        GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 32f, z), Quaternion.identity);
        // Only a missing creator falls back to the player. An explicit 0 is kept, which is how a
        // test places a piece with no creator.
        go.GetComponent<Piece>().SetCreator(creator ?? Player.GetPlayerID());
        return go;
    }

    protected Container Chest(float x, float z, params (string item, int amount)[] items) => Chest(x, z, null, items);

    protected Container Chest(float x, float z, long? creator, params (string item, int amount)[] items)
    {
        var chest = Place("piece_chest_wood", x, z, creator).GetComponent<Container>();
        // Each (item, amount) pair is added from the item's prefab, so one chest can be seeded
        // with several kinds.
        foreach (var (item, amount) in items) chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);
        return chest;
    }

    protected static ItemDrop Drop(string item, Vector3 at, int stack)
    {
        ItemDrop drop = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(item), at, Quaternion.identity).GetComponent<ItemDrop>();
        // The stack is set after Instantiate and then saved, so the drop's ZDO carries the chosen
        // count.
        drop.m_itemData.m_stack = stack;
        drop.Save();
        return drop;
    }

    /// <summary>
    /// The Unity bool test on d leaves out drops that were destroyed but are still listed in
    /// s_instances.
    /// </summary>
    protected static ItemDrop[] Drops(string item) => ItemDrop.s_instances.Where(d => d && Utils.GetPrefabName(d.gameObject) == item).ToArray();
    /// <summary>
    /// This sums every stack whose prefab matches, so 50 + 11 copper split over two slots counts as
    /// 61.
    /// </summary>
    protected static int Count(Container chest, string item) => chest.GetInventory().GetAllItems().Where(i => Utils.GetPrefabName(i.m_dropPrefab) == item).Sum(i => i.m_stack);
    protected static ZDO Zdo(Component c) => Zdo(c.gameObject);
    protected static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// "queued" is the key that ZDOVars.s_queued hashes: the count of items waiting in the station.
    /// </summary>
    protected static int Queued(Component station) => Zdo(station).GetInt("queued");

    /// <summary>What the plugin logs while the action runs.</summary>
    protected static string Log(Action action)
    {
        // Console output is redirected for the action only, and finally restores it even when the
        // action throws.
        TextWriter console = System.Console.Out;
        var log = new StringWriter();
        System.Console.SetOut(log);
        try { action(); }
        finally { System.Console.SetOut(console); }
        return log.ToString();
    }
}
