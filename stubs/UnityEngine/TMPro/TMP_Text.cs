// Stand-in for the TextMeshPro package (not the real package): text kept as a string; rich-text tags parsed out for the character count; sizes estimated.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextureMappingOptions { Character, Line, Paragraph, MatchAspect }

    [Serializable]
    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color color) { topLeft = topRight = bottomLeft = bottomRight = color; }
        public VertexGradient(Color color0, Color color1, Color color2, Color color3) { topLeft = color0; topRight = color1; bottomLeft = color2; bottomRight = color3; }
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        // Tags TextMeshPro knows; anything else between < and > is shown as text.
        static readonly HashSet<string> s_Tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "align", "allcaps", "alpha", "b", "br", "color", "cspace", "font", "font-weight", "gradient", "i", "indent", "line-height",
            "line-indent", "link", "lowercase", "margin", "mark", "mspace", "nobr", "noparse", "page", "pos", "rotate", "s", "size",
            "smallcaps", "space", "sprite", "strikethrough", "style", "sub", "sup", "u", "uppercase", "voffset", "width", "material",
        };

        [SerializeField] protected string m_text = "";
        TMP_FontAsset m_FontAsset;
        Material m_SharedMaterial, m_FontMaterial;
        Mesh m_Mesh;
        readonly TMP_TextInfo m_TextInfo = new TMP_TextInfo();
        bool m_InfoDirty = true;
        float m_FontSize = 36f;

        public virtual string text
        {
            get => m_text;
            set
            {
                if (m_text == (value ?? "")) return;
                m_text = value ?? "";
                havePropertiesChanged = true;
                m_InfoDirty = true;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public void SetText(string sourceText) => text = sourceText;
        public void SetText(StringBuilder sourceText) => text = sourceText?.ToString();

        /// <summary>
        /// Stored but never read in this stub, so every parsed character counts as shown, unlike
        /// TextMeshPro, which hides characters past this count.
        /// </summary>
        public int maxVisibleCharacters { get; set; } = 99999;
        public float fontSize { get => m_FontSize; set { m_FontSize = value; m_InfoDirty = true; } }
        /// <summary>
        /// Only stored in this stub: fontSize never changes with it, unlike TextMeshPro, which fits
        /// the font size between its minimum and maximum.
        /// </summary>
        public bool enableAutoSizing { get; set; }
        public bool autoSizeTextContainer { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public bool enableVertexGradient { get; set; }
        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white);
        public TextureMappingOptions horizontalMapping { get; set; }
        public TextureMappingOptions verticalMapping { get; set; }
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public bool havePropertiesChanged { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }

        public float alpha
        {
            get => color.a;
            set { Color c = color; c.a = value; color = c; }
        }

        public TMP_FontAsset font
        {
            get => m_FontAsset != null ? m_FontAsset : (m_FontAsset = TMP_Settings.defaultFontAsset);
            set { m_FontAsset = value; m_SharedMaterial = null; m_FontMaterial = null; m_InfoDirty = true; }
        }

        public Material fontSharedMaterial
        {
            get => m_SharedMaterial != null ? m_SharedMaterial : font.material;
            set { m_SharedMaterial = value; SetMaterialDirty(); }
        }

        // Reading it gives this text its own copy of the shared material, as TextMeshPro does.
        public Material fontMaterial
        {
            get
            {
                if (m_FontMaterial == null) m_SharedMaterial = m_FontMaterial = new Material(fontSharedMaterial);
                return m_FontMaterial;
            }
            set { m_SharedMaterial = m_FontMaterial = value; SetMaterialDirty(); }
        }

        public override Material material { get => fontSharedMaterial; set => fontSharedMaterial = value; }

        /// <summary>
        /// This stub never writes vertices into the mesh it returns, unlike TextMeshPro, which
        /// fills it with the text's geometry on each update.
        /// </summary>
        public Mesh mesh => m_Mesh != null ? m_Mesh : (m_Mesh = new Mesh());

        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_InfoDirty) ForceMeshUpdate();
                return m_TextInfo;
            }
        }

        public bool isTextTruncated { get; private set; }

        public void UpdateFontAsset() => m_InfoDirty = true;

        // Parses the text into characters (tags left out, <br> as a line break, a sprite as one character) and lays it out.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // Both arguments are ignored in this stub, so an inactive object is parsed and
            // measured too, unlike TextMeshPro, which skips an inactive object unless
            // ignoreActiveState is true.
            List<char> chars = Parse(m_text);
            var info = new TMP_CharacterInfo[chars.Count];
            for (int i = 0; i < chars.Count; i++) info[i] = new TMP_CharacterInfo { character = chars[i], isVisible = !char.IsWhiteSpace(chars[i]) };
            m_TextInfo.characterCount = chars.Count;
            m_TextInfo.characterInfo = info;
            Vector2 size = Measure(chars, WrapWidth(), out m_TextInfo.lineCount);
            Rect r = rectTransform != null ? rectTransform.rect : Rect.zero;
            isTextTruncated = overflowMode != TextOverflowModes.Overflow && size.y > r.height + 0.01f;
            m_InfoDirty = false;
            havePropertiesChanged = false;
        }

        List<char> Parse(string s)
        {
            var chars = new List<char>(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                int end = richText && s[i] == '<' ? s.IndexOf('>', i + 1) : -1;
                if (end > i)
                {
                    string tag = s.Substring(i + 1, end - i - 1).TrimStart('/');
                    int nameEnd = tag.IndexOfAny(new[] { '=', ' ' });
                    string name = nameEnd < 0 ? tag : tag.Substring(0, nameEnd);
                    // A noparse tag only drops itself here, so tags after it are still removed,
                    // unlike TextMeshPro, which shows everything up to the closing noparse tag as
                    // written.
                    if (tag.StartsWith("#") || s_Tags.Contains(name))
                    {
                        if (name.Equals("br", StringComparison.OrdinalIgnoreCase)) chars.Add('\n');
                        else if (name.Equals("sprite", StringComparison.OrdinalIgnoreCase)) chars.Add('\uE000');
                        i = end;
                        continue;
                    }
                }
                chars.Add(s[i]);
            }
            return chars;
        }

        float WrapWidth() => enableWordWrapping && rectTransform != null && rectTransform.rect.width > 0f ? rectTransform.rect.width : float.PositiveInfinity;

        // An estimate: every glyph is half the font size wide, a line is 1.2 font sizes high; spacings in hundredths of an em.
        Vector2 Measure(IList<char> chars, float wrapWidth, out int lineCount)
        {
            float em = fontSize, advance = em * (0.5f + characterSpacing / 100f), space = advance + em * wordSpacing / 100f;
            float lineHeight = em * (1.2f + lineSpacing / 100f);
            lineCount = chars.Count == 0 ? 0 : 1;
            float x = 0f, word = 0f, maxWidth = 0f, height = lineCount * lineHeight;
            for (int i = 0; i <= chars.Count; i++)
            {
                char c = i < chars.Count ? chars[i] : '\n';
                if (c != ' ' && c != '\n') { word += advance; continue; }
                if (x > 0f && x + word > wrapWidth) { maxWidth = Mathf.Max(maxWidth, x); x = 0f; lineCount++; height += lineHeight; }
                x += word + (c == ' ' ? space : 0f);
                word = 0f;
                if (c == '\n' && i < chars.Count) { maxWidth = Mathf.Max(maxWidth, x); x = 0f; lineCount++; height += lineHeight + em * paragraphSpacing / 100f; }
            }
            return new Vector2(Mathf.Max(maxWidth, x), height);
        }

        public float preferredWidth => GetPreferredValues(m_text).x;
        public float preferredHeight => Measure(Parse(m_text), WrapWidth(), out _).y;
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string text) => Measure(Parse(text ?? ""), float.PositiveInfinity, out _);
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    public class TMP_SubMeshUI : MaskableGraphic
    {
        public Material sharedMaterial { get; set; }
    }
}
