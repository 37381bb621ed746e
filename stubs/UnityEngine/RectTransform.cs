// Stand-in for the engine's RectTransform: the transform of a UI object, with its anchors, pivot,
// size and offsets kept as plain values (there is no canvas to lay them out on).
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }

        internal void CopyRect(RectTransform from)
        {
            anchoredPosition = from.anchoredPosition;
            sizeDelta = from.sizeDelta;
            anchorMin = from.anchorMin;
            anchorMax = from.anchorMax;
            pivot = from.pivot;
            offsetMin = from.offsetMin;
        }
        /// <summary>The rectangle around the pivot, in the object's own coordinates.</summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
}
