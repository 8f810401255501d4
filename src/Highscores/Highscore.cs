namespace Highscores
{
    /// <summary>
    /// One entry of a hi-score table.
    /// </summary>
    public class Highscore
    {
        public string Gamer;
        public bool IsLocal;
        public int Score;
    }
}
