// Stand-in for the game's localization and message HUD: $tokens are replaced by the words known
// for them, and messages shown to the local player are kept and printed.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    public void AddWord(string key, string value) => m_words[key] = value;

    /// <summary>Replaces each $token by its word; unknown tokens stay as they are.</summary>
    public string Localize(string text) =>
        string.IsNullOrEmpty(text) ? text ?? "" : Regex.Replace(text, @"\$([\w.]+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();

    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        m_messages.Add(text);
        System.Console.WriteLine($"[{type}] {text}");
    }
}

public partial class Character
{
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public partial class Player
{
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>The loaded player with that id, or null.</summary>
    public static Player GetPlayer(long playerID) => s_players.Find(p => p && p.GetPlayerID() == playerID);
}
