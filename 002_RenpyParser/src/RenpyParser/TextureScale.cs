// Resizes a texture in place with bilinear filtering (used for save screenshots).
using UnityEngine;

public static class TextureScale
{
    public static void Bilinear(Texture2D tex, int newWidth, int newHeight)
    {
        Color[] source = tex.GetPixels();
        int width = tex.width;
        int height = tex.height;
        // Steps map the first and last target pixels onto the first and last source pixels. Width
        // 4 to 3 gives step 1.5, so x = 2 samples source x 3. A target size of 1 gets step 0 and
        // samples only the first pixel.
        float stepX = newWidth > 1 ? (width - 1f) / (newWidth - 1f) : 0f;
        float stepY = newHeight > 1 ? (height - 1f) / (newHeight - 1f) : 0f;

        var result = new Color[newWidth * newHeight];
        for (int y = 0; y < newHeight; y++)
        {
            float fy = y * stepY;
            int y0 = (int)fy;
            int y1 = Mathf.Min(y0 + 1, height - 1);
            for (int x = 0; x < newWidth; x++)
            {
                float fx = x * stepX;
                int x0 = (int)fx;
                // Clamped so that the edge sample, whose weight fx - x0 is 0, reads no further.
                int x1 = Mathf.Min(x0 + 1, width - 1);
                Color bottom = Color.Lerp(source[y0 * width + x0], source[y0 * width + x1], fx - x0);
                Color top = Color.Lerp(source[y1 * width + x0], source[y1 * width + x1], fx - x0);
                result[y * newWidth + x] = Color.Lerp(bottom, top, fy - y0);
            }
        }

        // The source pixels were read first because Resize leaves the texture's contents
        // undefined.
        tex.Resize(newWidth, newHeight);
        tex.SetPixels(result);
        tex.Apply();
    }
}
