// Stand-in for the Unity engine (not the real engine): UnityEngine.ColorUtility parses and prints HTML colours.
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            // Unity also accepts colour names such as "red" without a '#'. This stub rejects every
            // string that does not start with '#'.
            if (string.IsNullOrEmpty(htmlString) || htmlString[0] != '#')
                return false;
            string hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                var wide = new System.Text.StringBuilder();
                foreach (char c in hex)
                    wide.Append(c).Append(c);
                hex = wide.ToString();
            }
            if (hex.Length != 6 && hex.Length != 8)
                return false;
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
                return false;
            if (hex.Length == 6)
                value = (value << 8) | 0xFF;
            color = new Color(((value >> 24) & 0xFF) / 255f, ((value >> 16) & 0xFF) / 255f, ((value >> 8) & 0xFF) / 255f, (value & 0xFF) / 255f);
            return true;
        }

        public static string ToHtmlStringRGB(Color color) =>
            string.Format("{0:X2}{1:X2}{2:X2}", Channel(color.r), Channel(color.g), Channel(color.b));


        private static int Channel(float f) => Mathf.RoundToInt(Mathf.Clamp01(f) * 255f);
    }
}
