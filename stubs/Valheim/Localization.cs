// Stand-in for the game's text table: each $token in a text is replaced by the word the selected
// language has for it, and $1, $2... by the words the caller passes. A token that the table lacks
// stays as it is.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

public class Localization
{
    public static Localization m_instance;
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance => m_instance ?? (m_instance = new Localization());

    public string GetSelectedLanguage() => m_language;

    /// <summary>Selects a language and empties the table, which is then filled with its words.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        return true;
    }

    public string Localize(string text, params string[] words)
    {
        string result = Regex.Replace(text, @"\$([A-Za-z_][A-Za-z0-9_]*)",
            m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
        for (int i = 0; i < words.Length; i++) result = result.Replace("$" + (i + 1), Localize(words[i]));
        return result;
    }
}

public partial class Player
{
    /// <summary>The loaded player with that id, or null.</summary>
    public static Player GetPlayer(long playerID) => s_players.Find(p => p && p.GetPlayerID() == playerID);
}
