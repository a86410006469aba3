/*
 * Reveals a line of TextMeshPro text a few characters at a time by raising the component's maximum
 * visible character count from a coroutine run through CoroutineManager. StartText resets state
 * and starts SetText, which walks the string, leaves rich-text tags out of the visible count,
 * switches speed inside a chosen index range, and pauses at listed indices for time or input. When
 * the walk ends it can wait AutoForwardTime, then raises lineComplete, which Update turns into
 * canProceed on the next frame. A click or submit during typing calls ShowTextImmediately. Save
 * and Load store the last line, so an identical StartText after loading shows it at once. Start
 * must run before other calls, since it creates the builder and the reusable wait objects.
 */
using UnityPS;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
using System.Runtime.Serialization;
using System.IO;

namespace TextTypewriterEffect {
    public class TextTypewriterEffect : MonoBehaviour
    {
        /// <summary>
        /// Set through SetSubmitActionDelegate; returning true counts as a dismiss input alongside
        /// a left mouse release.
        /// </summary>
        public delegate bool SubmitInputDetected();

        private bool m_CanProceed = false;
        /// <summary>
        /// Also requires the builder to exist and hold at least one character, so it reads false
        /// before Start and after ClearText even if m_CanProceed is still true.
        /// </summary>
        public bool canProceed
        {
            get
            {
                return m_CanProceed && m_DisplayedText != null && m_DisplayedText.Length > 0;
            }
        }

        /// <summary>
        /// One-shot flag set when a line finishes or is shown whole; Update clears it on the next
        /// frame and sets m_CanProceed, so polling it directly may miss it.
        /// </summary>
        public bool lineComplete;

        /// <summary>
        /// Handle of the running SetText or SetWait coroutine; InvalidCoroutineID means none is
        /// running, and both coroutines reset it when they finish.
        /// </summary>
        private CoroutineID coroutineId = CoroutineID.InvalidCoroutineID;

        private float WaitInterval = 0.1f;
        /// <summary>
        /// Counts only characters outside rich-text tags, so it matches what maxVisibleCharacters
        /// reveals; "&lt;b&gt;Hi&lt;/b&gt;" ends at 2.
        /// </summary>
        private int m_DisplayedTextCharacterCount;
        public int DisplayedTextCharacterCount
        {
            get { return m_DisplayedTextCharacterCount; }
        }

        /// <summary>
        /// Last index SetText has processed; -1 means before the first, since SetText
        /// pre-increments it.
        /// </summary>
        private int m_CharIndex = -1;
        private string m_FullText = "";
        public string GetFullText()
        {
            return m_FullText;
        }

        private StringBuilder m_DisplayedText;
        public StringBuilder DisplayedText
        {
            get { return m_DisplayedText; }
        }

        /// <summary>
        /// Line restored by Load; the next StartText compares against it and then clears it, so the
        /// match is used at most once.
        /// </summary>
        private string serialisedText;

        public TextMeshProUGUI text;
        public int CPS;

        public int DefaultCharactersPerSecond { get; set; }

        public float AutoForwardTime { get; set; }
        public bool DismissEnabled { get; set; }

        /// <summary>
        /// Any positive time enables the final hold; zero or negative skips it.
        /// </summary>
        private bool IsAutoForward { get { return AutoForwardTime > float.Epsilon; } }

        /// <summary>
        /// Set while a pause is active; UserClicked returns false then, so a click cannot skip the
        /// whole line, and the input-aware waits poll UserClickedInternal themselves.
        /// </summary>
        private bool m_Waiting;

        /// <summary>
        /// Speed used from m_CharactersPerSecondStartIndex until m_CharactersPerSecondEndIndex,
        /// where SetText switches back to the default.
        /// </summary>
        private int m_LineCharactersPerSecond;
        private int m_CharactersPerSecondStartIndex;
        private int m_CharactersPerSecondEndIndex;
        /// <summary>
        /// Characters before this index are revealed without yielding, so the opening part of a
        /// line appears at once.
        /// </summary>
        private int m_ImmediateUntilIndex;
        /// <summary>
        /// Item1 is a character index and Item2 a wait in seconds; zero or less waits for input
        /// only. SetText iterates it on every step.
        /// </summary>
        private List<Tuple<int, float>> m_WaitIndicesAndTimes;

        public void SetSubmitActionDelegate(SubmitInputDetected submitDelegate)
        {
            m_SubmitDelegate = submitDelegate;
        }

        /// <summary>
        /// Without an assigned component it looks for one on the same object; if none exists it
        /// logs and returns early, leaving DefaultCharactersPerSecond unset.
        /// </summary>
        void Start()
        {
            m_ReusableWaitTimePause = new WaitForSecondsAndPause(1f);
            m_ReusableWaitTimeInputPause = new WaitForSecondsOrInputAndPause(1f, UserClickedInternal);
            m_ReusableInputPause = new WaitForInputAndPause(UserClickedInternal);
            m_DisplayedText = new StringBuilder();

            if (text == null)
            {
                text = GetComponent<TextMeshProUGUI>();
            }
            if (text == null)
            {
                Debug.LogError("This object does not contain text component!");
                return;
            }
            text.SetText(m_DisplayedText);

            DefaultCharactersPerSecond = CPS;
        }

        public void StartText(string newText, int cps, int cpsStartIndex, int cpsEndIndex, int immediateUntil, List<Tuple<int, float>> waitIndicesAndTimes, float autoForwardTime)
        {
            // Empty or null text becomes three spaces, so the coroutine has characters to type and
            // canProceed later sees a non-empty builder.
            if (newText == null || newText == "")
            {
                newText = "   ";
            }
            m_DisplayedText.Clear();
            AutoForwardTime = autoForwardTime;

            m_LineCharactersPerSecond = cps;
            m_CharactersPerSecondStartIndex = cpsStartIndex;
            m_CharactersPerSecondEndIndex = cpsEndIndex;

            m_ImmediateUntilIndex = immediateUntil;

            m_WaitIndicesAndTimes = waitIndicesAndTimes;

            //Test if text is the same as whats in the save file, if it is, set pos to that and do nothing else
            if (newText == serialisedText)
            {
                m_FullText = newText;
                m_DisplayedText.Append(newText);
                text.SetText(m_DisplayedText);
                lineComplete = true;
            }
            else
            {
                // Reset to -1 so the new SetText starts at index 0.
                m_CharIndex = -1;
                StopTextCoroutine();

                lineComplete = false;
                m_CanProceed = false;
                m_Waiting = false;
                m_DisplayedText.Clear();
                text.SetText(m_DisplayedText);
                m_FullText = newText;

                coroutineId = CoroutineManager.StartCoroutine(SetText, CoroutineFlags.NoFlags);
            }

            // Cleared in both branches, so only the first StartText after Load can take the fast
            // path.
            serialisedText = null;
        }

        public void SetNewAutoForwardTime(float newTime)
        {
            AutoForwardTime = newTime;
            // Acts only when the running coroutine has reached the last character or beyond; for
            // "Hello" that means m_CharIndex of 4 or more. The typing coroutine is then replaced
            // by SetWait, so the new time counts from now.
            if (coroutineId != CoroutineID.InvalidCoroutineID && m_CharIndex >= m_FullText.Length - 1)
            {
                CoroutineManager.StopCoroutine(coroutineId);
                CoroutineManager.UnregisterCoroutine(coroutineId);

                coroutineId = CoroutineManager.StartCoroutine(SetWait, CoroutineFlags.NoFlags);
            }
        }

        /// <summary>
        /// Waits the auto-forward time with m_Waiting set, then marks the line complete and frees
        /// its handle, as SetText does at its end.
        /// </summary>
        private IEnumerator SetWait(CoroutineID id)
        {
            if (IsAutoForward)
            {
                m_Waiting = true;
                m_ReusableWaitTimePause.waitTime = AutoForwardTime;
                yield return m_ReusableWaitTimePause;
                m_Waiting = false;
            }
            lineComplete = true;
            CoroutineManager.UnregisterCoroutine(id);
            coroutineId = CoroutineID.InvalidCoroutineID;
        }

        public void StartText(string newText, int immediateUntil, List<Tuple<int, float>> waitIndicesAndTimes, float autoForwardTime, int cps)
        {
            // A cps of zero or less falls back to the default. SetText checks the end index first,
            // so for "Hi" index 0 uses cps and index 1 switches back to the default. For null text
            // the end index is -1, which never matches, so the padded line types at cps
            // throughout.
            StartText(newText, cps > 0 ? cps : DefaultCharactersPerSecond, 0, (newText ?? "").Length - 1, immediateUntil, waitIndicesAndTimes, autoForwardTime);
        }

        /// <summary>
        /// maxVisibleCharacters is set to the raw length, which includes tag characters, so every
        /// visible character is shown.
        /// </summary>
        public void SetTextImmediate(string newText)
        {
            StopTextCoroutine();
            m_DisplayedText.Clear();
            m_DisplayedText.Append(newText);
            text.SetText(m_DisplayedText);
            m_FullText = newText;
            m_DisplayedTextCharacterCount = newText.Length;
            text.maxVisibleCharacters = m_DisplayedTextCharacterCount;
            lineComplete = true;
            serialisedText = null;
        }

        public void ClearText()
        {
            SetTextImmediate("");
        }

        public bool UserClicked()
        {
            return !m_Waiting && UserClickedInternal();
        }

        private bool UserClickedInternal()
        {
            // Needs the game unpaused and DismissEnabled, then either a true result from the
            // submit delegate or a left mouse release not over a UI object.
            return !PauseManager.IsPaused
                && DismissEnabled
                && ((m_SubmitDelegate != null && m_SubmitDelegate.Invoke()) || (Input.GetMouseButtonUp(0) && !EventSystem.current.IsPointerOverGameObject()));
        }

        public void TextSpeedChanged(Slider s)
        {

        }

        void UpdateWaitInterval(int cps)
        {
            // Gives 1/cps seconds: 20 cps gives 50/1000 = 0.05 s. Expects cps above zero.
            float f = 1000 / (float)cps;
            WaitInterval = f / 1000f;
        }

        void Update()
        {
            // Runs once per completion because lineComplete is cleared here.
            if (lineComplete)
            {
                m_CanProceed = true;
                lineComplete = false;
            }

            if (UserClicked())
            {
                ShowTextImmediately();
            }
        }

        IEnumerator SetText(CoroutineID id)
        {
            float gap = 0;

            // The full string is laid out once up front; characters appear only as
            // maxVisibleCharacters rises, while m_DisplayedText is appended in parallel.
            text.SetText(m_FullText);
            text.ForceMeshUpdate();
            text.mesh.MarkDynamic();

            m_DisplayedTextCharacterCount = 0;

            UpdateTypewriterTextVertColors(text, text.textInfo, m_DisplayedTextCharacterCount, m_ScratchColorBuffer);

            bool inMarkup = false;
            UpdateWaitInterval(DefaultCharactersPerSecond);

            do
            {
                m_CharIndex++;
                if (m_CharIndex < m_FullText.Length)
                {
                    // End is checked before start, so when both equal the same index the line
                    // speed wins.
                    if (m_CharIndex == m_CharactersPerSecondEndIndex)
                    {
                        UpdateWaitInterval(DefaultCharactersPerSecond);
                    }

                    if (m_CharIndex == m_CharactersPerSecondStartIndex)
                    {
                        UpdateWaitInterval(m_LineCharactersPerSecond);
                    }

                    char c = m_FullText[m_CharIndex];

                    // Text from '<' through '>' is appended but not counted, and no yield happens
                    // before the closing '>', so a tag appears in a single step.
                    if (c == '<')
                    {
                        inMarkup = true;
                    }

                    if (!inMarkup)
                    {
                        ++m_DisplayedTextCharacterCount;
                    }

                    if (inMarkup)
                    {
                        if (c == '>')
                        {
                            inMarkup = false;
                        }
                    }

                    m_DisplayedText.Append(m_FullText[m_CharIndex]);

                    UpdateTypewriterTextVertColors(text, text.textInfo, m_DisplayedTextCharacterCount, m_ScratchColorBuffer);

                    // Yields only once the accumulated interval exceeds the frame time, so fast
                    // speeds reveal several characters per frame. At 60 fps (0.0167 s) and 200 cps
                    // (0.005 s), four characters add up to 0.02 s before one wait of a single
                    // interval.
                    gap += WaitInterval;
                    if (gap > Time.deltaTime)
                    {
                        gap = 0;
                        if (!inMarkup && m_CharIndex >= m_ImmediateUntilIndex)
                        {
                            m_ReusableWaitTimePause.waitTime = WaitInterval;
                            yield return m_ReusableWaitTimePause;
                        }
                    }
                }

                // Checked on every step, including the two after the last character, so a wait at
                // index Length or Length+1 runs after the text is fully shown.
                foreach (Tuple<int, float> item in m_WaitIndicesAndTimes)
                {
                    if (item.Item1 == m_CharIndex)
                    {
                        m_Waiting = true;
                        if (item.Item2 > 0)
                        {
                            m_ReusableWaitTimeInputPause.waitTime = item.Item2;
                            yield return m_ReusableWaitTimeInputPause;
                        }
                        else
                        {
                            yield return m_ReusableInputPause;
                        }
                        m_Waiting = false;
                    }
                }
            } while (m_CharIndex <= m_FullText.Length);

            // Unlike SetWait, m_Waiting is not set here, so a click during this hold calls
            // ShowTextImmediately and completes the line.
            if (IsAutoForward)
            {
                m_ReusableWaitTimePause.waitTime = AutoForwardTime;
                yield return m_ReusableWaitTimePause;
            }
            lineComplete = true;
            CoroutineManager.UnregisterCoroutine(id);
            coroutineId = CoroutineID.InvalidCoroutineID;
        }
        /// <summary>
        /// Does nothing while the object is inactive or the component is disabled, so a hidden text
        /// keeps its old count.
        /// </summary>
        public static void UpdateTypewriterTextVertColors(TextMeshProUGUI text, TMP_TextInfo textInfo, int displayedTextCharacterCount, List<Color32> scratchVertexColors)
        {
            if (!text.isActiveAndEnabled)
            {
                return;
            }
            text.maxVisibleCharacters = displayedTextCharacterCount;
        }

        public void ShowTextImmediately()
        {
            StopTextCoroutine();
            m_CharIndex = -1;

            m_DisplayedText.Clear();
            m_DisplayedText.Append(m_FullText);
            text.SetText(m_DisplayedText);
            // TMP's parsed characterCount excludes tags, matching the count SetText keeps.
            m_DisplayedTextCharacterCount = text.textInfo.characterCount;
            lineComplete = true;

            UpdateTypewriterTextVertColors(text, text.textInfo, m_DisplayedTextCharacterCount, m_ScratchColorBuffer);
        }

        void OnDisable()
        {
            // Cancels Invoke calls scheduled on this behaviour; the CoroutineManager coroutine is
            // not touched here.
            CancelInvoke();
        }

        void StopTextCoroutine()
        {
            // Clears m_Waiting so clicks count again after a pause is cut short.
            if (coroutineId != CoroutineID.InvalidCoroutineID)
            {
                CoroutineManager.StopCoroutine(coroutineId);
                coroutineId = CoroutineID.InvalidCoroutineID;
                m_Waiting = false;
            }
        }

        //saving

        public void Save(Stream stream, IFormatter formatter)
        {
            // Stores only the full line, not how far typing got.
            formatter.Serialize(stream, m_FullText); //save last text
        }
        public void Load(Stream stream, IFormatter formatter)
        {
            StopTextCoroutine();
            // Kept in serialisedText so that a matching StartText shows the line whole instead of
            // typing it again.
            serialisedText = (String)formatter.Deserialize(stream);
            m_FullText = serialisedText;
            m_DisplayedText.Clear();
            m_DisplayedText.Append(serialisedText);
            text.SetText(m_DisplayedText);
            m_DisplayedTextCharacterCount = serialisedText.Length;
            text.maxVisibleCharacters = m_DisplayedTextCharacterCount;
        }

        private WaitForSecondsAndPause m_ReusableWaitTimePause;
        private WaitForSecondsOrInputAndPause m_ReusableWaitTimeInputPause;
        private WaitForInputAndPause m_ReusableInputPause;
        private SubmitInputDetected m_SubmitDelegate = null;

        private List<Color32> m_ScratchColorBuffer = new List<Color32>();
    }
}
