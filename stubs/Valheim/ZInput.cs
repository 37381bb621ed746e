// Stand-in for the game's input layer: named buttons bound to a keyboard control path such as
// "<Keyboard>/b" (or a player's rebinding of it), queried by the game each frame.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZInput
{
    public static ZInput instance = new ZInput();
    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public ZInput()
    {
        AddButton("Use", "<Keyboard>/e");
        AddButton("Jump", "<Keyboard>/space");
        AddButton("Sit", "<Keyboard>/x");
    }

    public class ButtonDef
    {
        public string Name;
        public string Path;
        public string OverridePath;
        public bool Enabled = true;
        public string EffectivePath => OverridePath ?? Path;

        internal KeyCode Key =>
            EffectivePath != null && EffectivePath.StartsWith("<Keyboard>/") && Enum.TryParse(EffectivePath.Substring(11), true, out KeyCode key) ? key : KeyCode.None;
    }

    public ButtonDef AddButton(string name, string path) => m_buttons[name] = new ButtonDef { Name = name, Path = path };
    public ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out ButtonDef def) ? def : null;

    private static KeyCode Bound(string name) => instance.GetButtonDef(name) is ButtonDef def && def.Enabled ? def.Key : KeyCode.None;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Bound(name) is var key && key != KeyCode.None && Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Bound(name) is var key && key != KeyCode.None && Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => Bound(name) is var key && key != KeyCode.None && Input.GetKeyUp(key);

    /// <summary>Where the pointer is on the screen; the host or a test sets it.</summary>
    public static Vector2 pointerPosition { get; set; }
}
