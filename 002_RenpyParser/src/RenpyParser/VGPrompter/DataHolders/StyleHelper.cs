/*
 * Applies parsed style properties to Unity UI components: placement and size on RectTransforms,
 * layout groups, legacy Text and TextMeshPro labels, buttons, toggles, sliders, images, frames and
 * input fields. Several Apply methods first call ApplyRectTransformStyle to place the element,
 * then set component-specific values, falling back to gui.* variables from Renpy.CurrentContext or
 * to the widget's current values when a property is absent. Assets named in styles are resolved
 * through LoadAssetFromStyle, LoadAssetFromObj and LoadAssetFromPath, which sanitise the path and
 * load it through Renpy.Resources. Colour and outline settings cascade, so hover, selected and
 * insensitive states inherit from idle when they are not set.
 */
using System;
using SimpleExpressionEngine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RenPyParser.VGPrompter.DataHolders
{
    public class StyleHelper
    {
        /// <summary>
        /// Values with magnitude up to 1 are treated as a fraction of the parent's width and
        /// rounded to whole units. Larger values, and any value when the parent is not a
        /// RectTransform, pass through unchanged. Example: x=0.5 with a parent 800 wide gives 400,
        /// x=1.0 gives 800, and x=2 stays 2.
        /// </summary>
        public static float ConvertPositionX(float x, RectTransform transform)
        {
            //if in 0-1 range, * width
            if (Mathf.Abs(x)<=1.0f)
            {
                RectTransform p = transform.parent as RectTransform;
                if (p != null)
                {
                    return Mathf.Round(x*p.rect.width);
                }
            }
        
            return x;
        }

        /// <summary>
        /// Uses the same fraction rule as ConvertPositionX, but the result is negated to match the
        /// top-left anchors that ApplyRectTransformStyle sets: a downward style distance becomes a
        /// negative Unity offset, because Unity's y axis grows upward. Example: y=0.25 with a
        /// parent 600 high gives -150, and y=40 gives -40.
        /// </summary>
        public static float ConvertPositionY(float y, RectTransform transform)
        {
            //if in 0-1 range, * height
            if (Mathf.Abs(y) <= 1.0f)
            {
                RectTransform p = transform.parent as RectTransform;
                if (p != null)
                {
                    return Mathf.Round(-y*p.rect.height);
                }
            }

            // Absolute values are negated too, so both paths return a downward offset.
            return -y;
        }

        /// <summary>
        /// Maps xmaximum and ymaximum onto the LayoutElement's preferred width and height as
        /// integers. The component is looked up at most once, and only if one of the properties is
        /// present. If the object has no LayoutElement, both properties are ignored.
        /// </summary>
        public static void ApplyLayoutElementStyle(Style style, GameObject rect)
        {
            LayoutElement l = null;
            DataValue dataValue;
            if (style.GetPropertyValue(StylePropertyId.xmaximum, out dataValue, StylePropertyId._COUNT))
            {
                l = l ?? rect.GetComponent<LayoutElement>();
                if (l != null)
                {
                    l.preferredWidth = dataValue.GetInt();
                }
            }

            if (style.GetPropertyValue(StylePropertyId.ymaximum, out dataValue, StylePropertyId._COUNT))
            {
                l = l ?? rect.GetComponent<LayoutElement>();
                if (l != null)
                {
                    l.preferredHeight = dataValue.GetInt();
                }
            }

        }

        /// <summary>
        /// Gathers the new placement in local copies and writes all of them to the RectTransform at
        /// the end. Per axis, a fill flag, if present, takes priority over align and pos. xanchor
        /// and yanchor then override the pivot. zeroPivotY puts the y pivot at the bottom edge
        /// whenever yalign is given.
        /// </summary>
        public static void ApplyRectTransformStyle(Style style, RectTransform rect, bool zeroPivotY = false)
        {
            Vector2 pos = rect.anchoredPosition;
            Vector2 pivot = rect.pivot;
            // Anchors default to the parent's top-left corner on every call, discarding any
            // anchors set earlier; only the fill branches change them.
            Vector2 anchorMin = new Vector2(0.0f,1.0f);
            Vector2 anchorMax = anchorMin;
            Vector2 sizeDelta = rect.sizeDelta;
            
            float val;
            RectTransform parentRect=null;
            
            bool xFill;
            // When xfill is present, its value decides this axis. True stretches the element
            // across the parent; false leaves the left-edge anchor. In both cases xalign and xpos
            // are skipped.
            if (style.GetPropertyValueAsBool(StylePropertyId.xfill, out xFill))
            {
                if (xFill)
                {
                    //canvases don't have transforms so we need to use transform.. derrr
                    parentRect = parentRect ?? rect.parent.GetComponent<RectTransform>();
                    // A stretched axis uses anchors 0 to 1, position 0 and sizeDelta 0, so the
                    // element exactly matches the parent on that axis.
                    anchorMin.x = 0.0f;
                    anchorMax.x = 1.0f;
                    pos.x = 0.0f;
                    sizeDelta.x = 0.0f;
                }
            }
            else
            {
                // xalign sets the pivot and the position to the same fraction. So 0.5 centres the
                // element on the parent's midpoint, and 1.0 puts the element's right edge on the
                // parent's right edge.
                if (style.GetPropertyValueAsFloat(StylePropertyId.xalign, out val))
                {
                    pivot.x = val;
                    pos.x = ConvertPositionX(val, rect);
                }

                // xpos runs after xalign, so it replaces xalign's position but keeps xalign's
                // pivot.
                if (style.GetPropertyValueAsFloat(StylePropertyId.xpos, out val))
                {
                    pos.x = ConvertPositionX(val, rect);
                }
            }
            bool yFill;
            if (style.GetPropertyValueAsBool(StylePropertyId.yfill, out yFill))
            {
                if (yFill)
                {
                    //canvases don't have transforms so we need to use transform.. derrr
                    parentRect = parentRect ?? rect.parent.GetComponent<RectTransform>();
                    anchorMin.y = 0.0f;
                    anchorMax.y = 1.0f;
                    pos.y = 0.0f;
                    sizeDelta.y = 0.0f;
                }
            }
            else
            {
                // yalign is measured from the top while Unity pivots are measured from the bottom,
                // hence 1 - val. Example: yalign 0 gives pivot 1, which is the element's top edge.
                if (style.GetPropertyValueAsFloat(StylePropertyId.yalign, out val))
                {
                    if (zeroPivotY)
                    {
                        pivot.y = 0.0f;
                    }
                    else
                    {
                        pivot.y = 1.0f - val;
                    }
                    pos.y = ConvertPositionY(val, rect);
                }
                if (style.GetPropertyValueAsFloat(StylePropertyId.ypos, out val))
                {
                    pos.y = ConvertPositionY(val, rect);
                }

                // yoffset is added after yalign or ypos, with the same sign flip, so a positive
                // offset moves the element down. Example: ypos 100 then yoffset 20 gives -120. An
                // offset between -1 and 1 is read as a fraction of the parent height.
                if (style.GetPropertyValueAsFloat(StylePropertyId.yoffset, out val))
                {
                    pos.y += ConvertPositionY(val, rect);
                }
            }
            
            // The anchor properties are applied last, so they override any pivot chosen by align,
            // including the zeroPivotY choice. They also apply on filled axes.
            if (style.GetPropertyValueAsFloat(StylePropertyId.xanchor, out val))
            {
                pivot.x = val;
            }

            if (style.GetPropertyValueAsFloat(StylePropertyId.yanchor, out val))
            {
                pivot.y = 1.0f - val;
            }

            bool dynamicWidth = false;
            bool dynamicHeight = false;
            float width, height;
            // GetSizeFromStyle reports -1 for a missing or None size, so the checks below keep the
            // current or fill-zeroed sizeDelta in those cases.
            GetSizeFromStyle(style, out width, out dynamicWidth, out height, out dynamicHeight);
            
            if (width >= 0)
            {
                sizeDelta.x = width;
            }

            if (height >= 0)
            {
                sizeDelta.y = height;
            }
            
            rect.sizeDelta = sizeDelta;
            rect.anchoredPosition = pos;
            rect.pivot = pivot;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            
        }

        /// <summary>
        /// width takes precedence over xsize, and height over ysize. A value of None marks that
        /// axis dynamic and leaves its size at -1. A null style yields -1 and false for both axes.
        /// </summary>
        public static void GetSizeFromStyle(Style style, out float width, out bool dynamicWidth, out float height, out bool dynamicHeight)
        {
            // -1 means no size was given; ApplyRectTransformStyle only applies sizes that are 0 or
            // more.
            width = -1;
            dynamicWidth = false;
            height = -1;
            dynamicHeight = false;
            if (style != null)
            {
                DataValue val;
                if (style.GetPropertyValue(StylePropertyId.width, out val, StylePropertyId._COUNT) || style.GetPropertyValue(StylePropertyId.xsize, out val, StylePropertyId._COUNT))
                {
                   dynamicWidth = val.IsNone();
                   if (!dynamicWidth)
                   {
                       width = val.GetFloat();
                   }
                }
                if (style.GetPropertyValue(StylePropertyId.height, out val, StylePropertyId._COUNT) || style.GetPropertyValue(StylePropertyId.ysize, out val, StylePropertyId._COUNT))
                {
                    dynamicHeight = val.IsNone();
                    if (!dynamicHeight)
                    {
                        height = val.GetFloat();
                    }
                }
            }
        }

        /// <summary>
        /// Optionally places the group's own RectTransform, then applies spacing and fixed child
        /// rules. Children are centred and never force-expanded. The group controls child size only
        /// on the axes the caller marks dynamic, such as those GetSizeFromStyle reports as None.
        /// </summary>
        public static void ApplyHVBoxStyle(Style style, HorizontalOrVerticalLayoutGroup layout, bool dynamicWidth,
            bool dynamicHeight, bool applyRectTransform = true)
        {
            RectTransform rect = layout.GetComponent<RectTransform>();
            if (rect != null && applyRectTransform)
            {
                ApplyRectTransformStyle(style, rect);
            }
            float val;
            if (style.GetPropertyValueAsFloat(StylePropertyId.spacing, out val))
            {
                layout.spacing = val;
            }
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlHeight = dynamicHeight;
            layout.childControlWidth = dynamicWidth;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = false;
        }

        /// <summary>
        /// A null or empty path returns null without loading anything. Otherwise the path is
        /// converted by SanitizePathToAddressableName before loading, and assetMustExist is passed
        /// through unchanged.
        /// </summary>
        public static T LoadAssetFromPath<T>(string path, bool assetMustExist = true) where T : UnityEngine.Object
        {
            T val = null;
            if (!string.IsNullOrEmpty(path))
            {
                val = Renpy.Resources.Load<T>(RenPyParser.AssetManagement.PathHelpers.SanitizePathToAddressableName(path), assetMustExist);
            }

            return val;
        }
        
        /// <summary>
        /// Accepts either an already loaded asset of type T, returned as is, or a string path to
        /// load. Any other object, including null, yields null.
        /// </summary>
        public static T LoadAssetFromObj<T>(object objVal, bool assetMustExist = true) where T : UnityEngine.Object
        {
            T val = null;
            if (objVal is T)
            {
                val = (T)objVal;
            }
            else if (objVal is string)
            {
                val = LoadAssetFromPath<T>(objVal as string, assetMustExist);
            }

            return val;
        }

        /// <summary>
        /// A value present on the style is loaded with assetMustExist true. defaultValue is used
        /// only when the property is absent, not when a present value fails to load. An empty
        /// default yields null.
        /// </summary>
        public static T LoadAssetFromStyle<T>(Style style, StylePropertyId property, string defaultValue = null) where T : UnityEngine.Object
        {
            T val = null;
            object objVal;
            if (style.GetPropertyValueAsObject(property, out objVal))
            {
                val = LoadAssetFromObj<T>(objVal, true);
            }
            else if (!string.IsNullOrEmpty(defaultValue))
            {
                val = LoadAssetFromObj<T>(defaultValue);
            }

            return val;
        }

        /// <summary>
        /// fallbackProperty is handed to GetPropertyValue along with property. defaultValue is
        /// returned only when that lookup finds nothing.
        /// </summary>
        public static Color LoadColorFromStyle(Style style, StylePropertyId property, Color defaultValue, StylePropertyId fallbackProperty = StylePropertyId._COUNT)
        {
            DataValue val;
            if (style.GetPropertyValue(property, out val, fallbackProperty))
            {
                return val.GetAsColor();
            }

            return defaultValue;
        }
        
        /// <summary>
        /// A null button is ignored. The button is placed first, then the layout is set up, then
        /// background sprites come from the style or from name-based defaults, and finally sound
        /// and the label's text style are applied.
        /// </summary>
        public static void ApplyButtonStyle(Style buttonStyle, Style textStyle, RenpyButtonUI button)
        {
            if (button == null)
            {
                return;
            }
            RectTransform rect = button.GetComponent<RectTransform>();
            if (rect != null)
            {
                ApplyRectTransformStyle(buttonStyle, rect);
            }
            object colorObj;
            if (buttonStyle.GetPropertyValueAsObject(StylePropertyId.borders, out colorObj))
            {
                if (colorObj is RenpyStandardProxyLib.Borders borders)
                {
                    // RectOffset takes left, right, top and bottom, matching the Borders fields
                    // passed here.
                    RectOffset rectOffset = new RectOffset(borders.left, borders.right, borders.top, borders.bottom);
                    if (button.layout != null)
                    {
                        button.layout.padding = rectOffset;
                    }
                }
            }
            //horizontal box doesn't support all children are same size, so we need to set these values manually.  We need to do this in case the content doesn't fill the entire height (because of the shape)
            if (button.layout != null)
            {
                button.layout.childControlHeight = true;
            }
            if (button.layout != null)
            {
                button.layout.childControlWidth = true;
            }

            string defaultIdleButton;
            string defaultHoverButton;
            GetDefaultButtonImages(buttonStyle, out defaultIdleButton, out defaultHoverButton);
            var idleBackground = LoadAssetFromStyle<Sprite>(buttonStyle, StylePropertyId.idle_background, defaultIdleButton);
            var hoverBackground = LoadAssetFromStyle<Sprite>(buttonStyle, StylePropertyId.hover_background, defaultHoverButton );
            // With both sprites, hover fills the second and third slots and idle the first and
            // fourth. With only idle, every slot uses idle. If no idle sprite loads, a loaded
            // hover sprite is dropped too, and the image colour is set fully transparent so the
            // button background is invisible.
            if (idleBackground != null && hoverBackground != null)
            {
                button.SetButtonSprites(idleBackground, hoverBackground, hoverBackground, idleBackground);
            }
            else if (idleBackground != null)
            {
                button.SetButtonSprites(idleBackground, idleBackground, idleBackground, idleBackground);
            }
            else
            {
                button.SetButtonSprites(null, null, null, null); 
                button.buttonObject.image.color = new Color(0,0,0,0);
            }

            ApplyButtonAudioStyle(buttonStyle, button);
            
            // The text style runs last and also places the label's RectTransform inside the
            // already configured button.
            ApplyButtonTextStyle(textStyle, button);
            
        }

        /// <summary>
        /// Absent sound properties give null clips, which are still passed on. Note that SetAudio
        /// takes the hover clip first and the activate clip second.
        /// </summary>
        public static void ApplyButtonAudioStyle(Style buttonStyle, RenpyButtonUI button)
        {
            var activateS = LoadAssetFromStyle<AudioClip>(buttonStyle, StylePropertyId.activate_sound);
            var hoverS = LoadAssetFromStyle<AudioClip>(buttonStyle,StylePropertyId.hover_sound);
            button.SetAudio(hoverS, activateS);
        }
        
        public static void ApplyButtonTextStyle(Style textStyle, RenpyButtonUI button)
        {
            ApplyTextStyle(textStyle, button.textObject);
         
            //colors & outlines
            ApplyButtonColoursAndOutlineStyle(textStyle, button);
        }

        /// <summary>
        /// Colours cascade through the generic color property and then through an earlier state.
        /// idle falls back to color, then to the label's current colour. hover falls back to color,
        /// then idle. selected falls back to color, then hover. insensitive falls back to color,
        /// then idle. Example: if only hover_color=blue is set, idle keeps the current text colour,
        /// while hover and selected become blue.
        /// </summary>
        public static void ApplyButtonColoursAndOutlineStyle(Style textStyle, RenpyButtonUI button)
        {
            Color idleColor = LoadColorFromStyle(textStyle, StylePropertyId.idle_color, button.textObject.color, StylePropertyId.color );
            Color hoverColor = LoadColorFromStyle(textStyle, StylePropertyId.hover_color, idleColor, StylePropertyId.color);
            Color selectedColor = LoadColorFromStyle(textStyle, StylePropertyId.selected_color, hoverColor, StylePropertyId.color);
            Color insenstiveColor = LoadColorFromStyle(textStyle, StylePropertyId.insensitive_color, idleColor, StylePropertyId.color);
            button.SetTextColors(idleColor, hoverColor, selectedColor, insenstiveColor);
            
            // Idle outlines come from the style's outlines, or else from the button's current
            // outlines. Hover and insensitive default to idle, and hover also fills the third
            // slot.
            RenpyOutlines idleOutlines = GetOutlineProperty(textStyle, StylePropertyId.outlines);
            if (idleOutlines == null)
            {
                idleOutlines = button.outlines.GetOutlines();
            }
            RenpyOutlines hoverOutlines = GetOutlineProperty(textStyle, StylePropertyId.hover_outlines);
            if (hoverOutlines == null)
            {
                hoverOutlines = idleOutlines;
            }
            RenpyOutlines insensitiveOutlines = GetOutlineProperty(textStyle, StylePropertyId.insensitive_outlines);
            if (insensitiveOutlines == null)
            {
                insensitiveOutlines = idleOutlines;
            }
            button.SetOutlines(idleOutlines, hoverOutlines, hoverOutlines, insensitiveOutlines);
        }

        /// <summary>
        /// Styles the label's font, size and colour without moving the slider or the label. Colours
        /// and outlines use the shared IRenpyUISelectable path.
        /// </summary>
        public static void ApplySliderStyle(Style textStyle, RenpySliderUI slider)
        {
            ApplyOnlyTextStyle(textStyle, slider.textObject);
            ApplySelectableOutlinesAndColours(textStyle, slider);
            
        }
        
        /// <summary>
        /// Follows the same sequence as the RenpyButtonUI overload, but button.layout must be
        /// non-null. Colours and outlines go through ApplySelectableOutlinesAndColours.
        /// </summary>
        public static void ApplyButtonStyle(Style buttonStyle, Style textStyle, RenpyToggleButtonUI button)
        {
            if (button == null)
            {
                return;
            }
            RectTransform rect = button.GetComponent<RectTransform>();
            if (rect != null)
            {
                ApplyRectTransformStyle(buttonStyle, rect);
            }
            object colorObj;
            if (buttonStyle.GetPropertyValueAsObject(StylePropertyId.borders, out colorObj))
            {
                if (colorObj is RenpyStandardProxyLib.Borders borders)
                {
                    RectOffset rectOffset = new RectOffset(borders.left, borders.right, borders.top, borders.bottom);
                    button.layout.padding = rectOffset;
                }
            }

            button.layout.childControlHeight = true;
            button.layout.childControlWidth = true;

            string defaultIdleButton; 
            string defaultHoverButton; 
            GetDefaultButtonImages(buttonStyle, out defaultIdleButton, out defaultHoverButton);
            var idleBackground = LoadAssetFromStyle<Sprite>(buttonStyle, StylePropertyId.idle_background, defaultIdleButton);
            var hoverBackground = LoadAssetFromStyle<Sprite>(buttonStyle, StylePropertyId.hover_background, defaultHoverButton );
            if (idleBackground != null && hoverBackground != null)
            {
                button.SetButtonSprites(idleBackground, hoverBackground, hoverBackground, idleBackground);
            }
            else if (idleBackground != null)
            {
                button.SetButtonSprites(idleBackground, idleBackground, idleBackground, idleBackground);
            }
            else
            {
                button.SetButtonSprites(null, null, null, null); 
                button.buttonObject.image.color = new Color(0,0,0,0);
            }


            AudioClip activateS = LoadAssetFromStyle<AudioClip>(buttonStyle, StylePropertyId.activate_sound);
            AudioClip hoverS = LoadAssetFromStyle<AudioClip>(buttonStyle,StylePropertyId.hover_sound);
            button.SetAudio(hoverS, activateS);

            ApplyTextStyle(textStyle, button.textObject);
            ApplySelectableOutlinesAndColours(textStyle, button);
        }
        
        /// <summary>
        /// Uses the same colour cascade as ApplyButtonColoursAndOutlineStyle. Idle outlines,
        /// however, always come from the selectable's current outline component and never from the
        /// style's outlines property.
        /// </summary>
        public static void ApplySelectableOutlinesAndColours(Style textStyle, IRenpyUISelectable selectable)
        {
            Color idleColor = LoadColorFromStyle(textStyle, StylePropertyId.idle_color, selectable.GetTextObjectUI().color, StylePropertyId.color );
            Color hoverColor = LoadColorFromStyle(textStyle, StylePropertyId.hover_color, idleColor, StylePropertyId.color);
            Color selectedColor = LoadColorFromStyle(textStyle, StylePropertyId.selected_color, hoverColor, StylePropertyId.color);
            Color insenstiveColor = LoadColorFromStyle(textStyle, StylePropertyId.insensitive_color, idleColor, StylePropertyId.color);
            selectable.SetTextColors(idleColor, hoverColor, selectedColor, insenstiveColor);
            RenpyOutlines idleOutlines = selectable.GetOutlinesUI().GetOutlines();
 
            RenpyOutlines hoverOutlines = GetOutlineProperty(textStyle, StylePropertyId.hover_outlines);
            if (hoverOutlines == null)
            {
                hoverOutlines = idleOutlines;
            }
            RenpyOutlines insensitiveOutlines = GetOutlineProperty(textStyle, StylePropertyId.insensitive_outlines);
            if (insensitiveOutlines == null)
            {
                insensitiveOutlines = idleOutlines;
            }
            selectable.SetOutlines(idleOutlines, hoverOutlines, hoverOutlines, insensitiveOutlines);
        }

        /// <summary>
        /// The font falls back to gui.interface_font, the size to gui.interface_text_size rounded
        /// to an integer, and the colour to gui.interface_text_color. Line spacing and alignment
        /// change only when they are set.
        /// </summary>
        public static void ApplyOnlyTextStyle(Style textStyle, Text textObject)
        {
            
            // If neither the style nor the default gives a loadable font, the current font is
            // kept.
            Font font= LoadAssetFromStyle<Font>(textStyle, StylePropertyId.font, Renpy.CurrentContext.GetVariableString("gui.interface_font"));
            if (font != null)
            {
                textObject.font = font;
            }

            DataValue val;
            
            if (textStyle.GetPropertyValue(StylePropertyId.size, out val, StylePropertyId._COUNT))
            {
                textObject.fontSize = val.GetInt();
            }
            else
            {
                textObject.fontSize =
                    Mathf.RoundToInt(Renpy.CurrentContext.GetVariableFloat("gui.interface_text_size"));
            }

            if (textStyle.GetPropertyValue(StylePropertyId.line_spacing, out val, StylePropertyId._COUNT))
            {
                textObject.lineSpacing = val.GetInt();
            }

            var defaultTextColor = Renpy.CurrentContext.GetVariableColor("gui.interface_text_color");

            Color c = LoadColorFromStyle(textStyle, StylePropertyId.color, defaultTextColor);
            textObject.color = c;
            
            // text_align is grouped into three horizontal anchors: below 0.25 is left, above 0.75
            // is right, and anything else is centre, always vertically middle. Example: 0.5 gives
            // MiddleCenter and 0.8 gives MiddleRight. Negative values leave the alignment
            // unchanged.
            if (textStyle.GetPropertyValue(StylePropertyId.text_align, out val, StylePropertyId._COUNT))
            {
                float textAlign = val.GetFloat();
                if (textAlign >= 0)
                {
                    if (textAlign < 0.25f)
                    {
                        textObject.alignment = TextAnchor.MiddleLeft;
                    }
                    else if (textAlign > 0.75f)
                    {
                        textObject.alignment = TextAnchor.MiddleRight;
                    }
                    else
                    {
                        textObject.alignment = TextAnchor.MiddleCenter;
                    }
                }
            }

        }

        /// <summary>
        /// Expects an array of outline entries, each entry itself an array given to
        /// RenpyOutlineData. Returns null when the property is absent or the array is empty.
        /// </summary>
        public static RenpyOutlines GetOutlineProperty(Style style, StylePropertyId id)
        {
            object obj;
            if (style.GetPropertyValueAsObject(id, out obj))
            {
                Array arr = obj as Array;

                if (arr.Length > 0)
                {
                    RenpyOutlines outlines = new RenpyOutlines();
                    foreach (var o in arr)
                    {
                        RenpyOutlineData outline = new RenpyOutlineData(o as Array);
                        // An entry is dropped when it has the first kept outline's colour and lies
                        // within it on both axes, meaning its offset plus half its size is at most
                        // half the first size. Example: first size 4 (half 2), next size 2 with
                        // offset 1,1: 1+1 <= 2, so it is skipped; with offset 2, 3 > 2, so it is
                        // kept.
                        if (outlines.outlines.Count > 0)
                        {
                            var outlineData = outlines.outlines[0];
                            float r = outlineData.size / 2.0f;
                            float r2 = outline.size / 2.0f;
                            if ((outlineData.color == outline.color && (r >= (outline.offsetX + r2) && r >= (outline.offsetY+r2)))) 
                            {
                                //if they're both solid
                                continue;
                            }
                        }

                        outlines.outlines.Add(outline);
                    }

                    return outlines;
                }

            }

            return null;
        }

        /// <summary>
        /// Unlike the legacy Text overload, this one picks the font by name. The extension after
        /// the last dot is dropped and " SDF.asset" is appended for the FontManager lookup.
        /// Example: "fonts/Foo.ttf" becomes "fonts/Foo SDF.asset".
        /// </summary>
        public static void ApplyOnlyTextStyle(Style textStyle, TextMeshProUGUI textObject)
        {
            object val;
            if (!textStyle.GetPropertyValueAsObject(StylePropertyId.font, out val))
            {
                val = Renpy.CurrentContext.GetVariableString("gui.interface_font");
            }

            DataValue dataValue;

            // A non-string font value is ignored here, and a name FontManager cannot find leaves
            // the current font and material.
            if (val is string)
            {
                string fontName = val as string;
                int lastDot = fontName.LastIndexOf('.');
                string sans = (lastDot >= 0 ? fontName.Substring(0, lastDot) : fontName) + " SDF.asset";
                TMP_FontAsset sdfFont = FontManager.GetFontAsset(sans);
                Material material = FontManager.GetFontMaterial(sans);
                if (sdfFont != null)
                {
                    textObject.font = sdfFont;
                    textObject.fontMaterial = material;
                }
            }


            if (textStyle.GetPropertyValue(StylePropertyId.size, out dataValue, StylePropertyId._COUNT))
            {
                textObject.fontSize = dataValue.GetInt();
            }
            else
            {
                textObject.fontSize =
                    Mathf.RoundToInt(Renpy.CurrentContext.GetVariableFloat("gui.interface_text_size"));
            }
            
            if (textStyle.GetPropertyValue(StylePropertyId.line_spacing, out dataValue, StylePropertyId._COUNT))
            {
                textObject.lineSpacing = dataValue.GetInt();
            }

            // Kerning resets to 0 when absent, so re-styling clears earlier character spacing.
            if (textStyle.GetPropertyValue(StylePropertyId.kerning, out dataValue, StylePropertyId._COUNT))
            {
                textObject.characterSpacing = dataValue.GetInt();
            }
            else
            {
                textObject.characterSpacing = 0;
            }
            var defaultTextColor = Renpy.CurrentContext.GetVariableColor("gui.interface_text_color");
            Color c = LoadColorFromStyle(textStyle, StylePropertyId.color, defaultTextColor);
            textObject.color = c;
            
            if (textStyle.GetPropertyValue(StylePropertyId.text_align, out dataValue, StylePropertyId._COUNT))
            {
                float textAlign = dataValue.GetFloat();
                if (textAlign >= 0)
                {
                    if (textAlign < 0.25f)
                    {
                        textObject.alignment = TextAlignmentOptions.Left;
                    }
                    else if (textAlign > 0.75f)
                    {
                        textObject.alignment = TextAlignmentOptions.Right;
                    }
                    else
                    {
                        textObject.alignment = TextAlignmentOptions.Center;
                    }
                }
            }

            // Outlines are built only when the property is present; otherwise existing outlines
            // stay as they are.
            RenpyOutlines outlines = GetOutlineProperty(textStyle, StylePropertyId.outlines);
            if (outlines != null)
            {
                outlines.CreateOutlines(textObject, textObject.GetComponent<RenpyOutlinesUI>());
            }
        }
        
        /// <summary>
        /// Places the text's RectTransform from the same style before applying font, size, colour,
        /// alignment and outlines.
        /// </summary>
        public static void ApplyTextStyle(Style textStyle, TextMeshProUGUI textObject)
        {
 
            RectTransform textT = textObject.GetComponent<RectTransform>();
            if (textT != null)
            {
                ApplyRectTransformStyle(textStyle, textT);
            }
            ApplyOnlyTextStyle(textStyle, textObject);
        }
        

        /// <summary>
        /// Only a background of the Image proxy type is applied. A string value logs an error, and
        /// other types are ignored.
        /// </summary>
        public static void ApplyImageStyle(Style imageStyle, Image image)
        {
            //assume is sprite for now, could be other types
            object val;
            if (imageStyle.GetPropertyValueAsObject(StylePropertyId.background, out val))
            {
                if (val is string)
                {
                    Debug.LogError("Not implemented!");
                }
                else if (val is RenpyStandardProxyLib.Image)
                {
                    RenpyStandardProxyLib.Image imgP = val as RenpyStandardProxyLib.Image;
                    image.type = Image.Type.Simple;
                    image.preserveAspect = true;
                    image.sprite = LoadAssetFromObj<UnityEngine.Sprite>(imgP.filename);
                    var rect = image.GetComponent<RectTransform>();
                    // A new Style parented to imageStyle carries the proxy's xalign and yalign for
                    // placing the image.
                    Style itemStyle = new Style();
                    itemStyle.SetParentStyle(imageStyle);
                    itemStyle.SetPropertyFromValue(StylePropertyId.xalign, new DataValue(imgP.xalign));
                    itemStyle.SetPropertyFromValue(StylePropertyId.yalign, new DataValue(imgP.yalign));
                    
                    
                    if (rect != null)
                    {
                        ApplyRectTransformStyle(itemStyle, rect);
                    }
                }
            }
        }

        /// <summary>
        /// Requires a RectTransform, a TextMeshProUGUI text component and a TextMeshProUGUI
        /// placeholder. The placeholder text is cleared, and state transition visuals are turned
        /// off.
        /// </summary>
        public static void ApplyInputStyle(Style textStyle, TMP_InputField inputObject)
        {
            ApplyRectTransformStyle(textStyle, inputObject.GetComponent<RectTransform>());
            TextMeshProUGUI textMesh = inputObject.textComponent as TextMeshProUGUI;
            ApplyOnlyTextStyle(textStyle, textMesh);
            TextMeshProUGUI placeholder = inputObject.placeholder as TextMeshProUGUI;
            placeholder.text = ""; //remove the default since it's an empty input
            inputObject.textComponent.autoSizeTextContainer = true;
            inputObject.transition = Selectable.Transition.None;
        }

        /// <summary>
        /// The frame is placed first, then its inner frameLayout is styled as a layout group,
        /// padding is applied, and the background sprite is chosen.
        /// </summary>
        public static void ApplyFrameStyle(Style frameStyle, RenpyFrameUI frame, bool dynamicWidth, bool dynamicHeight)
        {
            
            RectTransform rect = frame.GetComponent<RectTransform>();
            if (rect != null)
            {
                ApplyRectTransformStyle(frameStyle, rect);
            }
            ApplyHVBoxStyle(frameStyle, frame.frameLayout, dynamicWidth, dynamicHeight, true);
            object colorObj;
            if (frameStyle.GetPropertyValueAsObject(StylePropertyId.padding, out colorObj))
            {
                int[] arr = colorObj as int[];
                if (arr != null)
                {
                    // The style's padding is read in left, top, right, bottom order. Example:
                    // [10,20,30,40] gives left 10, top 20, right 30 and bottom 40.
                    RectOffset rectOffset = new RectOffset(arr[0], arr[2], arr[1], arr[3]);
                    frame.frameLayout.padding = rectOffset;
                }
            }
            // The tint is reset to white on every call, so the sprite shows its own colours.
            frame.image.color = Color.white;
            DataValue backgroundObj; 
            frameStyle.GetPropertyValue(StylePropertyId.background, out backgroundObj, StylePropertyId._COUNT);
            if (backgroundObj.GetDataType() == DataType.String)
            {
                frame.image.sprite = LoadAssetFromObj<Sprite>(backgroundObj.GetString());
            }
            else if (backgroundObj.GetDataType() == DataType.ObjectRef)
            {
                // For a Frame proxy, the first image that loads is used; missing images are
                // allowed here. If none loads, the previous sprite stays. Any other object
                // reference throws.
                var frames = backgroundObj.GetObjectAs<RenpyStandardProxyLib.Frame>();
                if (frames != null)
                {
                    foreach (var image in frames.images)
                    {
                        Sprite imgSprite = LoadAssetFromObj<Sprite>(image, false);
                        if (imgSprite != null)
                        {
                            frame.image.sprite = imgSprite;
                            break;
                        }
                    }
                }
                else
                {
                    throw new Exception(string.Format("Unsupported type {0} in background property",
                        backgroundObj.GetSystemType()));
                }
            }
        }

        /// <summary>
        /// Style names starting with choice_button or slot_button pick built-in background paths.
        /// Otherwise the search recurses up the parent chain until a name matches. If nothing
        /// matches, both outputs stay empty, which LoadAssetFromStyle treats as no default.
        /// </summary>
        static void GetDefaultButtonImages(Style buttonStyle, out string defaultIdleImage, out string defaultHoverImage)
        {
            defaultIdleImage = string.Empty;
            defaultHoverImage = string.Empty;
            bool gotDefault = false;
            if (!string.IsNullOrEmpty(buttonStyle.name))
            {
                if (buttonStyle.name.StartsWith("choice_button"))
                {
                    defaultIdleImage = "gui/button/choice_idle_background.png";
                    defaultHoverImage = "gui/button/choice_hover_background.png";
                    gotDefault = true;
                }
                else if (buttonStyle.name.StartsWith("slot_button"))
                {
                    defaultIdleImage = "gui/button/slot_idle_background.png";
                    defaultHoverImage = "gui/button/slot_hover_background.png";
                    gotDefault = true;
                }
            }

            if (!gotDefault && buttonStyle.GetParentStyle() != null)
            {
                GetDefaultButtonImages(buttonStyle.GetParentStyle(), out defaultIdleImage, out defaultHoverImage);
            }
        }
    
    }
}
