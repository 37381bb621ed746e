// Stand-in for the library mod's plugin: the mod loader loads it like any plugin; it applies its
// patches and, once the game's prefabs are there, tells the mods that wait for them.
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "1.0.0";

        private Harmony m_harmony;

        private void Awake() => (m_harmony = new Harmony(ModGuid)).PatchAll(typeof(Main).Assembly);

        /// <summary>The world is loaded before the first frame, so its prefabs are there now.</summary>
        private void Start()
        {
            PrefabManager.Instance.VanillaPrefabsAvailable();
            ItemManager.Instance.ItemsRegistered();
        }

        /// <summary>The library closes with the game: its patches go, and its events keep no handlers.</summary>
        private void OnDestroy()
        {
            m_harmony.UnpatchSelf();
            PrefabManager.Instance.Clear();
            ItemManager.Instance.Clear();
        }
    }
}
