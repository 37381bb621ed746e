// Stand-in for the game's localization: the translations of the language set up, and Localize,
// which replaces each $token in a text with its translation ([token] when there is none) and
// caches the result.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

public class Localization
{
    public static Localization m_instance;
    public static Localization instance => m_instance ?? new Localization();

    /// <summary>The game's language files: each language's translations by key.</summary>
    public static readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();

    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public Cache m_cache = new Cache();
    public string m_language;

    public Localization(string language = "English")
    {
        m_instance = this;
        SetupLanguage(language);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        if (m_languages.TryGetValue(language, out var translations))
            foreach (var pair in translations) m_translations[pair.Key] = pair.Value;
        m_cache.EvictAll();
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        if (m_cache.TryGet(text, out string done)) return done;
        string result = Regex.Replace(text, @"\$([\w.]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string t) ? t : "[" + m.Groups[1].Value + "]");
        m_cache.Put(text, result);
        return result;
    }

    public class Cache
    {
        private readonly Dictionary<string, string> m_entries = new Dictionary<string, string>();
        public bool TryGet(string key, out string value) => m_entries.TryGetValue(key, out value);
        public void Put(string key, string value) => m_entries[key] = value;
        public void EvictAll() => m_entries.Clear();
    }
}
