// Stand-in for the engine's immediate-mode GUI: window and layout calls draw their contents at
// once from OnGUI. The host or a test clicks a button by its text and types into the text area;
// the texts drawn are kept in GUI.Drawn so they can be read back. Labels and textures can also be
// drawn at a place on the screen, in a colour and style.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static string s_click;
        private static string s_typed;

        /// <summary>The texts drawn since the list was last cleared.</summary>
        public static List<string> Drawn { get; } = new List<string>();

        /// <summary>Clicks the next button drawn with this text. For the host example and tests.</summary>
        public static void Click(string buttonText) => s_click = buttonText;

        /// <summary>Replaces the text of the next text area drawn. For the host example and tests.</summary>
        public static void Type(string text) => s_typed = text;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Drawn.Add(text);
            func(id);
            return clientRect;
        }

        public static void DragWindow() { }

        internal static bool Pressed(string text)
        {
            Drawn.Add(text);
            if (s_click != text) return false;
            s_click = null;
            return true;
        }

        internal static string Edited(string text)
        {
            if (s_typed != null) { text = s_typed; s_typed = null; }
            Drawn.Add(text);
            return text;
        }

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public class GUIStyle
    {
        public int fontSize;
        public bool wordWrap;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; wordWrap = other.wordWrap; }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public static class GUILayout
    {
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Pressed(text);
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Drawn.Add(text);
        public static string TextArea(string text, params GUILayoutOption[] options) => GUI.Edited(text);
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
    }
}
