// Stand-in for UnityEngine.UI and the UI transform (RectTransform, Canvas, Graphic, RawImage, Image, Text): plain holders, nothing is drawn.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax = Vector2.one, pivot = new Vector2(0.5f, 0.5f), anchoredPosition, sizeDelta, offsetMin, offsetMax;
        /// <summary>
        /// Size here comes from sizeDelta alone, unlike Unity, where stretched anchors add the
        /// parent's size.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
        /// <summary>
        /// Sets sizeDelta directly, with no regard to the anchors.
        /// </summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size) { if (axis == Axis.Horizontal) sizeDelta.x = size; else sizeDelta.y = size; }
        public enum Axis { Horizontal, Vertical }
    }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public sealed class Canvas : Behaviour { public RenderMode renderMode; public int sortingOrder; public float scaleFactor = 1f; }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => transform as RectTransform;
    }
    public class MaskableGraphic : Graphic { }
    public class RawImage : MaskableGraphic { public Texture texture; public Rect uvRect = new Rect(0, 0, 1, 1); }
    public class Image : MaskableGraphic
    {
        public Sprite sprite;
        public float fillAmount = 1f;
        public Type type;
        public enum Type { Simple, Sliced, Tiled, Filled }
    }
    public class Text : MaskableGraphic { public string text = ""; public int fontSize = 14; public TextAnchor alignment; }
    public class CanvasScaler : Behaviour { }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}
