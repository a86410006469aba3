/*
 * Turns outline settings parsed from script data into TextMeshPro styling. Any given controller is
 * reset first; then a lone outline of size 1, or any list when no controller exists, goes onto the
 * text's own outline, while otherwise the controller gets one slot per outline and the whole list.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using System;
using RenpyParser;

[Serializable]
public class RenpyOutlineData
{
    public float size;
    public Color color;
    public float offsetX;
    public float offsetY;

    /// <summary>
    /// Expects size, a colour string, then x and y offsets at indices 0 to 3; the three numbers
    /// must already be boxed floats or their casts throw.
    /// </summary>
    public RenpyOutlineData(Array data)
    {
        //using the ToString method to avoid the 'InvalidCastException'.
        size = (float)data.GetValue(0);
        ColorUtility.TryParseHtmlString(data.GetValue(1).ToString(),out color);
        offsetX = (float)data.GetValue(2);
        offsetY = (float)data.GetValue(3);
    }
}

[Serializable]
public class RenpyOutlines
{
    public List<RenpyOutlineData> outlines;

    public RenpyOutlines()
    {
        outlines = new List<RenpyOutlineData>();
    }

    public void CreateOutlines(TextMeshProUGUI text, RenpyOutlinesUI outlineController)
    {
        if(outlineController != null)
            outlineController.ResetStructure();

        if (outlines!=null && outlines.Count>0)
        {
            // Without a controller only the first outline is applied, even when several are
            // listed.
            if(outlineController == null || (outlines.Count == 1 && outlines[0].size == 1))
            {
                ApplySingleOutline(outlines[0], text);
            }
            else
            {
                for (int i = outlines.Count - 1; i >= 0; i--)
                {
                    outlineController.AddNewOutline();
                }

                outlineController.SetOutlines(this);
            }
        }
    }

    public void ApplySingleOutline(RenpyOutlineData outline, TextMeshProUGUI text)
    {
        // Script sizes are scaled by a tenth for TextMeshPro's width, so size 1 becomes 0.1.
        float size = outline.size / 10;
        
        text.outlineColor = outline.color;
        text.outlineWidth = size;
        text.havePropertiesChanged = true;
        text.UpdateFontAsset();
    }
}
