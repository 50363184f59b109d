using Xunit;

namespace Lornelin.Tests
{
    public class GameSceneTests
    {
        [Fact]
        public void EscapeGoesBackToTheMainMenu()
        {
            var game = Play.ToGame();
            Assert.StartsWith("[MainMenuScene]", game.Run("key escape"));
        }
    }
}
