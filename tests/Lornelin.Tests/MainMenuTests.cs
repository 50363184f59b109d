using Xunit;

namespace Lornelin.Tests
{
    public class MainMenuTests
    {
        [Theory]
        [InlineData("key up", "key down")]
        [InlineData("pad up", "pad down")]
        public void ContinueIsDisabledAndTheArrowsSkipItAndWrapRound(string up, string down)
        {
            var game = Play.ToMenu();
            Assert.Contains("\"CONTINUE\" #555555", game.Show());
            Assert.StartsWith("refused: CONTINUE is not interactable", game.Run("button CONTINUE"));
            Assert.Equal("NEW GAME", Play.Highlighted(game.Show()));
            Assert.Equal("SETTINGS", Play.Highlighted(game.Run(down)));
            Assert.Equal("EXIT", Play.Highlighted(game.Run(down)));
            Assert.Equal("NEW GAME", Play.Highlighted(game.Run(down)));
            Assert.Equal("EXIT", Play.Highlighted(game.Run(up)));
            Assert.Equal("SETTINGS", Play.Highlighted(game.Run(up)));
            Assert.Equal("NEW GAME", Play.Highlighted(game.Run(up)));
        }

        [Fact]
        public void HoveringSelectsAnEnabledButton()
        {
            var game = Play.ToMenu();
            Assert.Equal("EXIT", Play.Highlighted(game.Run("hover EXIT")));
            Assert.Equal("EXIT", Play.Highlighted(game.Run("hover CONTINUE")));
        }

        [Theory]
        [InlineData("key enter")]
        [InlineData("pad south")]
        [InlineData("button NEW GAME")]
        public void NewGameTurnsTheLogoOnceOverTwoSecondsIgnoringInputThenLoadsTheGame(string confirm)
        {
            var game = Play.ToMenu();
            Assert.Equal(0f, Play.LogoAngle());
            game.Run(confirm);
            game.Run("wait 1");
            Assert.InRange(Play.LogoAngle(), 170f, 190f);
            Assert.Equal("NEW GAME", Play.Highlighted(game.Run("key down")));
            Assert.StartsWith("[MainMenuScene]", game.Run("wait 0.8"));
            Assert.StartsWith("[GameScene]", game.Run("wait 0.3"));
        }

        [Fact]
        public void SettingsAsksForTheInputSettingsSceneWhichIsRefused()
        {
            var game = Play.ToMenu();
            game.Run("key down");
            var screen = game.Run("key enter");
            Assert.Contains("log: Scene 'InputSettingsScene' is not a scene of this build", screen);
            Assert.Contains("[MainMenuScene]", screen);
        }

        [Fact]
        public void ExitQuits()
        {
            var game = Play.ToMenu();
            game.Run("key up");
            Assert.False(game.Ended);
            game.Run("key enter");
            Assert.True(game.Ended);
        }
    }
}
