// Stand-in for the library mod's managers: custom skills, items, pieces and prefabs join the
// stand-in game's tables; the two "ready" events fire on the first frame after plugins load.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();
        internal static readonly Dictionary<Skills.SkillType, Skills.SkillDef> s_skills = new Dictionary<Skills.SkillType, Skills.SkillDef>();
        private static Harmony s_harmony;

        /// <summary>Registers a skill under the stable hash of its identifier and names it for the skills dialog.</summary>
        public Skills.SkillType AddSkill(SkillConfig config)
        {
            var type = (Skills.SkillType)Math.Abs(config.Identifier.GetStableHashCode());
            s_skills[type] = new Skills.SkillDef { m_skill = type, m_description = config.Description, m_icon = config.Icon, m_increseStep = config.IncreaseStep };
            if (Localization.instance != null) Localization.instance.AddWord("skill_" + (int)type, config.Name);
            if (s_harmony == null)
            {
                s_harmony = new Harmony(Main.ModGuid + ".skills");
                s_harmony.Patch(AccessTools.Method(typeof(Skills), nameof(Skills.Awake)), postfix: new HarmonyMethod(typeof(SkillManager), nameof(AddDefinitions)));
                s_harmony.Patch(AccessTools.Method(typeof(Skills), nameof(Skills.IsSkillValid)), postfix: new HarmonyMethod(typeof(SkillManager), nameof(Valid)));
            }
            foreach (Skills skills in UnityEngine.Object.FindObjectsOfType<Skills>()) AddDefinitions(skills);
            return type;
        }

        private static void AddDefinitions(Skills __instance)
        {
            foreach (Skills.SkillDef def in s_skills.Values)
                if (!__instance.m_skills.Exists(d => d.m_skill == def.m_skill)) __instance.m_skills.Add(def);
        }

        private static void Valid(Skills.SkillType type, ref bool __result) => __result |= s_skills.ContainsKey(type);
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private static GameObject s_container;

        internal static GameObject Container
        {
            get
            {
                if (!s_container) { s_container = new GameObject("_JotunnPrefabs"); s_container.SetActive(false); }
                return s_container;
            }
        }

        internal static void InvokeVanillaPrefabsAvailable() => Main.SafeInvoke(OnVanillaPrefabsAvailable);

        /// <summary>A scene prefab or item prefab of the game, by name.</summary>
        public GameObject GetPrefab(string name)
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            return prefab ? prefab : ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        /// <summary>A copy of a prefab under a new name, kept inactive until something instantiates it.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, Container.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(CustomPrefab prefab)
        {
            if (ZNetScene.instance) ZNetScene.instance.AddPrefab(prefab.Prefab);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnItemsRegistered;

        internal static void InvokeItemsRegistered() => Main.SafeInvoke(OnItemsRegistered);

        /// <summary>Adds the item to the object database and the scene, with its recipe.</summary>
        public bool AddItem(CustomItem item)
        {
            if (!ObjectDB.instance || ObjectDB.instance.m_items.Contains(item.ItemPrefab)) return false;
            ObjectDB.instance.m_items.Add(item.ItemPrefab);
            if (ZNetScene.instance) ZNetScene.instance.AddPrefab(item.ItemPrefab);
            if (item.Recipe != null) ObjectDB.instance.m_recipes.Add(item.Recipe);
            return true;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>Adds the piece to the scene and to the build table of the tool that names it.</summary>
        public bool AddPiece(CustomPiece piece)
        {
            if (ZNetScene.instance) ZNetScene.instance.AddPrefab(piece.PiecePrefab);
            GameObject tool = ObjectDB.instance ? ObjectDB.instance.m_items.FirstOrDefault(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces is PieceTable t && t.name == piece.PieceTable) : null;
            PieceTable table = tool ? tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (table != null && !table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            return true;
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        /// <summary>An icon of the object: a blank sprite of the icon size.</summary>
        public Sprite Render(GameObject target, Quaternion rotation)
        {
            var texture = new Texture2D(128, 128);
            return Sprite.Create(texture, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
        }
    }
}
