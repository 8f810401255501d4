/*
 * Loads particle emitter definitions from an XML file into a dictionary keyed by name, and returns
 * them by key. Read names the "ParticleEmitter" element, and OnReadNode builds a TRecord from the
 * current node's attributes. Callers then use CopyToEmitterParams to move a record into a
 * CParticleEmitter.TParams.
 */
using Framework;
using Framework.Gui;
using Framework.Input;
using Framework.Logic;


public class CParticleEmitterDatabase : CXmlFile
{
    //=========================================================================================
    // PUBLIC TYPES
    //=========================================================================================
    public struct TRecord
    {
        public string mShader;
        public string  mTexture;
        public bool mAlphaBlend;
        public int mMaxParticles;
        public int mParticlesPerSecond;
        public float mParticleDuration;
        public float mParticleWidth;
        public float mParticleHeight;
        public float mGravity;
        public float mRadius;
        public float mScale;

        //=========================================================================================
        //=========================================================================================
        public void CopyToEmitterParams(ref CParticleEmitter.TParams param)
        {
            param.mShader = mShader;
            param.mTexture = mTexture;
            param.mAlphaBlend = mAlphaBlend;
            param.mMaxParticles = mMaxParticles;
            param.mParticlesPerSecond = mParticlesPerSecond;
            param.mParticleDuration = mParticleDuration;
            param.mParticleDimensions = new TVector2(mParticleWidth, mParticleHeight);
            param.mGravity = mGravity;
            param.mRadius = mRadius;
            param.mScale = mScale;
        }
    }



    //=========================================================================================
    // PRIVATE DATA
    //=========================================================================================
    private CDictionary<string, TRecord> mDB;    // key to TRecord


    //=========================================================================================
    //=========================================================================================
    public CParticleEmitterDatabase(string fileName) : base(fileName)
    {
        mDB = new CDictionary<string, TRecord>();
    }


    //=========================================================================================
    //=========================================================================================
    public void Read()
    {
        // Passes the element name to the base reader; OnReadNode fills the dictionary.
        base.Read("ParticleEmitter");
    }


    //=========================================================================================
    //=========================================================================================
    protected override void OnReadNode()
    {
        TRecord entry = new TRecord();

        // Name serves only as the key; unlike the driver records, it is not stored in the record.
        string key = GetStringAttrib("Name");
        entry.mShader = GetStringAttrib("Shader");
        entry.mTexture = GetStringAttrib("Texture");
        // AlphaBlend defaults to false when the attribute is absent; the other reads pass no
        // explicit default.
        entry.mAlphaBlend = GetBoolAttrib("AlphaBlend", false);
        entry.mMaxParticles = GetIntAttrib("MaxParticles");
        entry.mParticlesPerSecond = GetIntAttrib("ParticlesPerSecond");
        entry.mParticleDuration = GetFloatAttrib("ParticleDuration");
        entry.mParticleWidth = GetFloatAttrib("ParticleWidth");
        entry.mParticleHeight = GetFloatAttrib("ParticleHeight");
        entry.mGravity = GetFloatAttrib("Gravity");
        entry.mRadius = GetFloatAttrib("Radius");
        entry.mScale = GetFloatAttrib("Scale");

        mDB.Add(key, entry);
    }


    //=========================================================================================
    //=========================================================================================
    public TRecord GetRecord(string key)
    {
        TRecord record;
        mDB.Get(key, out record);
        return record;
    }
}
