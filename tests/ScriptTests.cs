// The sample script run from the start: dialogue, conditional choices, flow, images and audio.
using RenPyParser.Transforms;
using RenpyParser;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Shares the EngineHost collection, so xUnit runs these tests one at a time with the other
    /// classes that drive TestHost.
    /// </summary>
    [Collection("EngineHost")]
    public class ScriptTests
    {
        // From the first line to the menu, then the third choice: the club tour (label "scripta").
        static RenpyWindowManager ToTour()
        {
            // Each Next waits for its line to finish revealing, so the menu comes only after both
            // lines before it.
            RenpyWindowManager say = TestHost.ToFirstLine();
            Next(say, "Thanks. It is quieter here than I expected.");
            Next(say, "Shall we read or write today?");
            ToMenu();
            // Two downs from the first choice select the third one, Show me around first.
            TestHost.Do("down", "down", "submit");
            return say;
        }

        /// <summary>
        /// maxVisibleCharacters stays below the character count while a line types out, so reaching
        /// it means the whole line shows.
        /// </summary>
        static bool Revealed(RenpyWindowManager say) => say.whatText.maxVisibleCharacters >= say.whatText.textInfo.characterCount;

        // Input, then the next line once it has fully shown.
        static void Next(RenpyWindowManager say, string text)
        {
            // One submit, then up to 30 waits of 0.1 s, about three seconds, until the text
            // matches and is fully revealed; if it never does, the assert below reports what was
            // there.
            TestHost.Do("submit");
            for (int i = 0; i < 30 && !(say.whatText.text == text && Revealed(say)); i++)
                TestHost.Do("wait 0.1");
            Assert.Equal(text, say.whatText.text);
        }

        static string[] ToMenu()
        {
            TestHost.Do("submit");
            // Polls the same way for up to three seconds; Find returning null keeps the loop going
            // until a choice menu exists.
            for (int i = 0; i < 30 && TestHost.Find<RenpyChoiceMenuUI>() == null; i++)
                TestHost.Do("wait 0.1");
            var shown = new System.Collections.Generic.List<string>();
            // Inactive buttons are skipped, so the array holds only the choices the menu actually
            // shows, in order.
            foreach (RenpyButtonUI button in TestHost.Find<RenpyChoiceMenuUI>().buttons)
                if (button.gameObject.activeSelf)
                    shown.Add(button.textObject.text);
            return shown.ToArray();
        }

        [Fact]
        public void SayLineRevealsFinishesOnInputThenAdvancesIntoHistory()
        {
            RenpyWindowManager say = ToTour();
            Assert.Equal("Mira", say.whoText.text);
            Assert.StartsWith("This is the club room.", say.whatText.text);
            // Just after the tour line starts, only part of it is showing: at least one character,
            // fewer than all.
            Assert.InRange(say.whatText.maxVisibleCharacters, 1, say.whatText.textInfo.characterCount - 1);
            int before = Renpy.HistoryManager.HistoryLines.Count;

            // The first submit completes the reveal instead of advancing, and the history does not
            // grow yet.
            TestHost.Do("submit");
            Assert.StartsWith("This is the club room.", say.whatText.text);
            Assert.True(Revealed(say));
            Assert.Equal(before, Renpy.HistoryManager.HistoryLines.Count);

            // The second submit advances: Tomo speaks, and Mira's finished line becomes one new
            // history entry.
            TestHost.Do("submit");
            Assert.Equal("Tomo", say.whoText.text);
            Assert.Equal(before + 1, Renpy.HistoryManager.HistoryLines.Count);
            RenpyHistoryEntry last = null;
            // Walked to its end to reach the newest entry, since only enumeration is used on
            // HistoryLines.
            foreach (RenpyHistoryEntry entry in Renpy.HistoryManager.HistoryLines)
                last = entry;
            Assert.Equal("Mira", last.who);
        }

        [Fact]
        public void MenuShowsOnlyChoicesWhoseConditionHoldsAndThePickedBranchRuns()
        {
            RenpyWindowManager say = TestHost.ToFirstLine();
            Next(say, "Thanks. It is quieter here than I expected.");
            Next(say, "Shall we read or write today?");
            // Before the tour the third choice reads Show me around first.; after it, with tour
            // true, the same slot reads Show me around again, so the menu picks its choices by
            // condition.
            Assert.Equal(new[] { "Read a book.", "Write a story.", "Show me around first." }, ToMenu());

            TestHost.Do("down", "down", "submit", "wait 2");
            foreach (string line in new[] { "This is my second visit.", "The light is nice in here.", "The radio works. And that was the door bell.",
                "That is the whole tour.", "Shall we read or write today?" })
                Next(say, line);
            Assert.True(Renpy.CurrentContext.GetVariableBool("tour"));
            Assert.Equal(new[] { "Read a book.", "Write a story.", "Show me around again." }, ToMenu());

            // Submit without moving picks the first choice, Read a book., whose branch sets choice
            // to read.
            TestHost.Do("submit");
            Next(say, "Reading it is. I will find a good one.");
            Assert.Equal("read", Renpy.CurrentContext.GetVariableString("choice"));
        }

        [Fact]
        public void CallWithParametersReturnsAndElifAndJumpExpressionTakeTheirTargets()
        {
            RenpyWindowManager say = ToTour();
            Assert.Equal(0f, Renpy.CurrentContext.GetVariableFloat("visits")); // a default, before the call
            TestHost.Do("wait 2");
            // call greet("Tomo"): who from the call, times from the label's default (2); the elif branch holds.
            Next(say, "This is my second visit.");
            Assert.Equal("Tomo", Renpy.CurrentContext.GetVariableString("met"));
            Assert.Equal(2f, Renpy.CurrentContext.GetVariableFloat("visits"));
            Assert.Equal("scripta", Renpy.CurrentLabel);
            Assert.False(Renpy.CurrentContext.TryGetVariableString("who", out _)); // the call's parameters went with its return

            Next(say, "The light is nice in here.");
            Assert.Equal("scripta_room", Renpy.CurrentLabel); // jump expression next_room
        }

        [Fact]
        public void CallArgumentsFillTheLabelsParametersByPositionNameOrDefault()
        {
            TestHost.ToFirstLine();
            // The concrete context is needed for its script and for ApplyParameters and the
            // local-variable calls used below.
            var context = (RenPyParser.VGPrompter.DataHolders.RenpyExecutionContext)Renpy.CurrentContext;
            RenpyBlock greet = context.script.ResolveLabel("greet").block;
            // Args keeps only the parameter list, Item2 of what ParseParameters returns.
            RenpyCallParameter[] Args(string call) => RenpyCallParameter.ParseParameters(call, true).Item2;

            // Positional: Tomo binds to who and 5 to times. PopLocalContext after each case keeps
            // one case's locals out of the next.
            context.ApplyParameters(Args("call greet(\"Tomo\", 5)"), greet, 0);
            Assert.True(context.TryGetLocalVariable("times", out var times));
            Assert.Equal(5f, times.GetFloat());
            context.PopLocalContext();
            // Named arguments bind by name, whatever their order.
            context.ApplyParameters(Args("call greet(times=1, who=\"Mira\")"), greet, 0);
            Assert.True(context.TryGetLocalVariable("who", out var who));
            Assert.Equal("Mira", who.GetString());
            context.PopLocalContext();
            // The = inside the string and the == in a value must not be taken as name=value
            // splits: who gets Mo=Mo whole.
            context.ApplyParameters(Args("call greet(who=\"Mo=Mo\", times=2 == 2)"), greet, 0);
            Assert.True(context.TryGetLocalVariable("who", out who));
            Assert.Equal("Mo=Mo", who.GetString());
            context.PopLocalContext();

            // Each is refused with ArgumentException: times alone leaves who unbound, a positional
            // comes after a named argument, and three values are more than greet takes.
            Assert.Throws<System.ArgumentException>(() => context.ApplyParameters(Args("call greet(times=3)"), greet, 0));
            Assert.Throws<System.ArgumentException>(() => context.ApplyParameters(Args("call greet(times=3, \"Tomo\")"), greet, 0));
            Assert.Throws<System.ArgumentException>(() => context.ApplyParameters(Args("call greet(1, 2, 3)"), greet, 0));
        }

        [Fact]
        public void SceneOfASolidWithDissolveThenShowAtTransformMovesFadesAndZoomsOverTime()
        {
            RenpyWindowManager say = ToTour();
            TestHost.Do("wait 2");
            Next(say, "This is my second visit.");
            TestHost.Do("submit"); // scene tour_sky with Dissolve(1.0), then show mira at tour_enter
            Assert.True(Renpy.Images.TryGetImage("bg", out var bg)); // the scene's image
            Assert.Equal("master", bg.Ref.Transform.Layer.Name);
            SpriteRenderer solid = bg.Ref.Object.GetComponentInChildren<SpriteRenderer>();
            Assert.Equal("88AACC", ColorUtility.ToHtmlStringRGB(solid.color));
            Assert.Single(Object.FindObjectsOfType<SpriteRenderer>()); // the solid prefab itself is not drawn
            Assert.Equal("This is my second visit.", say.whatText.text); // the dissolve still runs
            // mira is shown only after the dissolve, so it is absent while the dissolve runs.
            Assert.False(Renpy.Images.TryGetImage("mira", out _));

            // 0.7 s later the transform is partway through: alpha, x position and zoom lie between
            // their start values and the targets checked below.
            TestHost.Do("wait 0.7");
            Assert.True(Renpy.Images.TryGetImage("mira", out var mira));
            RenpyAppliedTransformData early = mira.Ref.Transform.Transform.Applied;
            Assert.InRange(early.Alpha, 0.01f, 0.5f);
            Assert.InRange(early.XPos, 0.2f, 0.35f);
            Assert.InRange(early.XZoom, 0.5f, 0.75f);

            TestHost.Do("wait 1");
            RenpyAppliedTransformData done = mira.Ref.Transform.Transform.Applied;
            // After another second the transform has ended and each value sits exactly on its
            // target.
            Assert.Equal((1f, 0.5f, 1f), (done.Alpha, done.XPos, done.XZoom));
            Assert.Equal("The light is nice in here.", say.whatText.text);

            Next(say, "The radio works. And that was the door bell.");
            // The next line's step hides mira while the background stays.
            Assert.False(Renpy.Images.TryGetImage("mira", out _));
            Assert.True(Renpy.Images.TryGetImage("bg", out _));
        }

        [Fact]
        public void MusicAndSoundPlayTheirDefinesQueueTheNextAndStop()
        {
            RenpyWindowManager say = ToTour();
            TestHost.Do("wait 2");
            Next(say, "This is my second visit.");
            Next(say, "The light is nice in here.");
            TestHost.Do("wait 1", "submit"); // plays both, queues both
            RenpyMainBase main = TestHost.Find<RenpyMainBase>();
            Assert.Equal("The radio works. And that was the door bell.", say.whatText.text);
            Assert.Equal("bgm/tour.wav", main.musicSource.Playing.path);
            // The first tune plays once; the looping one is the queued define.
            Assert.False(main.musicSource.Playing.Looping);
            Assert.Equal("sfx/chime.wav", main.soundSource.Playing.path);
            float pos = main.musicSource.Pos;
            Assert.InRange(pos, 0.3f, 0.6f);

            TestHost.Do("wait 2");
            Assert.True(main.musicSource.Playing.Looping); // the queued define, after the first tune ended
            Assert.Null(main.soundSource.Playing.path); // both chimes are over
            TestHost.Do("wait 1");
            Assert.True(main.musicSource.IsPlaying); // it loops

            Next(say, "That is the whole tour.");
            // Reaching the next line stops the music and clears what was playing.
            Assert.False(main.musicSource.IsPlaying);
            Assert.Null(main.musicSource.Playing.path);
        }
    }
}
