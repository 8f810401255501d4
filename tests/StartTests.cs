using Framework.Gui;
using Xunit;

/// <summary>The start job: Game1 starts, the start window signs in, loads the profile and opens the main menu.</summary>
[Collection("Game")]
public class StartTests
{
    private readonly CGameRunner mRunner;

    public StartTests(CGameRunner runner)
    {
        mRunner = runner;
    }

    [Fact]
    public void GameStartsAtTheMainMenu()
    {
        Assert.True(mRunner.RunUntil(() => CWindowManager.GetWindow("MainMenu").mOpen, 600));
        Assert.False(CWindowManager.GetWindow("StartWindow").mOpen);
    }
}
