#if WINDOWS
#endif
using Framework;

namespace Highscores
{
    public delegate void HighscoresChanged(HighscoreComponent sender, Highscore highestScore);
}
