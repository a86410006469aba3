// Screen-size maths against the 16:9, 1920x1080 reference: the 16:9 area, letterbox bars, render targets and UI scaler.
using UnityEngine;

public static class ScreenHelper
{
    private const float k_Aspect16_9 = 16f / 9f;
    private const float k_ReferenceWidth = 1920f;
    private const float k_ReferenceHeight = 1080f;

    public static float RatioTo1920
    {
        get { return Screen.width / k_ReferenceWidth; }
    }

    public static float RatioTo1080
    {
        get { return Screen.height / k_ReferenceHeight; }
    }

    public static float GetAspectRatio()
    {
        return (float)Screen.width / Screen.height;
    }

    public static bool IsWider16_9()
    {
        float aspect = GetAspectRatio();
        return aspect > k_Aspect16_9 && !Mathf.Approximately(aspect, k_Aspect16_9);
    }

    public static bool IsNarrower16_9()
    {
        float aspect = GetAspectRatio();
        return aspect < k_Aspect16_9 && !Mathf.Approximately(aspect, k_Aspect16_9);
    }

    /// <summary>
    /// Size in pixels of the largest 16:9 area that fits the screen.
    /// </summary>
    public static int ScaledWidth16_9()
    {
        return IsWider16_9() ? Mathf.RoundToInt(Screen.height * k_Aspect16_9) : Screen.width;
    }

    public static int ScaledHeight16_9()
    {
        return IsNarrower16_9() ? Mathf.RoundToInt(Screen.width / k_Aspect16_9) : Screen.height;
    }

    /// <summary>
    /// Offset in pixels of the 16:9 area from the screen's corner.
    /// </summary>
    public static int XOffset16_9()
    {
        return (Screen.width - ScaledWidth16_9()) / 2;
    }

    public static int YOffset16_9()
    {
        return (Screen.height - ScaledHeight16_9()) / 2;
    }

    /// <summary>
    /// Pixels on each side beyond the 16:9 area: the size of one black bar.
    /// </summary>
    public static float OverWidth16_9()
    {
        return (Screen.width - ScaledWidth16_9()) * 0.5f;
    }

    public static float OverHeight16_9()
    {
        return (Screen.height - ScaledHeight16_9()) * 0.5f;
    }

    /// <summary>
    /// A black bar's height rounded up plus one pixel, as a margin that hides edges.
    /// </summary>
    public static float FudgedBlackBarHeight()
    {
        return Mathf.Ceil(OverHeight16_9()) + 1f;
    }

    /// <summary>
    /// Render-target size: the 16:9 width, and the full screen height, so that on a narrower
    /// screen the scene is rendered under the black bars too.
    /// </summary>
    public static int TargetWidth16_9()
    {
        return ScaledWidth16_9();
    }

    public static int TargetHeight16_9()
    {
        return Screen.height;
    }

    /// <summary>
    /// Canvas-scaler reference resolution: 1920x1080, extended along the axis where the screen is
    /// larger than 16:9.
    /// </summary>
    public static float UIScalerWidth()
    {
        return IsWider16_9() ? k_ReferenceHeight * GetAspectRatio() : k_ReferenceWidth;
    }

    public static float UIScalerHeight()
    {
        return IsNarrower16_9() ? k_ReferenceWidth / GetAspectRatio() : k_ReferenceHeight;
    }
}
