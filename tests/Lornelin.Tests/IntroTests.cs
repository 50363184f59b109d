using Xunit;

namespace Lornelin.Tests
{
    public class IntroTests
    {
        [Fact]
        public void LogoTurnsClockwiseNinetyDegreesASecond()
        {
            var game = Play.Start();
            float before = Play.LogoAngle();
            game.Run("wait 1");
            Assert.Equal((before - 90f + 360f) % 360f, Play.LogoAngle(), 0.01f);
        }

        [Fact]
        public void PromptStartsTransparentAndFadesInBetweenFiveAndSixSeconds()
        {
            var game = Play.Start();
            Assert.DoesNotContain("PRESS ANY KEY", game.Show());
            Assert.DoesNotContain("PRESS ANY KEY", game.Run("wait 4.95"));
            Assert.Contains("\"PRESS ANY KEY\" #FFFFFF alpha 0.", game.Run("wait 0.55"));
            Assert.InRange(Play.Alpha("PressAnyKey"), 0.4f, 0.6f);
            game.Run("wait 0.55");
            Assert.Equal(1f, Play.Alpha("PressAnyKey"));
        }

        [Theory]
        [InlineData("key a")]
        [InlineData("click 100 100")]
        [InlineData("pad start")]
        public void InputIsIgnoredUntilThePromptIsInThenOpensTheMenu(string input)
        {
            var game = Play.Start();
            game.Run("wait 5.5");
            Assert.StartsWith("[TitleScene]", game.Run(input));
            game.Run("wait 0.6");
            Assert.StartsWith("[MainMenuScene]", game.Run(input));
        }
    }
}
