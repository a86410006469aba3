// The start (example/): from the launcher's desktop through the main menu into the sample script's first line, with scripted input.
using RenpyLauncher;
using Xunit;

namespace Tests
{
    [Collection("EngineHost")]
    public class StartTests
    {
        [Fact]
        public void DesktopLaunchesGameToItsFirstLine()
        {
            Assert.Equal(LauncherAppId.Desktop, TestHost.ToDesktop().ActiveAppId);

            TestHost.Do("submit", "wait 3");
            RenpyWindowManager say = TestHost.NewGame();
            Assert.Equal("Welcome to the club.", say.whatText.text);
            Assert.Equal("Mira", say.whoText.text);
        }
    }
}
