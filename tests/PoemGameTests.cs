// The poem word game (001) from the sample script: twenty picks of known words, the result written back to the script.
using RenpyParser;
using RenPyParser.VGPrompter.DataHolders;
using Xunit;

namespace Tests
{
    [Collection("EngineHost")]
    public class PoemGameTests
    {
        [Fact]
        public void TwentyPicksOfKnownWordsGiveTheWinnerAndTheAppeals()
        {
            RenpyWindowManager say = TestHost.ToFirstLine();
            // Every word worth 1 to sayori, 3 to natsuki, 2 to yuri: totals 20, 60 and 40.
            var pool = TestHost.Find<RenpyMainBase>().PoetryWords.poetryWords;
            for (int i = 0; i < pool.Count; i++)
                pool[i] = new PoetryWord { word = "word" + i, sayouriFavour = 1, natsukiFavour = 3, yuriFavour = 2 };

            var screens = RenpyScreenManager.Instance;
            for (int i = 0; i < 30 && !screens.IsScreenShowing(RenpyScreenID.PoemGameScreen); i++)
                TestHost.Do("submit");
            Assert.True(screens.IsScreenShowing(RenpyScreenID.PoemGameScreen));
            for (int i = 0; i < 20; i++)
            {
                TestHost.Do("click PoemWord" + (i % 10 + 1));
                if (i == 0) // a word worth 3 to a character makes that character's sticker hop
                    Assert.True(Renpy.Images.TryGetImage("sticker_n", out _) && !Renpy.Images.TryGetImage("sticker_y", out _));
            }
            Assert.False(screens.IsScreenShowing(RenpyScreenID.PoemGameScreen));

            IContextAccess context = Renpy.CurrentContext;
            Assert.Equal("natsuki", context.GetVariableObjectAs<string[]>("poemwinner")[0]);
            Assert.Equal(0f, context.GetVariableFloat("s_appeal"));
            Assert.Equal(1f, context.GetVariableFloat("n_appeal"));
            Assert.Equal(new[] { -1f, 0f, 0f }, context.GetVariableObjectAs<float[]>("s_poemappeal")); // 20: below 29
            Assert.Equal(new[] { 1f, 0f, 0f }, context.GetVariableObjectAs<float[]>("n_poemappeal"));  // the winner
            Assert.Equal(new[] { 0f, 0f, 0f }, context.GetVariableObjectAs<float[]>("y_poemappeal"));  // 40: left as it was
            Assert.True(UnlockSystem.Instance.HasUnlocked("perfect_poem_natsuki"));
            Assert.True(UnlockSystem.Instance.HasUnlocked("poem_finished"));

            TestHost.Do("wait 1");
            Assert.Equal("Of the three, natsuki liked your poem best.", say.whatText.text);
            Assert.False(Renpy.Images.TryGetImage("sticker_n", out _));
        }
    }
}
