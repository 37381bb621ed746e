// Stand-in for the library's prefab manager: finds the game's prefabs, copies them under new names
// and adds prefabs to the game; its event tells the mods when the game's prefabs are there.
using System;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static GameObject s_container;
        internal static readonly System.Collections.Generic.List<GameObject> s_added = new System.Collections.Generic.List<GameObject>();

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        internal void VanillaPrefabsAvailable() => SafeInvoke(OnVanillaPrefabsAvailable);
        internal void Clear()
        {
            OnVanillaPrefabsAvailable = null;
            s_added.Clear();
        }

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
            if (!s_container) s_container = Container();
            GameObject clone = UnityEngine.Object.Instantiate(source, s_container.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            ZNetScene.instance.AddPrefab(prefab);
            if (!s_added.Contains(prefab)) s_added.Add(prefab);
        }

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (!s_container) s_container = Container();
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, s_container.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(Jotunn.Entities.CustomPrefab prefab) => AddPrefab(prefab.Prefab);
    
        /// <summary>The mods' prefabs are kept apart from any world's (inactive, beside the loaded plugins), so they
        /// outlive a world and go into each world loaded later.</summary>
        private static GameObject Container()
        {
            var container = new GameObject("_JotunnPrefabs");
            container.SetActive(false);
            container.transform.SetParent(BepInEx.Bootstrap.Chainloader.ManagerObject.transform, false);
            return container;
        }
    }
}
