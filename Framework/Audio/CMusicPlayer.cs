/*
 * Update, which the game runs each frame, drives the fade: it lowers a fade factor and, when the
 * factor hits zero, stops the song and plays any recorded request. MediaPlayer volume is kept at
 * the music volume times that factor, so SetVolume during a fade keeps its current level.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;

namespace Framework.Audio
{
    /// <summary>
    /// Music on MonoGame's MediaPlayer: songs loaded into slots, one playing at a time, a music
    /// volume and fade-outs. A song asked to play during a fade-out starts when the fade ends.
    /// </summary>
    public class CMusicPlayer : GameComponent
    {
        /// <summary>
        /// Set by each constructor call; Global returns the most recently constructed player, or
        /// null before any.
        /// </summary>
        private static CMusicPlayer mInstance;

        private ContentManager mContent;
        private Dictionary<int, Song> mSongs = new Dictionary<int, Song>();
        private float mVolume = 1.0f;
        private float mFade = 1.0f;
        private float mFadePerSecond;
        /// <summary>
        /// -1 means no song is waiting for a fade to end.
        /// </summary>
        private int mPendingSlot = -1;
        private bool mPendingLoop;

        public CMusicPlayer(Game game, ContentManager content) : base(game)
        {
            mInstance = this;
            mContent = content;
        }

        public static CMusicPlayer Global()
        {
            return mInstance;
        }

        public void LoadSong(int slot, string asset)
        {
            mSongs[slot] = mContent.Load<Song>(asset);
        }

        public void Play(int slot, bool loop)
        {
            if (mFadePerSecond > 0.0f) {
                // Only recorded here; a second Play during the same fade replaces the first
                // request, so only the last one plays.
                mPendingSlot = slot;
                mPendingLoop = loop;
            }
            else {
                mFade = 1.0f;
                MediaPlayer.IsRepeating = loop;
                MediaPlayer.Volume = mVolume;
                // A slot never loaded makes the dictionary lookup throw KeyNotFoundException.
                MediaPlayer.Play(mSongs[slot]);
            }
        }

        public void Pause() { MediaPlayer.Pause(); }
        public void Resume() { MediaPlayer.Resume(); }

        /// <summary>Lowers the current song to silence over the duration, then stops it.</summary>
        public void FadeOut(TTime duration)
        {
            // A 2-second duration gives 0.5 per second, so with a music volume of 0.8 the device
            // plays at 0.4 after one second.
            mFadePerSecond = 1.0f / duration.ToFloatSeconds();
        }

        public void SetVolume(float volume)
        {
            mVolume = volume;
            MediaPlayer.Volume = mVolume * mFade;
        }

        public float GetVolume()
        {
            return mVolume;
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            if (mFadePerSecond > 0.0f) {
                // Clamped at zero so the equality test below ends the fade exactly once.
                mFade = System.Math.Max(0.0f, mFade - mFadePerSecond * (float)gameTime.ElapsedGameTime.TotalSeconds);
                MediaPlayer.Volume = mVolume * mFade;
                if (mFade == 0.0f) {
                    mFadePerSecond = 0.0f;
                    MediaPlayer.Stop();
                    if (mPendingSlot >= 0) {
                        // mFadePerSecond is already zero here, so this Play starts the song at
                        // full volume instead of recording it again.
                        Play(mPendingSlot, mPendingLoop);
                        mPendingSlot = -1;
                    }
                }
            }
        }
    }
}
