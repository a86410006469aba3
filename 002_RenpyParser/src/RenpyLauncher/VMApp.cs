/*
 * Plays a scripted, timed console animation in a text label, then hands control to another
 * launcher app. OnAppStart chooses the script source from a static reset flag, turns on
 * post-processing and a looping buzz, and starts the Sequence coroutine. Sequence reads the script
 * line by line and appends to the label while keeping a block cursor at the end, including a typed
 * block of random glyphs with one quote hidden in it. OnAppUpdate scrolls the label and, once
 * Sequence sets the finished flag, waits for a close request and returns the next app id.
 * OnAppClose clears the label, stops the audio and turns post-processing off again.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.PostProcessing;


namespace RenpyLauncher
{
    /// <summary>
    /// Also receives pointer clicks, but a click only closes the app once the sequence has
    /// finished.
    /// </summary>
    public class VMApp : LauncherApp, IPointerClickHandler
    {
        public TextMeshProUGUI label;
        /// <summary>
        /// Set only at the very end of Sequence; until then clicks and cancel input are ignored.
        /// </summary>
        private bool m_SequenceFinished;
        public TextAsset resetDDLCLinesAsset;
        /// <summary>
        /// Script being played; each line is read once, so a new reader is created on every start.
        /// </summary>
        private StringReader m_StringReader;
        public AudioClip BuzzClip;
        public PostProcessVolume globalPostProcessVolume;
        public PostProcessLayer cameraPostProcessLayer;

        /// <summary>
        /// Character pool for the noise text; GlitchText draws from it uniformly at random.
        /// </summary>
        const string glyphs = "ÇüéâäàåçêëèïîìÄÅæÆôöòûùÿÖÜ¢£¥₧ƒáíóúñÑªº¿⌐¬½¼¡«»┤╡╢╖╕╣║╗╜╝╜╛┐└┴┬├─┼╞╟╚╔╩╦╠═╬╧╨╤╥╙╘╒╓╫╪┘┌▌▐┌αßΓπΣσµτΦΘΩδ∞φε∩≡±≥≤⌠⌡";
        const string hex = "0123456789ABCDEF";
        /// <summary>
        /// Built-in script used when not resetting. Each line is "[seconds]" followed by either a
        /// bracketed command or plain text to print, so "[0.5][RAND]" waits 0.5 s and then types
        /// the glitch block.
        /// </summary>
        const string lines = "[0.0]Initializing...\n[0.5][CONNECT]\n[1.0]Attempting to decode binary data...\n[0.5][RAND]\n[1.5][CONNECTION_LOST]";
        /// <summary>
        /// Characters between inserted line breaks in the glitch block; because each inserted break
        /// shifts the text, every line ends up holding lineLength - 1 characters (59 at the
        /// default).
        /// </summary>
        public int lineLength = 60;
        [Header("Speed Settings")]
        public int charactersPerSecond = 120;
        public float dotDelay = 0.3f;
        /// <summary>
        /// The label is trimmed from the top when it reaches this many lines.
        /// </summary>
        public int maxLines = 24;
        /// <summary>
        /// One entry is picked at random per run and embedded in the glitch block after
        /// localisation.
        /// </summary>
        private string[] quotesArray = new[]
        {
                "circular, with the focal point in the center.",
                "ventilation ducts in the basement. Also needed are airtight containers which can serve as both storage and dispensary of the ether.",
                "indicates only 80% or less of nutrients and medical supplements are needed to keep the body alive, compared to the non-amputated control.",
                "material resistant to Third Eye penetration. Electromagnetic",
                "are speculated to improve Third Eye potency by puberty. The new",
                "meditation of some sort. We do not",
                "outer and inner cylindrical shells' openings on opposite sides, such that they will rotate to create an entrance.",
                "meters in diameter, so that a 0.5-meter gap between each body will",
                "during birth, or the full trimester? The effects",
                "who don't have a Third Eye struggle to understand what current science cannot tell them. I am disregarding",
                "name implies death, but of what? Only the material self. Our mission to become free of the material self is",
                "of the Nexus extends beyond any comprehension of the material world.",
                "The only prison is our material world. The gate",
                "They speak to me. They instructed me to",
                "emotional impulse over rationality. By the",
                "of which disassociation is a symptom. Conditioning",
                "all have functional reproductive systems, then we could produce new, potent children with incredible efficiency, and sudden death would be a less",
                "tests focusing on each of these emotional responses to determine which",
                "All your base are belong to us.",
                "gradual changes to the Scripture class curriculum to incorporate",
                "By age five, children testing above the threshold will be transferred to Wing A, while all",
                "Male and infertile children can still be trained for specialized",
                "list of which rooms will need doors and windows renovated to accommodate the projected increase in",
                "nutrition? During child development,",
                "but my Third Eye shows me two of them. I can't make sense of",
                "will ascend and bring salvation to all. May the Third Eye",
                "two Guardian Angels, condemned to blindness, who seek a guiding light in their eternal prison.",
                "should seek purpose. Purpose ignites a will to live, a will to suffer for",
                "beyond the eyes of the public. Decades of favorable reputation",
                "are my children. The opportunity",
                "The key to opening a powerful channel lies in eroding the tether between",
                "have died so that those most worthy will be able to ascend.",
                "voltage is appropriate for immobilization without risking permanent damage.",
                "absolute genius and has made incredible contributions to Project Libitina, despite having no Third",
                "have given him the title 'Guardian' to reflect",
                "Emotions are the dials and switches that override rational thought and can be fine-tuned to exert a great deal of control upon",
                "At nine months each, a total of thirty-six would reach peak efficiency, with about one week per",
                "has become an increasingly scientific endeavor thanks to",
                "may actually produce tiny, but detectable, physical distortions in the area surrounding them. We might consider",
                "adulthood to receive professional training in",
                "number of specialized professions we will need to staff, such as additional nurses and reproductive",
                "Eye is open and measure any notable difference in response to danger, pain, food, and sexual stimulus.",
                "Opening the Third Eye creates a deep-brain channel which causes sentient characteristics such as consciousness and free thought to",
                "Love for us, the collective, triumphs over love for the individual. So a degree of sacrifice",
                "is far stronger during collective sessions, which makes me believe the Nexus will have incredible",
                "Is the increased potency from proximity to others a temporary effect, or does it have a lasting impact on the strength of their Third Eye?",
                "I lied. It's actually hot.",
                "children are generally obedient, but with the introduction of more unpleasant activities we should consider",
                "sourcing our medication. If they are also able to supply",
                "can only assume that even obstacles or failures are all a part of the great plan, even if beyond my comprehension.",
                "an Angel in mortal skin. She will walk the path to Ascension, and we will follow.",
                "The observable changes in physical appearance, however small, already prove this to be more than the usual spiritual nonsense.",
                "like dogs, genetically molded by humans and unconditionally loyal in exchange for food and shelter.",
                "distanced from the religion which the Academy was once known to practice. Religion requires faith; this is undeniable truth.",
                "insisted on upgrading the computer systems, going on about backups and protecting data. Nobody touches my personal \"data\".",
                "54,42,15         2:14"
            };

        /// <summary>
        /// m_Close requests a close; m_Closed makes sure the target app id is returned only once,
        /// after which OnAppUpdate returns None.
        /// </summary>
        bool m_Close;
        bool m_Closed;
        /// <summary>
        /// Copied from the static launcher flag at start; it selects the script asset, suppresses
        /// the unlock trigger and makes the app close on its own into the reset launch path.
        /// </summary>
        bool m_ResetDDLC;

        public void Awake()
        {
        }

        public override void OnAppStart()
        {
            m_SequenceFinished = false;

            // The static flag is cleared straight after reading it, so the reset request is used
            // by this one start only.
            m_ResetDDLC = LauncherMain.VMAppResetDDLC;
            LauncherMain.VMAppResetDDLC = false;

            if (m_ResetDDLC)
            {
                m_StringReader = new StringReader(resetDDLCLinesAsset.text);
            }
            else
            {
                m_StringReader = new StringReader(lines);
            }

            // Postprocessing
            cameraPostProcessLayer.enabled = true;
            globalPostProcessVolume.enabled = true;
            // The bloom and blur overrides go to the volume's shared profile, so they stay in it
            // after close; OnAppClose only disables the layer and the volume.
            Bloom bloomLayer = globalPostProcessVolume.sharedProfile.GetSetting<Bloom>();
            bloomLayer.enabled.Override(true);
            bloomLayer.intensity.Override(4.0f);
            bloomLayer.threshold.Override(0.65f);
            bloomLayer.diffusion.Override(4.0f);
            bloomLayer.fastMode.Override(true);
            globalPostProcessVolume.sharedProfile.GetSetting<Blur>().enabled.Override(false);

            // The loop keeps playing until OnAppClose, or until the end of Sequence in reset mode.
            LauncherMain.soundSource.PlayGUILoop(BuzzClip, 0.5f);


            // Both close flags are reset here because the app object is reused across starts.
            m_Close = false;
            m_Closed = false;
            StartCoroutine(Sequence());
        }

        /// <summary>
        /// Builds a string of exactly textLength characters, each either a random glyph or a space.
        /// </summary>
        public string GlitchText(int textLength)
        {
            string returnText = "";

            for (int i = 0; i < textLength; i++)
            {
                // Random.Range with ints excludes the upper bound, so 0..9 is drawn and values
                // 5..9 give a glyph: roughly half glyphs, half spaces.
                if (Random.Range(0, 10) > 4)
                {
                    returnText += glyphs[Random.Range(0, glyphs.Length)];
                }
                else
                {
                    returnText += " ";
                }
            }

            return returnText;
        }

        IEnumerator Sequence()
        {
            if (!m_ResetDDLC)
            {
                UnlockSystem.Instance.Trigger("testvm_open", null);
            }

            // The quote is chosen and localised before the noise is sized, because its length is
            // subtracted from the total.
            string quoteToTest = quotesArray[Random.Range(0, quotesArray.Length)];

            quoteToTest = Renpy.Text.GetLocalisedString(quoteToTest, RenpyParser.LocalisedStringPostProcessing.None);

            // Total block length is 600 to 1119 characters; the noise fills whatever the quote
            // does not.
            int textLength = Random.Range(600, 1120);

            string baseGlitchString = GlitchText(textLength - quoteToTest.Length);
            // The insert point is drawn from 5 to length - 6, so at least five noise characters
            // stay before the quote and six after it.
            int indexPoint = Random.Range(5, baseGlitchString.Length - 5);
            string baseString = baseGlitchString.Insert(indexPoint, quoteToTest);

            // Each Insert makes the string one character longer while i still advances by
            // lineLength, so a break lands at 0, 60, 120 and so on in the growing string, leaving
            // 59 characters per line.
            for (int i = 0; i < baseString.Length; i += lineLength)
            {
                if (i < baseString.Length - 1)
                {
                    baseString = baseString.Insert(i, "\n");
                }
            }

            // Between 10 and 19 pause points are drawn, each lasting 0.3 to 1.5 s (a draw of 0.5
            // gives 0.5 * 1.2 + 0.3 = 0.9 s).
            int glitchCount = Random.Range(10, 20);
            int[] glitchIndexes = new int[glitchCount];
            float[] glitchPauses = new float[glitchCount];
            for (int i = 0; i < glitchCount; i++)
            {
                int idx = Random.Range(5, baseGlitchString.Length - 5);
                float pause = Random.Range(0f, 1f) * 1.2f + 0.3f;

                glitchIndexes[i] = idx;
                glitchPauses[i] = pause;
            }

            // Sorting lets the typing loop consume pause points in order with one moving index.
            System.Array.Sort(glitchIndexes);

            label.text = "";

            // Drawn once per run, so every [CONNECT] line prints the same number of dots, from 2
            // to 7.
            int dotCount = Random.Range(2, 8);

            string line;
            while ((line = m_StringReader.ReadLine()) != null)
            {
                // The delay is the text between the first character and the first ']':
                // "[1.5][CONNECTION_LOST]" yields 1.5. Invariant culture makes "0.5" parse the
                // same under every locale, and a failed parse leaves numVal at 0.
                bool parsed = double.TryParse(line.Substring(1, line.IndexOf(']') - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double numVal);
                // What remains after the first ']' is either a command tag or the text to print.
                line = line.Substring(line.IndexOf(']') + 1);

                int pauseState = line.IndexOf("[CONNECT]");
                int randomState = line.IndexOf("[RAND]");
                int connLostState = line.IndexOf("[CONNECTION_LOST");
                int restoreProgState = line.IndexOf("[RESTORE_ENVIRONMENT]");
                int restoreEntityState = line.IndexOf("[RESTORE_ENTITIES]");
                // Commands are checked in this order and the first match wins; a line that matches
                // none and is not blank is printed as localised text.
                if (pauseState >= 0)
                {
                    yield return new WaitForSeconds((float)numVal);

                    // Every append first strips the trailing cursor and then adds a new one, so
                    // the label ends in exactly one cursor at all times.
                    label.text = label.text.TrimEnd('█');
                    label.text += $"{Renpy.Text.GetLocalisedString("Connecting", RenpyParser.LocalisedStringPostProcessing.None)}█";

                    // Each dot is shown for dotDelay seconds with the cursor after it.
                    for (int i = 0; i < dotCount; i++)
                    {
                        label.text = label.text.TrimEnd('█');
                        label.text += $".█";
                        yield return new WaitForSeconds(dotDelay);
                    }

                    label.text = label.text.TrimEnd('█');
                    label.text += $" {Renpy.Text.GetLocalisedString("Connected", RenpyParser.LocalisedStringPostProcessing.None)}\n█";
                }
                else if(restoreProgState >= 0)
                {
                    yield return new WaitForSeconds((float)numVal);

                    // Prints 33 fake entries, each followed by a random delay.
                    for (int entryIndex = 0; entryIndex < 33; entryIndex++)
                    {
                        label.text = label.text.TrimEnd('█');

                        // The base delay is 0.025 to 0.1 s; about 1 in 20 entries gets 0.2 s more,
                        // and otherwise about 1 in 10 gets 0.1 s more, which gives the output an
                        // uneven rhythm.
                        float decayTime = Random.Range(0.025f, 0.1f);
                        if(Random.Range(0, 20) == 0)
                        {
                            decayTime += 0.2f;
                        }
                        else if (Random.Range(0, 10) == 0)
                        {
                            decayTime += 0.1f;
                        }

                        string str1 = "";
                        for (int i = 0; i < 16; i++)
                        {
                            str1 += hex[Random.Range(0, hex.Length)];
                        }
                        string str2 = "/";
                        for (int i = 0; i < 16; i++)
                        {
                            str2 += hex[Random.Range(0, hex.Length)];
                        }
                        // The digit draw is limited to 0..9 of the hex table, so this part is
                        // always decimal.
                        string fileStr = "/00000";
                        for(int i = 0; i < 3; i++)
                        {
                            fileStr += hex[Random.Range(0, 10)];
                        }

                        label.text += $"ENVIRONMENT_ENTRIES[{str1}{str2}{fileStr}]\n█";
                        yield return new WaitForSeconds(decayTime);
                    }
                }
                else if(restoreEntityState >= 0)
                {
                    yield return new WaitForSeconds((float)numVal);

                    // Four entries, each shown for 1.5 to 3 s.
                    for (int entityIndex = 0; entityIndex < 4; entityIndex++)
                    {
                        label.text = label.text.TrimEnd('█');

                        float decayTime = Random.Range(1.5f, 3f);

                        // Only the last of the four entries gets the non-NONE permission string.
                        string perms = (entityIndex == 3) ? "MONITOR_KERNEL_ACCESS" : "NONE";

                        string str1 = "";
                        for (int i = 0; i < 16; i++)
                        {
                            str1 += hex[Random.Range(0, hex.Length)];
                        }

                        label.text += $"ENTITY[{str1}, '{perms}']\n█";
                        yield return new WaitForSeconds(decayTime);
                    }
                }
                else if (randomState >= 0)
                {
                    // Seconds per character at the configured speed; 120 characters per second
                    // gives about 0.0083 s.
                    float charactersEvery = 1.0f / charactersPerSecond;

                    yield return new WaitForSeconds((float)numVal);

                    int glitchIndex = 0;
                    // Budget of characters to type before yielding a frame, taken from the last
                    // frame time: at 60 fps, 0.0167 / 0.0083 gives 2. When it comes out as 0, the
                    // budget drops below 1 after one character, so the loop yields after every
                    // character.
                    int blurAndAmpState = (int)(Time.deltaTime / charactersEvery);

                    for (int j = 0; j < baseString.Length; j++)
                    {
                        label.text = label.text.TrimEnd('█');
                        label.text += $"{baseString.Substring(j, 1)}█";
                        blurAndAmpState--;

                        // Pause points are compared with the character position in the fully built
                        // string, including the inserted line breaks.
                        if (glitchIndex < glitchCount && glitchIndexes[glitchIndex] == j)
                        {
                            yield return new WaitForSeconds(glitchPauses[glitchIndex]);
                            glitchIndex++;
                            // Several pause points can fall on the same position; they are skipped
                            // so that position pauses only once.
                            while (glitchIndex < glitchCount && glitchIndexes[glitchIndex] == j)
                            {
                                glitchIndex++;
                            }
                            // After a timed pause the frame budget is not checked, because that
                            // wait already gave up the frame.
                            continue;
                        }

                        // When the budget runs out the loop waits one frame and refills the budget
                        // from the new frame time.
                        if (blurAndAmpState <= 0)
                        {
                            yield return null;
                            blurAndAmpState = (int)(Time.deltaTime / charactersEvery);
                        }
                    }
                }
                else if (connLostState >= 0)
                {
                    yield return new WaitForSeconds((float)numVal);
                    label.text = label.text.TrimEnd('█');
                    label.text += $"\n\n{Renpy.Text.GetLocalisedString("Connection lost", RenpyParser.LocalisedStringPostProcessing.None)}█";
                }
                else if(line.Trim().Length > 0)
                {
                    // A zero or unparsed delay prints plain text at once instead of waiting a
                    // frame.
                    if(numVal > 0d)
                    {
                        yield return new WaitForSeconds((float)numVal);
                    }
                    label.text = label.text.TrimEnd('█');
                    label.text += $"{Renpy.Text.GetLocalisedString(line, RenpyParser.LocalisedStringPostProcessing.None)}\n█";
                }
            }

            // In reset mode the screen is cleared and the buzz stopped, then there is a 2.5 s
            // pause before the sequence counts as finished.
            if (m_ResetDDLC)
            {
                label.text = "";
                LauncherMain.soundSource.StopLoopingAudio();
                yield return new WaitForSeconds(2.5f);
            }

            m_SequenceFinished = true;
            yield return null;
        }

        public override LauncherAppId OnAppUpdate()
        {
            // Once closed, the app keeps returning None so the switch to the next app is requested
            // only once.
            if (m_Closed)
            {
                return LauncherAppId.None;
            }

            if (m_SequenceFinished)
            {
                // In reset mode the app closes by itself as soon as the sequence finishes;
                // otherwise it waits for cancel input or a click.
                if (m_ResetDDLC || Renpy.Input.CancelInputDetected)
                {
                    m_Close = true;
                }
            }

            if (m_Close)
            {
                m_Closed = true;
                // Sets the launch parameters for the reset path before returning its app id; a
                // normal close returns to side stories.
                if (m_ResetDDLC)
                {
                    LauncherParameters.StartLabel = "renpymain";
                    LauncherParameters.QuickMenu = false;
                    LauncherParameters.IsSideStory = false;
                    LauncherParameters.ResetDDLC = true;
                    return LauncherAppId.DokiDoki;
                }
                return LauncherAppId.SideStories;
            }

            // Removes at most one line from the top per update, so output added faster than one
            // line a frame shrinks back over the following frames. With maxLines 24, trimming
            // starts once the text splits into more than 23 parts.
            if (label.text.Split('\n').Length > maxLines - 1)
            {
                label.text = label.text.Substring(label.text.IndexOf('\n') + 1);
            }


            return LauncherAppId.None;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Clicks during the sequence are ignored; this only raises a request, which
            // OnAppUpdate acts on in its next call.
            if (m_SequenceFinished)
            {
                m_Close = true;
            }
        }

        public override bool SupportsMiniPlayer() { return false; }

        /// <summary>
        /// Undoes the label text, audio loop and post-processing enable done in OnAppStart.
        /// </summary>
        public override void OnAppClose()
        {
            label.text = "";
            LauncherMain.soundSource.StopLoopingAudio();
            cameraPostProcessLayer.enabled = false;
            globalPostProcessVolume.enabled = false;
        }
    }
}
