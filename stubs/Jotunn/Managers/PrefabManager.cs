// Stand-in for the library's prefab manager: finds the game's prefabs, copies them under new names
// and adds prefabs to the game; its event tells the mods when the game's prefabs are there.
// The stand-in game makes its prefabs anew for each world it loads, so each new world is handed to
// every mod that set itself up from them (the game keeps one set for the session).
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static GameObject s_container;

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        private static readonly List<Action> s_setups = new List<Action>();

        internal void VanillaPrefabsAvailable()
        {
            foreach (Action handler in OnVanillaPrefabsAvailable?.GetInvocationList() ?? Array.Empty<Delegate>())
                if (!s_setups.Contains(handler)) s_setups.Add(handler);
            foreach (Action handler in s_setups.ToList()) SafeInvoke(handler);
        }

        internal void Clear()
        {
            OnVanillaPrefabsAvailable = null;
            s_setups.Clear();
        }

        /// <summary>A later world is loaded: its prefabs go to the mods set up from the first.</summary>
        [HarmonyPatch(typeof(Game), nameof(Game.Awake))]
        private static class WorldLoaded
        {
            private static void Postfix() { if (s_setups.Count > 0) Instance.VanillaPrefabsAvailable(); }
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
