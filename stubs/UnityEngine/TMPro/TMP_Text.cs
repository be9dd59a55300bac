// Stand-in for TextMeshPro's TMP_Text, TextMeshProUGUI and TextMeshPro: the text and its settings as plain data.
// textInfo is a simple fixed-advance layout (advance 0.6 x fontSize per character, fontSize per <sprite>, lines of
// 1.2 x fontSize from the rect's top-left, wrapped at the rect's width), enough for callers that read character boxes.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        protected string m_text = string.Empty;
        private TMP_TextInfo m_TextInfo;
        private bool m_LayoutDirty = true;
        private float m_FontSize = 36f;
        private bool m_WordWrapping = true;
        private bool m_RichText = true;
        private Vector4 m_Margin;

        public virtual string text { get => m_text; set { value ??= string.Empty; if (m_text == value) return; m_text = value; SetVerticesDirty(); } }
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public TMP_FontAsset font { get; set; }
        public virtual Material fontSharedMaterial { get; set; }
        /// <summary>
        /// Returns the shared material itself here, so changing it through fontMaterial changes
        /// every text that shares it. TextMeshPro's fontMaterial getter instead creates an instance
        /// material for this text.
        /// </summary>
        public virtual Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public float fontSize { get => m_FontSize; set { m_FontSize = value; SetVerticesDirty(); } }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        /// <summary>
        /// Auto-sizing is stored but never applied here, because Layout always uses fontSize.
        /// TextMeshPro grows or shrinks the size between fontSizeMin and fontSizeMax.
        /// </summary>
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        /// <summary>
        /// Layout ignores alignment and the spacing values below and starts every line at the left
        /// edge of the area. TextMeshPro applies both.
        /// </summary>
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get => m_WordWrapping; set { m_WordWrapping = value; SetVerticesDirty(); } }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get => m_RichText; set { m_RichText = value; SetVerticesDirty(); } }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public Vector4 margin { get => m_Margin; set { m_Margin = value; SetVerticesDirty(); } }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleWords { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public bool isRightToLeftText { get; set; }
        public bool parseCtrlCharacters { get; set; } = true;
        public bool havePropertiesChanged { get => m_LayoutDirty; set { if (value) m_LayoutDirty = true; } }

        public override void SetVerticesDirty() => m_LayoutDirty = true;

        public TMP_TextInfo textInfo
        {
            // Reading textInfo rebuilds the layout whenever it is dirty. TextMeshPro's getter
            // returns its stored info, which changes only when the mesh is regenerated.
            get { if (m_TextInfo == null || m_LayoutDirty) ForceMeshUpdate(); return m_TextInfo; }
        }

        /// <summary>
        /// Both arguments are ignored, and the layout is rebuilt even on an inactive object.
        /// TextMeshPro skips an inactive object unless ignoreActiveState is true.
        /// </summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            m_TextInfo = Layout(m_text, Area().width);
            m_LayoutDirty = false;
        }

        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, 0f, 0f);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var info = Layout(text ?? string.Empty, width > 0f ? width : float.PositiveInfinity);
            float w = 0f, lineHeight = m_FontSize * 1.2f;
            for (int i = 0; i < info.characterCount; i++) w = Mathf.Max(w, info.characterInfo[i].topRight.x - Area().xMin);
            return new Vector2(w + m_Margin.x + m_Margin.z, info.lineCount * lineHeight + m_Margin.y + m_Margin.w);
        }

        private Rect Area()
        {
            var rt = rectTransform;
            Rect r = rt != null ? rt.rect : new Rect(0f, 0f, 0f, 0f);
            return new Rect(r.xMin + m_Margin.x, r.yMin + m_Margin.w, r.width - m_Margin.x - m_Margin.z, r.height - m_Margin.y - m_Margin.w);
        }

        private static readonly Regex s_Tag = new Regex(@"<(/?)([a-zA-Z-]+)(?:=?(""[^""]*""|[^ >]*))?([^>]*)>");
        private static readonly Regex s_Index = new Regex(@"index\s*=\s*""?(\d+)");

        private TMP_TextInfo Layout(string source, float width)
        {
            var info = new TMP_TextInfo(this);
            var chars = new List<TMP_CharacterInfo>();
            var area = Area();
            float advance = m_FontSize * 0.6f, lineHeight = m_FontSize * 1.2f;
            float x = area.xMin, top = area.yMax;
            int line = 0;
            bool wrap = m_WordWrapping && width > 0f && !float.IsInfinity(width);
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                int spriteIndex = -1;
                int length = 1;
                if (m_RichText && c == '<')
                {
                    var m = s_Tag.Match(source, i);
                    if (m.Success && m.Index == i)
                    {
                        string name = m.Groups[2].Value.ToLowerInvariant();
                        i += m.Length - 1;
                        if (name == "br") { line++; x = area.xMin; continue; }
                        if (name != "sprite" || m.Groups[1].Value == "/") continue;
                        string value = m.Groups[3].Value.Trim('"');
                        var im = s_Index.Match(m.Value);
                        if (im.Success) spriteIndex = int.Parse(im.Groups[1].Value);
                        else if (!int.TryParse(value, out spriteIndex)) spriteIndex = 0;
                        length = m.Length;
                    }
                }
                bool sprite = spriteIndex >= 0;
                float w = sprite ? m_FontSize : advance;
                if (!sprite && c == '\n')
                {
                    chars.Add(Char(c, i, 1, line, TMP_TextElementType.Character, -1, x, top - line * lineHeight, 0f, false));
                    line++; x = area.xMin;
                    continue;
                }
                if (wrap && x > area.xMin && x + w > area.xMin + width) { line++; x = area.xMin; }
                chars.Add(Char(c, sprite ? i - length + 1 : i, length, line, sprite ? TMP_TextElementType.Sprite : TMP_TextElementType.Character,
                    spriteIndex, x, top - line * lineHeight, w, sprite || !char.IsWhiteSpace(c)));
                x += w;
            }
            info.characterInfo = chars.ToArray();
            info.characterCount = chars.Count;
            info.lineCount = chars.Count == 0 ? 0 : line + 1;
            foreach (var ci in chars) if (ci.elementType == TMP_TextElementType.Sprite) info.spriteCount++;
            return info;
        }

        private TMP_CharacterInfo Char(char c, int index, int length, int line, TMP_TextElementType type, int spriteIndex, float x, float top, float w, bool visible)
        {
            float bottom = top - m_FontSize;
            return new TMP_CharacterInfo
            {
                character = type == TMP_TextElementType.Sprite ? (char)0 : c, index = index, stringLength = length, elementType = type,
                spriteIndex = spriteIndex, lineNumber = line, isVisible = visible, pointSize = m_FontSize, scale = 1f, xAdvance = x + w, origin = x,
                ascender = top, descender = bottom, baseLine = bottom + m_FontSize * 0.2f, color = color, style = fontStyle,
                topLeft = new Vector3(x, top), bottomLeft = new Vector3(x, bottom), topRight = new Vector3(x + w, top), bottomRight = new Vector3(x + w, bottom)
            };
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
    }
}
