// Stand-in for the Unity engine: the UI objects src/ creates (Canvas, Text, RectTransform, Font).
// Nothing is drawn; the text dump shows them.
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Text.Dump prints a Text as one line: its string, color, font size, font name, alignment and
    /// the sizeDelta of its RectTransform.
    /// </summary>
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
    }

    public sealed class Font : Object
    {
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Text : Behaviour
    {
        public string text { get; set; } = string.Empty;
        public Color color { get; set; } = new Color(50 / 255f, 50 / 255f, 50 / 255f, 1f);
        public TextAnchor alignment { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;

        internal override void Dump(StringBuilder _builder, string _indent)
        {
            _builder.AppendLine(string.Format("{0}text \"{1}\" {2} size {3} {4} {5} in {6}", _indent, text, color, fontSize, font?.name, alignment, ((RectTransform)transform).sizeDelta));
        }
    }
}
