// Stand-in for the library's prefab manager: finds the game's prefabs, copies them under new names
// and adds prefabs to the game; its event tells the mods when the game's prefabs are there.
using System;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static GameObject s_container;

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        internal void VanillaPrefabsAvailable() => SafeInvoke(OnVanillaPrefabsAvailable);
        internal void Clear() => OnVanillaPrefabsAvailable = null;

        /// <summary>Runs each handler of an event; one that throws is logged and the others still run.</summary>
        internal static void SafeInvoke(Action handlers)
        {
            foreach (Action handler in handlers?.GetInvocationList() ?? Array.Empty<Delegate>())
                try { handler(); }
                catch (Exception e) { UnityEngine.Debug.LogWarning($"Exception thrown at event {handler.Method.DeclaringType}.{handler.Method.Name}: {e}"); }
        }

        public GameObject GetPrefab(string name) => ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;

        /// <summary>Copies a prefab under a new name. The copy is kept inactive with the game's prefabs.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (!source) return null;
            if (!s_container) s_container = StandInGame.Prefab("_JotunnPrefabs");
            GameObject clone = UnityEngine.Object.Instantiate(source, s_container.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab) => ZNetScene.instance.AddPrefab(prefab);

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (!s_container) s_container = StandInGame.Prefab("_JotunnPrefabs");
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, s_container.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(Jotunn.Entities.CustomPrefab prefab) => AddPrefab(prefab.Prefab);
    }
}
