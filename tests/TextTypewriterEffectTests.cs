/*
 * Tests the typewriter component on a text object, stepping the engine host one fixed 1/64 s frame
 * at a time and feeding it a submit flag the test sets. Each test starts a line, runs a counted
 * number of frames, then checks how many characters are visible and the completion and proceed
 * flags.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Xunit;
using Typewriter = TextTypewriterEffect.TextTypewriterEffect;

namespace Tests.TextTypewriterEffect
{
    // Frames of 1/64 s; at 8 characters per second each character waits 0.125 s = 8 frames.
    [Collection("EngineHost")]
    public class TextTypewriterEffectTests : IDisposable
    {
        const float Dt = 1f / 64f;
        const int FramesPerChar = 8;

        readonly TextMeshProUGUI m_Text;
        readonly Typewriter m_Tte;
        bool m_Submit;

        public TextTypewriterEffectTests()
        {
            EngineHost.Reset();
            var go = new GameObject("say");
            m_Text = go.AddComponent<TextMeshProUGUI>();
            m_Tte = go.AddComponent<Typewriter>();
            m_Tte.text = m_Text;
            m_Tte.CPS = 8;
            // The delegate reads m_Submit when polled, so setting the field true for one frame
            // acts as one submit press.
            m_Tte.SetSubmitActionDelegate(() => m_Submit);
            Frames(1);
        }

        public void Dispose() => EngineHost.Reset();

        static void Frames(int n)
        {
            for (int i = 0; i < n; i++) EngineHost.Frame(Dt);
        }

        /// <summary>
        /// A null wait list becomes an empty one.
        /// </summary>
        void Start(string line, List<Tuple<int, float>> waits = null, float autoForward = 0f)
            => m_Tte.StartText(line, 0, waits ?? new List<Tuple<int, float>>(), autoForward, 0);

        [Fact]
        public void RevealsOneCharacterPerIntervalThenCompletesAndCanProceed()
        {
            Start("Hello");
            // The first character shows at once; each further one takes FramesPerChar frames, so
            // with "Hello" 'e' appears after frame 8.
            Assert.Equal(1, m_Text.maxVisibleCharacters);
            for (int visible = 2; visible <= 5; visible++)
            {
                Frames(FramesPerChar - 1);
                Assert.Equal(visible - 1, m_Text.maxVisibleCharacters);
                Frames(1);
                Assert.Equal(visible, m_Text.maxVisibleCharacters);
            }
            // After the fifth character one more full interval passes before lineComplete, and
            // canProceed turns true a frame after that.
            Frames(FramesPerChar - 1);
            Assert.False(m_Tte.lineComplete);
            Frames(1);
            Assert.True(m_Tte.lineComplete);
            Assert.False(m_Tte.canProceed);
            Frames(1);
            Assert.True(m_Tte.canProceed);
        }

        [Fact]
        public void RichTextTagsAreNotCountedAsVisible()
        {
            Start("Hi <b>you</b>");
            Frames(20 * FramesPerChar);
            Assert.True(m_Tte.canProceed);
            // "Hi you" is 6 characters; the <b> and </b> tags add none.
            Assert.Equal(6, m_Text.maxVisibleCharacters);
            Assert.Equal(6, m_Tte.DisplayedTextCharacterCount);
        }

        [Fact]
        public void WaitIndexHoldsRevealUntilInput()
        {
            m_Tte.DismissEnabled = true;
            Start("abcd", new List<Tuple<int, float>> { Tuple.Create(1, 0f) });
            Frames(64);
            // With a wait at index 1, reveal stops at 2 characters even after 64 frames, eight
            // intervals.
            Assert.Equal(2, m_Text.maxVisibleCharacters);
            Assert.False(m_Tte.UserClicked());
            m_Submit = true;
            Frames(1);
            m_Submit = false;
            // One frame of submit releases the hold by one character, not the whole line.
            Assert.Equal(3, m_Text.maxVisibleCharacters);
            Assert.False(m_Tte.lineComplete);
        }

        [Fact]
        public void ClickWhileTypingShowsWholeLine()
        {
            m_Tte.DismissEnabled = true;
            Start("Hello <i>there</i>");
            Frames(FramesPerChar);
            Assert.Equal(2, m_Text.maxVisibleCharacters);
            m_Submit = true;
            Frames(1);
            // "Hello there" has 11 visible characters; the click shows all of them and later
            // frames add none.
            Assert.Equal(11, m_Text.maxVisibleCharacters);
            Assert.True(m_Tte.lineComplete);
            m_Submit = false;
            Frames(FramesPerChar * 20);
            Assert.Equal(11, m_Text.maxVisibleCharacters);
        }

        [Fact]
        public void AutoForwardTimeIsWaitedBeforeLineCompletes()
        {
            Start("Hi", autoForward: 0.5f);
            // Two characters take 16 frames and the 0.5 s auto-forward 32 more, so lineComplete
            // turns true on frame 48.
            Frames(2 * FramesPerChar + 32 - 1);
            Assert.Equal(2, m_Text.maxVisibleCharacters);
            Assert.False(m_Tte.lineComplete);
            Frames(1);
            Assert.True(m_Tte.lineComplete);
        }
    }
}
