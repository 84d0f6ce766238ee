// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI that records what each frame would draw.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum EventType { Repaint = 7 }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
    }

    public enum TextAnchor { MiddleCenter = 4 }
    public enum FontStyle { Bold = 1 }
    public enum ScaleMode { StretchToFill }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    // One thing drawn in a frame. Color is GUI.color at the call, times the style's text colour for labels.
    public struct GUIDrawing
    {
        public string Kind; // "label" or "texture"
        public string Text;
        public string Texture; // texture name, or null
        public Rect Rect; // on the screen, after group offsets
        public Color Color;
        public float Rotation; // degrees about the pivot, from GUI.matrix

        public override string ToString() =>
            Kind + (Kind == "label" ? " \"" + Text + "\"" : " " + (Texture == "" ? "(unnamed)" : Texture ?? "(none)"))
            + Fmt.F(" at ({0:0.#},{1:0.#} {2:0.#}x{3:0.#})", Rect.x, Rect.y, Rect.width, Rect.height)
            + (Rotation != 0 ? Fmt.F(" rot {0:0.#}", Rotation) : "")
            + Fmt.F(" color RGBA({0:0.##},{1:0.##},{2:0.##},{3:0.##})", Color.r, Color.g, Color.b, Color.a);
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static readonly List<GUIDrawing> Drawn = new List<GUIDrawing>();
        static GUISkin s_skin;
        public static GUISkin skin { get => s_skin ?? (s_skin = new GUISkin()); set => s_skin = value; }

        // Open groups: each one's screen origin and its visible area (clipped by the outer groups).
        static readonly Stack<(Vector2 origin, Rect clip)> groups = new Stack<(Vector2, Rect)>();
        internal static Vector2 Origin => groups.Count > 0 ? groups.Peek().origin : Vector2.zero;

        // Called by the frame step right before the OnGUI pass.
        public static void BeginFrame()
        {
            Drawn.Clear();
            groups.Clear();
            matrix = Matrix4x4.identity;
            color = Color.white;
            Event.current = new Event { type = EventType.Repaint };
        }

        public static void BeginGroup(Rect position)
        {
            var o = Origin + position.position;
            var r = new Rect(o, position.size);
            if (groups.Count > 0)
            {
                Rect c = groups.Peek().clip;
                float x0 = Mathf.Max(r.x, c.x), y0 = Mathf.Max(r.y, c.y);
                r = new Rect(x0, y0, Mathf.Max(0, Mathf.Min(r.xMax, c.xMax) - x0), Mathf.Max(0, Mathf.Min(r.yMax, c.yMax) - y0));
            }
            groups.Push((o, r));
        }

        public static void EndGroup() => groups.Pop();

        static void Record(string kind, Rect position, string text, Texture tex, Color c)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            var r = new Rect(Origin + position.position, position.size);
            if (groups.Count > 0)
            {
                Rect g = groups.Peek().clip;
                // Wholly outside the group: clipped away.
                if (r.xMax <= g.x || r.x >= g.xMax || r.yMax <= g.y || r.y >= g.yMax) return;
            }
            Drawn.Add(new GUIDrawing
            {
                Kind = kind, Text = text, Texture = tex != null ? tex.name : null, Rect = r, Color = c,
                Rotation = Mathf.Atan2(matrix.m10, matrix.m00) * Mathf.Rad2Deg
            });
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text, null, style.normal.textColor * color);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill, bool alphaBlend = true, float imageAspect = 0)
        {
            if (image != null) Record("texture", position, null, image, color);
        }
    }

    public static class GUIUtility
    {
        // As Unity: matrix = T(pivot) * R(angle about Z) * T(-pivot) * matrix, the pivot in screen space.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = GUI.Origin + pivotPoint;
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.Translate(-p) * GUI.matrix;
        }
    }
}
