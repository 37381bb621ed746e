// Stand-in for a mod's localization in the library: its words per language, loaded into the game's
// text table as they are added.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> translations)
        {
            if (!m_languages.TryGetValue(language, out Dictionary<string, string> words))
                m_languages[language] = words = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> word in translations) words[word.Key] = word.Value;
            LocalizationManager.Instance.Load();
        }

        public void AddTranslation(string language, string token, string text) => AddTranslation(language, new Dictionary<string, string> { [token] = text });

        internal IEnumerable<KeyValuePair<string, string>> GetTranslations(string language) =>
            m_languages.TryGetValue(language, out Dictionary<string, string> words) ? words : Enumerable.Empty<KeyValuePair<string, string>>();
    }
}
