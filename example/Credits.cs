// The host's part: the credits objects of the scene "DDLCMain": the base credits, the plus credits and the pre-credits lyrics.
using TMPro;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.UI;

namespace Example
{
    public static partial class Scenes
    {
        // The timelines' length in seconds (they play nothing here but time).
        const float k_CreditsLength = 2f;

        /// <summary>
        /// Builds three objects under the canvas, none of them in the screen list: the base
        /// credits, the plus credits and the lyrics. Each is given the components and references
        /// its manager reads.
        /// </summary>
        static void BuildCredits(RectTransform canvas, RenpyMainBase main)
        {
            var credits = Wiring.Make("BaseCredits", canvas).AddComponent<BaseCreditsManager>();
            // The director's duration and renpyWaitTime both come from k_CreditsLength, so they
            // stay equal when the constant changes.
            credits.gameObject.AddComponent<PlayableDirector>().duration = k_CreditsLength;
            credits.canvas = credits.gameObject.AddComponent<Canvas>();
            credits.renpyMainBase = main;
            credits.renpyWaitTime = k_CreditsLength;
            credits.music = credits.gameObject.AddComponent<AudioSource>();
            credits.playerText = Wiring.Make("CreditsPlayer", credits.transform).AddComponent<CreditsPlayerText>();
            credits.playerText.text = Wiring.Add<TextMeshProUGUI>("CreditsPlayerText", credits.playerText.transform, 0);
            // An empty array: there are no images to swap.
            credits.images = new BaseCreditsImageSwap[0];

            var plus = Wiring.Make("PlusCredits", canvas).AddComponent<CreditsStarter>();
            plus.gameObject.AddComponent<PlayableDirector>().duration = k_CreditsLength;
            plus.renpyMainBase = main;
            // Shares the say window, so main.windowManager must already be set when this runs.
            plus.windowManager = main.windowManager;
            plus.backgroundMaterial = new Material((Shader)null);
            plus.club = Asset<Texture2D>("club");
            plus.music = plus.gameObject.AddComponent<AudioSource>();

            // The lines that "show monika_credits_text" brings in one at a time, each behind its fading overlay.
            var lyrics = Wiring.Make("Lyrics", canvas).AddComponent<PrecreditsLyrics>();
            // Each line gets one child text named Lyric1, Lyric2 and so on, with an Image child
            // named Lyric1Fade and so on. The array's length follows this list.
            string[] lines = { "The last page is turned.", "The club will meet again." };
            lyrics.lyrics = new Lyrics[lines.Length];
            for (int i = 0; i < lines.Length; i++)
            {
                var text = Wiring.Add<TextMeshProUGUI>("Lyric" + (i + 1), lyrics.transform, 0);
                text.text = lines[i];
                lyrics.lyrics[i] = text.gameObject.AddComponent<Lyrics>();
                lyrics.lyrics[i].image = Wiring.Add<Image>("Lyric" + (i + 1) + "Fade", text.transform, 0);
                lyrics.lyrics[i].image.material = new Material((Shader)null);
                lyrics.lyrics[i].timeToFullDisplay = 1f;
                // Each text is switched off only after its Lyrics component and fade image are
                // attached.
                text.gameObject.SetActive(false);
            }
        }
    }
}
