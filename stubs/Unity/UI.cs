/*
 * Stand-in for Unity's UI module (Canvas, CanvasRenderer, RectTransform), uGUI (Graphic, Image,
 * GraphicRaycaster, InputField) and TextMeshPro (TMP_Text, TMP_InputField). Nothing is drawn; each
 * keeps what is set on it. Text is plain text, and a field is focused when the host says so.
 */
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        public bool cullTransparentMesh { get; set; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
    }

    public class GraphicRaycaster : Behaviour
    {
    }

    public class InputField : Behaviour
    {
        public bool isFocused { get; set; }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour
    {
        public virtual string text { get; set; }
    }

    public class TMP_InputField : UnityEngine.Behaviour
    {
        public bool isFocused { get; set; }
    }
}
