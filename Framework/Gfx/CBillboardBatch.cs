// Stand-in: billboard batches and crowd stands keep their data (shader, texture, billboards, stand
// parameters) and draw nothing.
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx
{
    /// <summary>One crowd stand, as crowd.xml describes it.</summary>
    public struct TCrowdParams
    {
        public int mNumRows;
        public float mHorizontalSpacing, mVerticalSpacing, mDepthSpacing;
        public TVector3 mBaseStartPoint, mBaseEndPoint;
        public int mRepeatTimes;
        public TVector3 mRepeatOffset;
        public string mShaderName, mTextureName;
        public TVector2 mBillboardSize;
        public int mTextureFrames;
    }

    /// <summary>A batch of camera-facing quads (trees, crowd stands).</summary>
    public class CBillboardBatch
    {
        /// <summary>
        /// One quad's placement, size, texture rectangle, brightness, animation frame and
        /// mirroring; SetBillboardData replaces a slot whole rather than editing its fields.
        /// </summary>
        private struct TBillboard
        {
            public TVector3 mPos;
            public TVector2 mSize, mUvLowerLeft, mUvUpperRight;
            public float mBrightness;
            public int mFrame;
            public bool mFlipX, mFlipY;
        }

        private CShader mShader;
        private string mTexture;
        private Texture2D mTargetTexture;
        /// <summary>
        /// Sized once at construction; its length is what GetMaxBillboards reports and bounds the
        /// index SetBillboardData accepts.
        /// </summary>
        private TBillboard[] mBillboards;
        /// <summary>
        /// How many slots, counted from index 0, the caller marks as in use; it is stored as given,
        /// so the caller keeps it within GetMaxBillboards().
        /// </summary>
        private int mActive;
        private float mBoundingMargin;
        private CArray<TCrowdParams> mStands;
        private TVector3 mOffset;

        public CBillboardBatch(string shader, int maxBillboards, string texture)
        {
            mShader = new CShader(shader, null, false);
            mTexture = texture;
            mBillboards = new TBillboard[maxBillboards];
        }

        /// <summary>
        /// All stands share one batch, so the first stand's shader and texture name it; with no
        /// slots reserved, GetMaxBillboards returns 0 and the stands are kept as parameters only.
        /// </summary>
        public CBillboardBatch(CArray<TCrowdParams> stands, TVector3 offset) : this(stands.Get(0).mShaderName, 0, stands.Get(0).mTextureName)
        {
            mStands = stands;
            mOffset = offset;
        }

        public CShader GetShader() { return mShader; }
        public int GetMaxBillboards() { return mBillboards.Length; }
        public void SetActiveBillboards(int count) { mActive = count; }

        /// <summary>
        /// An index outside 0 to GetMaxBillboards() - 1 throws IndexOutOfRangeException from the
        /// array itself.
        /// </summary>
        public void SetBillboardData(int i, TVector3 pos, TVector2 size, TVector2 uvLowerLeft, TVector2 uvUpperRight,
            float brightness, int frame, bool flipX, bool flipY)
        {
            mBillboards[i] = new TBillboard { mPos = pos, mSize = size, mUvLowerLeft = uvLowerLeft, mUvUpperRight = uvUpperRight,
                mBrightness = brightness, mFrame = frame, mFlipX = flipX, mFlipY = flipY };
        }

        /// <summary>
        /// Only records the margin; nothing here derives a box from the billboard positions.
        /// </summary>
        public void UpdateBoundingBox(float margin) { mBoundingMargin = margin; }
        public void UpdateVertexBuffer() { }
        /// <summary>Shows the scene's render target on the billboards.</summary>
        public void SetTextureFromRenderTarget(CScene scene) { mTargetTexture = scene.GetRenderTarget(); }
    }
}
