// Stand-in for the Unity engine (not the real engine): textures as pixel buffers (PNG in and out), render textures and sprites as plain data.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9 }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    // Pixels are stored bottom row first, as Unity does; a buffer is made on first use.
    public class Texture2D : Texture
    {
        Color32[] m_Pixels;
        static Texture2D s_Black;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        public static Texture2D blackTexture
        {
            get
            {
                if (s_Black == null)
                {
                    s_Black = new Texture2D(4, 4) { name = "BlackTexture" };
                    var black = new Color32[16];
                    for (int i = 0; i < 16; i++) black[i] = new Color32(0, 0, 0, 255);
                    s_Black.SetPixels32(black);
                }
                return s_Black;
            }
        }

        Color32[] Pixels => m_Pixels ?? (m_Pixels = new Color32[width * height]);

        // Reads outside the texture give clear pixels (placeholder textures are small).
        Color32 At(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? Pixels[y * width + x] : default;

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) Pixels[y * width + x] = color;
        }

        public Color[] GetPixels() => GetPixels(0, 0, width, height);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    result[j * blockWidth + i] = At(x + i, y + j);
            return result;
        }

        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != width * height) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) Pixels[i] = colors[i];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != width * height) throw new ArgumentException("Array size must be at least width*height");
            m_Pixels = (Color32[])colors.Clone();
        }

        public bool Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_Pixels = null;
            return true;
        }

        // No GPU copy to make.
        public void Apply() { }

        // Reads from RenderTexture.active; cameras render nothing, so the area becomes opaque black.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                    SetPixel(destX + i, destY + j, Color.black);
        }

        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    Color32 c = Pixels[y * width + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BigEndian(header, 0, width); BigEndian(header, 4, height);
            header[8] = 8; header[9] = 6;
            WriteChunk(png, "IHDR", header);
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) raw.WriteTo(z);
            WriteChunk(png, "IDAT", packed.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        // PNG only: 8-bit grey, grey+alpha, RGB, RGBA or palette, not interlaced.
        public bool LoadImage(byte[] data)
        {
            try
            {
                if (data == null || data.Length < 8 || data[0] != 137 || data[1] != 80) return false;
                int w = 0, h = 0, type = 0;
                byte[] palette = null, alpha = null;
                var idat = new MemoryStream();
                for (int p = 8; p + 8 <= data.Length;)
                {
                    int len = ReadBigEndian(data, p);
                    string kind = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                    int body = p + 8;
                    if (kind == "IHDR")
                    {
                        w = ReadBigEndian(data, body); h = ReadBigEndian(data, body + 4); type = data[body + 9];
                        if (data[body + 8] != 8 || data[body + 12] != 0) return false;
                    }
                    else if (kind == "PLTE") palette = data.AsSpan(body, len).ToArray();
                    else if (kind == "tRNS") alpha = data.AsSpan(body, len).ToArray();
                    else if (kind == "IDAT") idat.Write(data, body, len);
                    else if (kind == "IEND") break;
                    p = body + len + 4;
                }
                int channels = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
                if (channels == 0 || w <= 0 || h <= 0) return false;
                idat.Position = 0;
                var raw = new MemoryStream();
                using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                byte[] bytes = raw.ToArray();
                int stride = w * channels;
                var prev = new byte[stride];
                var pixels = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    int start = y * (stride + 1);
                    var line = bytes.AsSpan(start + 1, stride).ToArray();
                    Unfilter(bytes[start], line, prev, channels);
                    for (int x = 0; x < w; x++)
                    {
                        int i = x * channels;
                        Color32 c;
                        switch (type)
                        {
                            case 0: c = new Color32(line[i], line[i], line[i], 255); break;
                            case 4: c = new Color32(line[i], line[i], line[i], line[i + 1]); break;
                            case 2: c = new Color32(line[i], line[i + 1], line[i + 2], 255); break;
                            case 6: c = new Color32(line[i], line[i + 1], line[i + 2], line[i + 3]); break;
                            default:
                                int k = line[i];
                                c = new Color32(palette[k * 3], palette[k * 3 + 1], palette[k * 3 + 2], alpha != null && k < alpha.Length ? alpha[k] : (byte)255);
                                break;
                        }
                        pixels[(h - 1 - y) * w + x] = c;
                    }
                    prev = line;
                }
                width = w; height = h; m_Pixels = pixels;
                return true;
            }
            catch (Exception e) when (e is InvalidDataException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                return false;
            }
        }

        static void Unfilter(byte filter, byte[] line, byte[] prev, int bpp)
        {
            for (int i = 0; i < line.Length; i++)
            {
                int a = i >= bpp ? line[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                int add = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? Paeth(a, b, c) : 0;
                line[i] = (byte)(line[i] + add);
            }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static void BigEndian(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 24); buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8); buffer[offset + 3] = (byte)value;
        }

        static int ReadBigEndian(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];

        static uint[] s_Crc;
        static void WriteChunk(Stream s, string kind, byte[] body)
        {
            var len = new byte[4];
            BigEndian(len, 0, body.Length);
            s.Write(len);
            byte[] typed = new byte[4 + body.Length];
            System.Text.Encoding.ASCII.GetBytes(kind, 0, 4, typed, 0);
            body.CopyTo(typed, 4);
            s.Write(typed);
            if (s_Crc == null)
            {
                s_Crc = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    s_Crc[n] = c;
                }
            }
            uint crc = 0xFFFFFFFF;
            foreach (byte b in typed) crc = s_Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var tail = new byte[4];
            BigEndian(tail, 0, (int)(crc ^ 0xFFFFFFFF));
            s.Write(tail);
        }
    }

    // A render target with no pixels: cameras render nothing into it.
    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_Pool = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            RenderTexture found = s_Pool.Find(t => t != null && t.width == width && t.height == height && t.depth == depthBuffer && t.format == format);
            if (found == null) return new RenderTexture(width, height, depthBuffer, format);
            s_Pool.Remove(found);
            return found;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !s_Pool.Contains(temp)) s_Pool.Add(temp);
        }

        public void Release() { }
        public void DiscardContents() { }
    }

    public class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect };
    }
}
