// Stand-in for Unity's UI components (UnityEngine.UI: Graphic, Text, Image, Outline, GridLayoutGroup) and the text
// enums (UnityEngine.TextAnchor, HorizontalWrapMode): plain state that the host and tests can read back; nothing
// is drawn or laid out.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter }
    public enum HorizontalWrapMode { Wrap, Overflow }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
    }

    public class Image : Graphic
    {
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class GridLayoutGroup : MonoBehaviour
    {
        public enum Corner { UpperLeft }
        public enum Axis { Horizontal }
        public enum Constraint { Flexible, FixedColumnCount }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
        public TextAnchor childAlignment { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }
}
