// Stand-in control (no engine counterpart): the screen size and what OnGUI drew in the last frame, for the host's `screen` command and tests.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace StandIn
{
    public enum GuiDrawKind { Label, Texture }

    /// <summary>One label or texture drawn by OnGUI; rect in screen pixels (GUI.matrix applied).</summary>
    public struct GuiDraw
    {
        public GuiDrawKind kind;
        /// <summary>Text as shown (rich-text tags stripped when the style has richText), or the texture's name and size.</summary>
        public string text;
        public string rawText;
        public Rect rect;
        /// <summary>GUI.color times the style's normal.textColor for labels; GUI.color for textures.</summary>
        public Color color;
        /// <summary>Font size in screen pixels (labels).</summary>
        public float fontSize;
        public TextAnchor alignment;
    }

    public static class Gui
    {
        /// <summary>What UnityEngine.Screen reports; the host may set them.</summary>
        public static int screenWidth = 1920, screenHeight = 1080;

        private static List<GuiDraw> current = new List<GuiDraw>();
        private static List<GuiDraw> last = new List<GuiDraw>();

        static Gui()
        {
            Loop.onGuiBegin += () => { current = new List<GuiDraw>(); GUI.ResetState(); };
            Loop.onGuiEnd += () => last = current;
        }

        /// <summary>The draws of the last completed frame, in drawing order.</summary>
        public static IReadOnlyList<GuiDraw> lastFrame => last;

        internal static void Record(GuiDraw draw) => current.Add(draw);

        internal static Rect ToScreen(Rect r, Matrix4x4 m)
        {
            Vector3 a = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f)), b = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        internal static float ScaleY(Matrix4x4 m) => m.MultiplyVector(Vector3.up).magnitude;

        /// <summary>One line per draw of the last frame: kind, rect (x,y wxh), colour as #RRGGBBAA, text; "nothing drawn" if none.</summary>
        public static string Dump()
        {
            if (last.Count == 0) return "nothing drawn\n";
            var sb = new StringBuilder();
            foreach (var d in last)
            {
                sb.Append(d.kind == GuiDrawKind.Label ? "label   " : "texture ");
                sb.Append(string.Format(CultureInfo.InvariantCulture, "({0:0.#},{1:0.#} {2:0.#}x{3:0.#}) #", d.rect.x, d.rect.y, d.rect.width, d.rect.height));
                sb.Append(ColorUtility.ToHtmlStringRGBA(d.color));
                sb.Append(' ').Append((d.text ?? "").Replace("\n", "\\n")).Append('\n');
            }
            return sb.ToString();
        }
    }
}
