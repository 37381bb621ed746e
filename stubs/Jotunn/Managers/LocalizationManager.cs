// Stand-in for the library's localization manager: one CustomLocalization per mod, whose words go
// into the game's text table for English and then for the selected language (so a word that
// language lacks stays English), again each time the game sets up a language.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private readonly Dictionary<Assembly, CustomLocalization> m_localizations = new Dictionary<Assembly, CustomLocalization>();

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        /// <summary>The calling mod's localization.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomLocalization GetLocalization()
        {
            Assembly mod = Assembly.GetCallingAssembly();
            if (!m_localizations.TryGetValue(mod, out CustomLocalization localization))
                m_localizations[mod] = localization = new CustomLocalization();
            return localization;
        }

        internal void Load()
        {
            Localization game = Localization.instance;
            foreach (string language in new[] { "English", game.GetSelectedLanguage() })
                foreach (CustomLocalization localization in m_localizations.Values)
                    foreach (KeyValuePair<string, string> word in localization.GetTranslations(language))
                        game.m_translations[word.Key] = word.Value;
        }

        [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
        private static class LoadWithLanguage
        {
            private static void Postfix() => Instance.Load();
        }
    }
}
