using System;
using Xunit;

// The engine keeps its state in static classes (windows, input, physics, session), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs Game1 as Program does, a frame at a time (headless under xvfb-run). One game per test run:
/// tests that need it join the "Game" collection and get this runner. The game is not disposed: that
/// would shut MonoGame's sound down for the tests that run after it.
/// </summary>
public sealed class CGameRunner
{
    public readonly Game1 mGame = new Game1();
    private bool mStarted;

    /// <summary>Runs frames until done() holds; false when maxFrames pass first.</summary>
    public bool RunUntil(Func<bool> done, int maxFrames)
    {
        for (int i = 0; i < maxFrames; i++) {
            // The first frame initializes the game; later ones are plain ticks, as Game.Run does.
            if (mStarted) {
                mGame.Tick();
            } else {
                mGame.RunOneFrame();
                mStarted = true;
            }
            if (done()) {
                return true;
            }
        }
        return false;
    }
}

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<CGameRunner> { }
