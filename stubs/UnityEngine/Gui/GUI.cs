// Stand-in for UnityEngine's immediate-mode GUI and GUISkin (the engine can't be had here): nothing is drawn; each label and texture is recorded in StandIn.Gui.
namespace UnityEngine
{
    public class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) }, wordWrap = true };
    }

    public static class GUI
    {
        private static GUISkin defaultSkin;

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>
        /// Created on first use and readable from anywhere in this stub, while Unity allows
        /// GUI.skin only inside OnGUI.
        /// </summary>
        public static GUISkin skin => defaultSkin ? defaultSkin : (defaultSkin = ScriptableObject.CreateInstance<GUISkin>());

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            style = style ?? skin.label;
            string raw = content?.text ?? "";
            StandIn.Gui.Record(new StandIn.GuiDraw
            {
                kind = StandIn.GuiDrawKind.Label,
                rawText = raw,
                text = style.Visible(raw),
                rect = StandIn.Gui.ToScreen(position, matrix),
                color = color * style.normal.textColor,
                fontSize = style.EffectiveFontSize * StandIn.Gui.ScaleY(matrix),
                alignment = style.alignment,
            });
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            string label = image ? (string.IsNullOrEmpty(image.name) ? "texture" : image.name) + " " + image.width + "x" + image.height : "null texture";
            StandIn.Gui.Record(new StandIn.GuiDraw
            {
                kind = StandIn.GuiDrawKind.Texture,
                rawText = label,
                text = label,
                rect = StandIn.Gui.ToScreen(position, matrix),
                color = color,
            });
        }

        // Back to the engine's defaults at the start of each OnGUI pass.
        internal static void ResetState()
        {
            color = Color.white;
            matrix = Matrix4x4.identity;
        }
    }
}
