// Stand-in for the engine's screen and UI: rectangles on the screen, canvas groups, the
// immediate-mode GUI (it keeps the labels drawn in the current frame, as a player would read
// them), and the UI components: buttons with click events and navigation, texts, raw images.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public class RectTransform : Component
    {
        public Vector2 sizeDelta;
        /// <summary>The rectangle around the object's position, in its own coordinates.</summary>
        public Rect rect => new Rect(-sizeDelta.x / 2f, -sizeDelta.y / 2f, sizeDelta.x, sizeDelta.y);
    }

    public class Camera : Behaviour { }

    public static class RectTransformUtility
    {
        /// <summary>A screen-space overlay: the point relative to the rectangle's position.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 at = rect.transform.position;
            localPoint = new Vector2(screenPoint.x - at.x, screenPoint.y - at.y);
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

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public void Invoke() { foreach (UnityAction call in m_calls.ToArray()) call(); }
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

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Graphic : MonoBehaviour
    {
        public RectTransform rectTransform => GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class RawImage : Graphic { }

    /// <summary>The stand-in lays nothing out, so a rebuild has nothing to do.</summary>
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

// The 006 code imports these namespaces without using a member of them.
namespace UnityEngine.SceneManagement { public struct Scene { } }
namespace UnityEngine.EventSystems { public class EventSystem : MonoBehaviour { } }
