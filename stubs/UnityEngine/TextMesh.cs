// Stand-in for UnityEngine (Unity engine): TextMesh, Font, Resources.GetBuiltinResource and the text enums. Data only: nothing is drawn; the text's bounds are measured with a fixed glyph box. Only what the mod, the host and the tests use.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleCenter = 4
    }

    public enum TextAlignment
    {
        Left = 0,
        Center = 1
    }

    public sealed class Font : Object
    {
        public Font()
        {
            name = "";
        }

        public Font(string name)
        {
            this.name = name;
        }

        public Material material { get; set; }
        public int fontSize { get; internal set; }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Builtin = new Dictionary<string, Object>();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            return (T)GetBuiltinResource(typeof(T), path);
        }

        public static Object GetBuiltinResource(Type type, string path)
        {
            if (type == typeof(Font) && path == "Arial.ttf")
                throw new ArgumentException("Arial.ttf is no longer a valid built in font. Please use LegacyRuntime.ttf");
            string key = type.FullName + "/" + path;
            Object cached;
            if (Builtin.TryGetValue(key, out cached) && cached != null) return cached;
            if (type == typeof(Font) && path == "LegacyRuntime.ttf")
            {
                Font font = new Font("LegacyRuntime");
                font.fontSize = 16;
                Material material = new Material(Shader.Find("GUI/Text Shader"));
                material.name = "Font Material";
                font.material = material;
                Builtin[key] = font;
                return font;
            }
            return null;
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        private const int DefaultFontSize = 16;
        private const float GlyphAspect = 0.5f;

        [SerializeField] private string m_Text = "Hello World";
        [SerializeField] private Font m_Font;
        [SerializeField] private int m_FontSize;
        [SerializeField] private FontStyle m_FontStyle;
        [SerializeField] private float m_CharacterSize = 1f;
        [SerializeField] private float m_LineSpacing = 1f;
        [SerializeField] private TextAnchor m_Anchor = TextAnchor.UpperLeft;
        [SerializeField] private TextAlignment m_Alignment = TextAlignment.Left;
        [SerializeField] private float m_OffsetZ;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RichText = true;
        [SerializeField] private float m_TabSize = 4f;

        public string text { get { return m_Text; } set { m_Text = value; } }
        public Font font { get { return m_Font; } set { m_Font = value; } }
        public int fontSize { get { return m_FontSize; } set { m_FontSize = value; } }
        public FontStyle fontStyle { get { return m_FontStyle; } set { m_FontStyle = value; } }
        public float characterSize { get { return m_CharacterSize; } set { m_CharacterSize = value; } }
        public float lineSpacing { get { return m_LineSpacing; } set { m_LineSpacing = value; } }
        public TextAnchor anchor { get { return m_Anchor; } set { m_Anchor = value; } }
        public TextAlignment alignment { get { return m_Alignment; } set { m_Alignment = value; } }
        public float offsetZ { get { return m_OffsetZ; } set { m_OffsetZ = value; } }
        public Color color { get { return m_Color; } set { m_Color = value; } }
        public bool richText { get { return m_RichText; } set { m_RichText = value; } }
        public float tabSize { get { return m_TabSize; } set { m_TabSize = value; } }

        internal Bounds ComputeLocalBounds()
        {
            string content = m_Text ?? "";
            if (m_RichText) content = Regex.Replace(content, "</?(b|i|size|color|material|quad)(=[^>]*)?>", "");
            if (content.Length == 0 || m_Font == null) return new Bounds();
            string[] lines = content.Replace("\r", "").Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Replace("\t", new string(' ', Math.Max(1, (int)m_TabSize))).Length);
            int size = m_FontSize > 0 ? m_FontSize : (m_Font.fontSize > 0 ? m_Font.fontSize : DefaultFontSize);
            float lineHeight = m_CharacterSize * size * 0.1f;
            float width = longest * lineHeight * GlyphAspect;
            float height = lineHeight * (1 + (lines.Length - 1) * m_LineSpacing);
            int column = (int)m_Anchor % 3;
            int row = (int)m_Anchor / 3;
            float left = column == 0 ? 0f : column == 1 ? -width * 0.5f : -width;
            float top = row == 0 ? 0f : row == 1 ? height * 0.5f : height;
            return new Bounds(new Vector3(left + width * 0.5f, top - height * 0.5f, m_OffsetZ), new Vector3(width, height, 0f));
        }
    }
}
