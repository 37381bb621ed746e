// Stand-in for the game's HUD and windows that take the keyboard: MessageHud shows messages (each
// is kept and written to standard output), Chat is the chat window, Menu the pause menu.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    private static MessageHud s_instance;
    /// <summary>The messages shown so far, oldest first.</summary>
    public readonly List<(MessageType type, string text)> m_messages = new List<(MessageType, string)>();

    public static MessageHud instance => s_instance ? s_instance : s_instance = new GameObject("MessageHud").AddComponent<MessageHud>();

    public void ShowMessage(MessageType type, string text)
    {
        m_messages.Add((type, text));
        System.Console.WriteLine($"[HUD {type}] {text}");
    }
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public bool HasFocus() => m_focused;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_visible;
}
