namespace Framework.Logic
{
    /// <summary>
    /// Particle emitter entity (car smoke): its parameters, two emission points and whether it
    /// emits. Drawing particles belongs to the 3D renderer stand-in, so it draws nothing.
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

        internal TParams mParams;
        private bool mEnabled;
        private TVector3 mPosition1;
        private TVector3 mPosition2;

        public CParticleEmitter(int id, TParams param)
            : base(id)
        {
            mParams = param;
        }

        /// <summary>Starts or stops emitting.</summary>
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
        }
    }
}
