// Stand-in for the game's on-screen messages: each message shown is localized, kept in the list of
// what the player saw and written to standard output.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }
    public readonly List<(MessageType type, string text)> m_shown = new List<(MessageType, string)>();

    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool important = false, bool localize = true)
    {
        if (localize) text = Localization.instance.Localize(text);
        if (amount > 0) text += " x" + amount;
        m_shown.Add((type, text));
        System.Console.WriteLine($"[{type}] {text}");
    }
}
