// Stand-in for the engine's UI module (UnityEngine.UI) and its events: layout components hold
// their settings, a scroll view its position, a button calls its listeners when clicked.
// Also the screen: its size, canvas groups, points in rectangles, and the immediate-mode GUI,
// which keeps the labels drawn in the current frame as a player would read them.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void RemoveAllListeners() => m_listeners.Clear();
        public void Invoke() { foreach (UnityAction call in m_listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Button : Selectable
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public class ButtonClickedEvent : Events.UnityEvent { }
    }

    public class ScrollRect : MonoBehaviour
    {
        public float verticalNormalizedPosition { get; set; } = 1f;
    }

    public class GridLayoutGroup : MonoBehaviour { }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>Nothing is drawn here, so there is no layout to rebuild.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
    }

    public class Graphic : MonoBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class RawImage : Graphic { }
}

namespace UnityEngine
{
    public class Camera : Behaviour { }

    public static class RectTransformUtility
    {
        /// <summary>A screen-space overlay: the point relative to the rectangle's position.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = new Vector2(screenPoint.x - rect.position.x, screenPoint.y - rect.position.y);
            return true;
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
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

    public static class GUI
    {
        private static readonly List<string> s_labels = new List<string>();
        private static int s_frame = -1;
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>The texts of the labels drawn in the current frame.</summary>
        public static IReadOnlyList<string> Labels
        {
            get
            {
                if (s_frame != Time.frameCount) { s_labels.Clear(); s_frame = Time.frameCount; }
                return s_labels;
            }
        }

        public static void Label(Rect position, string text, GUIStyle style) => ((List<string>)Labels).Add(text);
        public static void DrawTexture(Rect position, Texture image) { }
    }
}

// The 006 code imports these namespaces without using a member of them.
namespace UnityEngine.SceneManagement { public struct Scene { } }
namespace UnityEngine.EventSystems { public class EventSystem : MonoBehaviour { } }
