// What the 007 tests share: the plugin loaded as the host loads it (with the Jotunn stand-in), and
// the player's actions: building, skill levels, spawning, items, chests.
using System;
using System.Linq;
using BepInEx.Configuration;
using BepInEx;
using Host;
using TallaTix.Efficiencies;
using UnityEngine;

public abstract class HearthwrightTest : HostTest
{
    protected const string Processing = "tallatix.valheim.efficiencies.processing";
    protected const string Blacksmithing = "tallatix.valheim.blacksmithing.skill";

    private static BaseUnityPlugin s_plugin;

    /// <summary>Loads Jotunn and the plugin, as the game does once at its start; each test then plays in a world of its
    /// own with the settings at their defaults.</summary>
    protected BaseUnityPlugin Load()
    {
        if (!s_plugin) s_plugin = GameHost.Load(typeof(Jotunn.Main).Assembly, typeof(Gathering).Assembly).Single(p => p is Gathering);
        else foreach (ConfigEntryBase entry in s_plugin.Config.Values.ToList()) entry.BoxedValue = entry.DefaultValue;
        Frame.Step();
        return s_plugin;
    }

    /// <summary>The world closes; the game with its plugins goes on.</summary>
    public override void Dispose()
    {
        StandInGame.Shutdown();
        try { System.IO.Directory.Delete(Folder, true); } catch (System.IO.IOException) { }
    }

    protected static Skills.SkillType Skill(string identifier) => (Skills.SkillType)System.Math.Abs(identifier.GetStableHashCode());
    protected Skills.Skill Record(string identifier) => Player.GetSkills().GetSkill(Skill(identifier));

    /// <summary>The player has the level, and the world sees it once the player has spawned.</summary>
    protected void Level(string identifier, int level)
    {
        Record(identifier).m_level = level;
        Game.instance.SpawnPlayer(Player.transform.position);
    }

    protected T Build<T>(string prefab, Vector3 at) where T : Component =>
        Player.Build(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>(), at, Quaternion.identity).GetComponent<T>();

    protected static ItemDrop Item(string prefab) => ZNetScene.instance.GetPrefab(prefab).GetComponent<ItemDrop>();

    protected static void Put(Inventory inventory, string prefab, int amount) => inventory.AddItem(ZNetScene.instance.GetPrefab(prefab), amount);

    protected static int Count(Inventory inventory, string prefab) => inventory.CountItems(Item(prefab).m_itemData.m_shared.m_name);

    protected static int Lying(string prefab) => ItemDrop.s_instances.Where(d => d && Utils.GetPrefabName(d.gameObject) == prefab).Sum(d => d.m_itemData.m_stack);

    protected static T Setting<T>(BaseUnityPlugin plugin, string section, string key, T value)
    {
        plugin.Config.TryGetEntry(section, key, out BepInEx.Configuration.ConfigEntry<T> entry);
        entry.Value = value;
        return value;
    }
}
