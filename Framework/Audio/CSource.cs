using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Framework.Audio
{
    /// <summary>A playable instance of a sample, 2D (Play) or placed in the world (Play3D).</summary>
    public class CSource
    {
        internal bool mPausedByEngine;

        private SoundEffectInstance mInstance;
        private string mGroup;
        private int mListenerIndex;
        private bool m3D;
        private TVector3 mPosition;
        private float mVolume = 1.0f;

        internal CSource(SoundEffectInstance instance, string group, int listenerIndex)
        {
            mInstance = instance;
            mGroup = group;
            mListenerIndex = listenerIndex;
        }

        /// <summary>Plays without 3D positioning; a paused source goes on where it was.</summary>
        public void Play()
        {
            m3D = false;
            Start();
        }

        /// <summary>Plays at a world position, attenuated by the distance to the nearer listener.</summary>
        public void Play3D(TVector3 position)
        {
            m3D = true;
            mPosition = position;
            Start();
        }

        public void Stop()
        {
            mPausedByEngine = false;
            mInstance.Stop();
        }

        public void Pause() { mInstance.Pause(); }
        public void Resume() { mInstance.Resume(); }

        public bool IsPlaying() { return mInstance.State == SoundState.Playing; }
        public bool IsStopped() { return mInstance.State == SoundState.Stopped; }
        public bool IsPaused() { return mInstance.State == SoundState.Paused; }

        public void SetPosition(TVector3 position)
        {
            mPosition = position;
            ApplyVolume();
        }

        /// <summary>The source's own volume, 0..1.</summary>
        public void SetVolume(float volume)
        {
            mVolume = volume;
            ApplyVolume();
        }

        /// <summary>-1 (an octave down) .. 1 (an octave up).</summary>
        public void SetPitch(float pitch)
        {
            mInstance.Pitch = MathHelper.Clamp(pitch, -1.0f, 1.0f);
        }

        /// <summary>The volume the device plays at: own x group x master (x distance attenuation in 3D).</summary>
        public float GetOutputVolume()
        {
            return mInstance.Volume;
        }

        internal void ApplyVolume()
        {
            float volume = mVolume * CEngine.GetGain(mGroup) * (m3D ? CEngine.GetAttenuation(mPosition) : 1.0f);
            mInstance.Volume = MathHelper.Clamp(volume, 0.0f, 1.0f);
            mInstance.Pan = m3D ? MathHelper.Clamp(CEngine.GetPan(mPosition, mListenerIndex), -1.0f, 1.0f) : 0.0f;
        }

        internal void Release()
        {
            mInstance.Stop();
            mInstance.Dispose();
        }

        private void Start()
        {
            mPausedByEngine = false;
            ApplyVolume();
            mInstance.Play();
        }
    }
}
