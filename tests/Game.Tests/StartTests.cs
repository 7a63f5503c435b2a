using Xunit;

namespace Game.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartBringsUpTheStartScreenAndCreatesThePlayer()
        {
            using (GameRun run = new GameRun())
            {
                run.Run("wait 1");
                Assert.Contains("StartScreen", run.Show());
                Assert.Single(run.Server.Players);
                Assert.Equal("", run.Errors);
            }
        }
    }
}
