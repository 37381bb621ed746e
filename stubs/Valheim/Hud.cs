// Stand-in for the game's windows that take the keyboard: Chat is the chat window, Menu the pause
// menu.
using System.Collections.Generic;
using UnityEngine;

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
