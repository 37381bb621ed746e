// Stand-in for the library mod's GUI manager: the front canvas, input blocking and the widget
// factories (wood panel, text, button, input field) as plain UI objects.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    /// <summary>
    /// Widgets are bare Unity UI objects without the game's sprites or styling that Jotunn applies,
    /// and BlockInput only sets a flag, where Jotunn also stops the game's own input.
    /// </summary>
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        private static GameObject s_front;

        /// <summary>The canvas in front of the game's own GUI, there while a world is loaded.</summary>
        public static GameObject CustomGUIFront
        {
            get
            {
                if (!s_front && Game.instance) s_front = new GameObject("CustomGUIFront", typeof(RectTransform));
                return s_front;
            }
        }
        public static bool InputBlocked { get; private set; }
        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };

        public static void BlockInput(bool block) => InputBlocked = block;

        private static GameObject Element(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
        {
            // The draggable argument is ignored; Jotunn makes such a panel draggable.
            GameObject panel = Element("WoodPanel", parent, anchorMin, anchorMax, position, width, height);
            panel.AddComponent<Image>();
            return panel;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize,
            Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            // The outline, outline color and content size fitter arguments are ignored, unlike
            // Jotunn, which adds those components.
            GameObject go = Element("Text", parent, anchorMin, anchorMax, position, width, height);
            Text label = go.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
        {
            GameObject go = Element("Button", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>();
            go.AddComponent<Button>();
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, Color.white, false, Color.black, width, height, false);
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType = InputField.ContentType.Standard,
            string placeholderText = "", int fontSize = 16, float width = 0f, float height = 0f)
        {
            GameObject go = Element("InputField", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>();
            InputField field = go.AddComponent<InputField>();
            field.contentType = contentType;
            field.textComponent = CreateText("", go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, fontSize, Color.white, false, Color.black, width, height, false).GetComponent<Text>();
            field.placeholder = CreateText(placeholderText, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, fontSize, Color.gray, false, Color.black, width, height, false).GetComponent<Text>();
            return go;
        }
    }
}
