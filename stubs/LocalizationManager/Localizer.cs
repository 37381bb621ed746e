// Stand-in for the Localizer library: Load() reads the calling plugin's embedded translation file
// for English (a resource whose name ends in ".English.yml", a YAML map of token to text) and
// registers each token with the game's Localization, again each time the game sets up a language.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using YamlDotNet.Serialization;

namespace LocalizationManager
{
    public static class Localizer
    {
        private static readonly Dictionary<string, string> s_words = new Dictionary<string, string>();

        static Localizer() => new Harmony("LocalizationManager").CreateClassProcessor(typeof(LoadWithLanguage)).Patch();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load() => Load(Assembly.GetCallingAssembly());

        private static void Load(Assembly plugin)
        {
            string resource = plugin.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".English.yml"));
            if (resource == null) return;
            using var reader = new StreamReader(plugin.GetManifestResourceStream(resource));
            var words = new DeserializerBuilder().Build().Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
            foreach (var pair in words ?? new Dictionary<string, string>()) s_words[pair.Key] = pair.Value;
            AddWords(Localization.instance);
        }

        private static void AddWords(Localization localization)
        {
            foreach (var pair in s_words) localization.AddWord(pair.Key, pair.Value);
        }

        [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
        private static class LoadWithLanguage
        {
            private static void Postfix(Localization __instance) => AddWords(__instance);
        }
    }
}
