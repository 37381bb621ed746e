// Stand-in for the Localizer library: Load() reads the calling plugin's embedded translation file
// for English (a resource whose name ends in ".English.yml", a YAML map of token to text) and
// registers each token with the game's Localization.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using YamlDotNet.Serialization;

namespace LocalizationManager
{
    public static class Localizer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load() => Load(Assembly.GetCallingAssembly());

        private static void Load(Assembly plugin)
        {
            string resource = plugin.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".English.yml"));
            if (resource == null) return;
            using var reader = new StreamReader(plugin.GetManifestResourceStream(resource));
            var words = new DeserializerBuilder().Build().Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
            foreach (var pair in words ?? new Dictionary<string, string>()) Localization.instance.AddWord(pair.Key, pair.Value);
        }
    }
}
