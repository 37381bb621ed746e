// Stand-in for the game's localization: $tokens in a text are replaced by the words registered for
// them (tokens without a word stay as they are), and $1, $2... by the given arguments.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    public void AddWord(string key, string text) => m_words[key] = text;

    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$([A-Za-z_][\w]*)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);

    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = words.Length - 1; i >= 0; i--) result = result.Replace("$" + (i + 1), Localize(words[i]));
        return result;
    }
}
