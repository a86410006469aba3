// Stand-in for the Unity engine (not the real engine): Application, Screen, QualitySettings and Cursor as plain process state.
using System;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    // Unity's SystemLanguage list plus SpanishLatinAmerica (the project's engine build extends it).
    public enum ExtendedSystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese,
        Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian,
        Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish,
        Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown, SpanishLatinAmerica,
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13,
        LinuxEditor = 16, WebGLPlayer = 17, PS4 = 25, XboxOne = 27, tvOS = 31, Switch = 32,
    }

    public static class Application
    {
        public delegate void LowMemoryCallback();
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static event LowMemoryCallback lowMemory;

        // The desktop player the game ships for.
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        /// <summary>
        /// Always true here; in the editor Unity gives false outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        /// <summary>
        /// Always true here; Unity reports whether the player has focus.
        /// </summary>
        public static bool isFocused => true;
        /// <summary>
        /// Fixed here; Unity returns the version set in the player settings.
        /// </summary>
        public static string version => "1.0";
        public static int targetFrameRate { get; set; } = -1;
        public static string dataPath => EngineHost.AssetsRoot;
        public static string streamingAssetsPath => EngineHost.AssetsRoot;

        // A folder under the system temp dir, or env GAME_DATA.
        public static string persistentDataPath
        {
            get
            {
                string p = Environment.GetEnvironmentVariable("GAME_DATA") ?? Path.Combine(Path.GetTempPath(), "game-data");
                Directory.CreateDirectory(p);
                return p;
            }
        }

        public static ExtendedSystemLanguage systemLanguage
        {
            get
            {
                CultureInfo c = CultureInfo.CurrentUICulture;
                switch (c.TwoLetterISOLanguageName)
                {
                    case "zh": return c.Name.Contains("Hant") || c.Name.EndsWith("TW") || c.Name.EndsWith("HK") ? ExtendedSystemLanguage.ChineseTraditional : ExtendedSystemLanguage.ChineseSimplified;
                    case "es": return c.Name == "es" || c.Name == "es-ES" ? ExtendedSystemLanguage.Spanish : ExtendedSystemLanguage.SpanishLatinAmerica;
                    case "iv": return ExtendedSystemLanguage.English;
                }
                foreach (ExtendedSystemLanguage l in Enum.GetValues(typeof(ExtendedSystemLanguage)))
                    if (l.ToString() == c.Parent.EnglishName || l.ToString() == c.EnglishName) return l;
                return ExtendedSystemLanguage.Unknown;
            }
        }

        // Asks the wantsToQuit handlers; unless one refuses, raises quitting (the host ends the program on it).
        public static void Quit()
        {
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                    if (!f()) return;
            quitting?.Invoke();
        }

        internal static void RaiseLowMemory() => lowMemory?.Invoke();

        internal static void Reset() { wantsToQuit = null; quitting = null; lowMemory = null; }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct Resolution
    {
        public int width;
        public int height;
        public int refreshRate;
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public static class Screen
    {
        static int s_Width, s_Height;
        public static int width => s_Width;
        public static int height => s_Height;
        public static FullScreenMode fullScreenMode { get; set; }
        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }
        /// <summary>
        /// The size is the window's and the refresh rate is fixed at 60; in windowed mode Unity
        /// reports the desktop resolution instead.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = s_Width, height = s_Height, refreshRate = 60 };
        /// <summary>
        /// Four fixed modes, rebuilt on each read; Unity lists the modes the display supports.
        /// </summary>
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRate = 60 }, new Resolution { width = 1600, height = 900, refreshRate = 60 },
            new Resolution { width = 1920, height = 1080, refreshRate = 60 }, new Resolution { width = 2560, height = 1440, refreshRate = 60 },
        };

        // Also the host's way to set the window size.
        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        public static void SetResolution(int width, int height, FullScreenMode mode)
        {
            // Takes effect at once; Unity applies a resolution switch only when the current frame
            // ends.
            s_Width = width;
            s_Height = height;
            fullScreenMode = mode;
        }

        static Screen() => Reset();
        internal static void Reset() => SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
