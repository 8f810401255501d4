using Framework;

namespace Highscores
{
    public delegate void HighscoresChanged(HighscoreComponent sender, Highscore highestScore);

    /// <summary>
    /// Shares the hi-score table; nothing in the game creates one.
    /// </summary>
    public class HighscoreComponent
    {
    }
}
