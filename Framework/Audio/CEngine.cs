using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;

namespace Framework.Audio
{
    /// <summary>
    /// Sound effects engine on MonoGame's SoundEffect: a dictionary of named samples (asset, group,
    /// loop), sources made from them, listeners, and master and group volumes. A source's output
    /// volume is its own volume x its group's x the master volume, and for a 3D source x the
    /// attenuation by its distance to the nearer listener; a 3D source is panned as seen from the
    /// listener it was made for.
    /// </summary>
    public static class CEngine
    {
        /// <summary>Within this distance a 3D source plays at full volume; beyond, volume falls as REFERENCE_DISTANCE / distance.</summary>
        public const float REFERENCE_DISTANCE = 10.0f;

        private struct TSample
        {
            public string mAsset;
            public string mGroup;
            public bool mLoop;
        }

        private static ContentManager mContent;
        private static TVector3[] mListenerPos;
        private static TVector3[] mListenerDir;
        private static bool[] mListenerPlaced;
        private static Dictionary<string, TSample> mSamples = new Dictionary<string, TSample>();
        private static Dictionary<string, float> mGroupVolumes = new Dictionary<string, float>();
        private static List<CSource> mSources = new List<CSource>();
        private static List<CSource> mOneShots = new List<CSource>();
        private static float mMasterVolume = 1.0f;
        private static bool mAllowResume = true;

        public static void Init(ContentManager content, int numListeners)
        {
            mContent = content;
            mListenerPos = new TVector3[numListeners];
            mListenerDir = new TVector3[numListeners];
            mListenerPlaced = new bool[numListeners];
        }

        /// <summary>
        /// Reads &lt;Sounds&gt;&lt;Sound Name="" Asset="" Group="" Loop="true|false"/&gt;...; a relative
        /// path (either slash) is taken from the program folder.
        /// </summary>
        public static void LoadSampleDictionary(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(AppContext.BaseDirectory, path.Replace('\\', '/')));
            foreach (XmlElement node in doc.DocumentElement.GetElementsByTagName("Sound")) {
                TSample sample;
                sample.mAsset = node.GetAttribute("Asset");
                sample.mGroup = node.GetAttribute("Group");
                sample.mLoop = node.GetAttribute("Loop") == "true";
                mSamples[node.GetAttribute("Name")] = sample;
            }
        }

        /// <summary>Fire-and-forget 2D sound.</summary>
        public static void PlaySound(string name)
        {
            RemoveFinishedOneShots();
            CSource source = CreateSoundSource(name, 0);
            if (source != null) {
                mOneShots.Add(source);
                source.Play();
            }
        }

        /// <summary>A new source of the named sample, or null for a null or unknown name.</summary>
        public static CSource CreateSoundSource(string name, int listenerIndex)
        {
            TSample sample;
            if (name == null || !mSamples.TryGetValue(name, out sample)) {
                return null;
            }
            SoundEffectInstance instance = mContent.Load<SoundEffect>(sample.mAsset).CreateInstance();
            instance.IsLooped = sample.mLoop;
            CSource source = new CSource(instance, sample.mGroup, listenerIndex);
            mSources.Add(source);
            return source;
        }

        /// <summary>Stops and frees the source and nulls the reference.</summary>
        public static void DestroySoundSource(ref CSource source)
        {
            mSources.Remove(source);
            source.Release();
            source = null;
        }

        public static void SetMasterVolume(float volume)
        {
            mMasterVolume = volume;
            ApplyVolumes();
        }

        public static void SetGroupVolume(string group, float volume)
        {
            mGroupVolumes[group] = volume;
            ApplyVolumes();
        }

        /// <summary>Pauses every playing source; ResumeAllSounds resumes exactly these.</summary>
        public static void PauseAllSounds()
        {
            foreach (CSource source in mSources) {
                if (source.IsPlaying()) {
                    source.Pause();
                    source.mPausedByEngine = true;
                }
            }
        }

        /// <summary>Resumes what PauseAllSounds paused, unless AllowResume(false) is in effect.</summary>
        public static void ResumeAllSounds()
        {
            if (mAllowResume) {
                foreach (CSource source in mSources) {
                    if (source.mPausedByEngine) {
                        source.mPausedByEngine = false;
                        source.Resume();
                    }
                }
            }
        }

        public static void AllowResume(bool allow)
        {
            mAllowResume = allow;
        }

        /// <summary>Applies the listener distances to the 3D sources and frees finished one-shots.</summary>
        public static void UpdateSources(TTime elapsed)
        {
            RemoveFinishedOneShots();
            ApplyVolumes();
        }

        public static void UpdateListener(int index, TVector3 position, TVector3 direction)
        {
            mListenerPos[index] = position;
            mListenerDir[index] = direction;
            mListenerPlaced[index] = true;
        }

        public static TVector3 GetListenerPosition(int index)
        {
            return mListenerPos[index];
        }

        internal static float GetGain(string group)
        {
            float volume;
            return mMasterVolume * (mGroupVolumes.TryGetValue(group, out volume) ? volume : 1.0f);
        }

        /// <summary>1 within REFERENCE_DISTANCE of the nearer placed listener, else REFERENCE_DISTANCE / distance.</summary>
        internal static float GetAttenuation(TVector3 position)
        {
            float nearest = 0.0f;
            bool any = false;
            for (int i = 0; i < mListenerPos.Length; i++) {
                if (mListenerPlaced[i]) {
                    float dist = (position - mListenerPos[i]).Length();
                    nearest = any ? System.Math.Min(nearest, dist) : dist;
                    any = true;
                }
            }
            return (nearest <= REFERENCE_DISTANCE) ? 1.0f : REFERENCE_DISTANCE / nearest;
        }

        /// <summary>-1 (left) .. 1 (right): where the position lies seen from the listener.</summary>
        internal static float GetPan(TVector3 position, int listener)
        {
            TVector3 dir = mListenerDir[listener];
            TVector3 right = new TVector3(-dir.mZ, 0.0f, dir.mX).GetNormalized();
            return right.Dot((position - mListenerPos[listener]).GetNormalized());
        }

        private static void ApplyVolumes()
        {
            foreach (CSource source in mSources) {
                source.ApplyVolume();
            }
        }

        private static void RemoveFinishedOneShots()
        {
            for (int i = mOneShots.Count - 1; i >= 0; i--) {
                if (mOneShots[i].IsStopped()) {
                    CSource source = mOneShots[i];
                    mOneShots.RemoveAt(i);
                    DestroySoundSource(ref source);
                }
            }
        }
    }
}
