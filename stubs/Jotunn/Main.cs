// Stand-in for the library mod's plugin, network compatibility attribute and localization.
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Entities;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        /// <summary>On the first frame after the plugins loaded: the GUI canvas, then vanilla prefabs and items are ready.</summary>
        private void Start()
        {
            if (!ZNetScene.instance) return;
            if (!Managers.GUIManager.CustomGUIFront) Managers.GUIManager.CustomGUIFront = new UnityEngine.GameObject("CustomGUIFront", typeof(UnityEngine.RectTransform));
            Managers.PrefabManager.InvokeVanillaPrefabsAvailable();
            Managers.ItemManager.InvokeItemsRegistered();
        }

        /// <summary>Runs each handler; one that throws is logged and the others still run.</summary>
        internal static void SafeInvoke(Action handlers)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
                try { handler(); }
                catch (Exception e) { UnityEngine.Debug.LogWarning($"Exception thrown at event {handler.Method.DeclaringType}.{handler.Method.Name}: {e}"); }
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness) { EnforceModOnClients = enforce; VersionStrictness = strictness; }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness VersionStrictness { get; }
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> m_translations = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> entries)
        {
            foreach (var pair in entries) AddTranslation(language, pair.Key, pair.Value);
        }

        /// <summary>Adds one token's text; English tokens reach the game's localization at once.</summary>
        public void AddTranslation(string language, string token, string text)
        {
            if (!m_translations.TryGetValue(language, out var table)) m_translations[language] = table = new Dictionary<string, string>();
            table[token] = text;
            if (language == "English") Localization.instance.AddWord(token, text);
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization m_localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => m_localization;
    }
}
