using System.Collections.Generic;

namespace Framework.Logic
{
    /// <summary>
    /// Particle emitter entity (car smoke): while enabled it spawns particles around its two
    /// emission points, lets them fall by mGravity and drops them after mParticleDuration seconds.
    /// It draws nothing; a renderer may read mParams and mParticles.
    /// </summary>
    public class CParticleEmitter : CEntity
    {
        public struct TParams
        {
            public string mShader;
            public string mTexture;
            public bool mAlphaBlend;
            public int mMaxParticles;
            public int mParticlesPerSecond;
            public float mParticleDuration;
            public TVector2 mParticleDimensions;
            public float mGravity;
            public float mRadius;
            public float mScale;
            public int mSceneId;
        }

        /// <summary>A live particle: position and age in seconds.</summary>
        internal struct TParticle
        {
            public TVector3 mPosition;
            public float mAge;
        }

        internal readonly List<TParticle> mParticles = new List<TParticle>();
        internal TParams mParams;
        private bool mEnabled;
        private TVector3 mPosition1;
        private TVector3 mPosition2;
        private float mToSpawn;
        private readonly System.Random mRandom = new System.Random();

        public CParticleEmitter(int id, TParams param)
            : base(id)
        {
            mParams = param;
        }

        /// <summary>Starts or stops emitting; live particles finish their lives either way.</summary>
        public void Enable(bool enable)
        {
            mEnabled = enable;
        }

        public void SetPosition1(TVector3 pos)
        {
            mPosition1 = pos;
        }

        public void SetPosition2(TVector3 pos)
        {
            mPosition2 = pos;
        }

        public void Release()
        {
            mEnabled = false;
            mParticles.Clear();
        }

        public override void Update(TTime elapsed)
        {
            base.Update(elapsed);
            float secs = elapsed.ToFloatSeconds();
            for (int i = mParticles.Count - 1; i >= 0; i--) {
                TParticle p = mParticles[i];
                p.mAge += secs;
                p.mPosition.mY -= mParams.mGravity * secs;
                if (p.mAge >= mParams.mParticleDuration) {
                    mParticles.RemoveAt(i);
                } else {
                    mParticles[i] = p;
                }
            }
            if (!mEnabled) {
                mToSpawn = 0.0f;
                return;
            }
            // Spawns alternate between the two points, each within mRadius of it.
            for (mToSpawn += mParams.mParticlesPerSecond * secs; mToSpawn >= 1.0f; mToSpawn -= 1.0f) {
                if (mParticles.Count >= mParams.mMaxParticles) {
                    mToSpawn = 0.0f;
                    break;
                }
                TParticle p = new TParticle();
                p.mPosition = (mParticles.Count % 2 == 0 ? mPosition1 : mPosition2)
                    + new TVector3((float)mRandom.NextDouble() - 0.5f, 0.0f, (float)mRandom.NextDouble() - 0.5f) * (2.0f * mParams.mRadius);
                mParticles.Add(p);
            }
        }
    }
}
