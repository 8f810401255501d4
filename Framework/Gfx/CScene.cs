// Scene content and cameras are real; the 3D drawing is a stand-in (models' meshes and the road
// surface with BasicEffect; terrain, mesh batches, billboards, crowd and avatars keep state only).
// Sprites and text are drawn for real.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx
{
    /// <summary>
    /// A scene: models, road, terrain, batches, avatars, cameras and sprites. A scene with a render target
    /// draws into it (the GUI can show it through GetRenderTarget); the others draw to the back buffer.
    /// </summary>
    public class CScene
    {
        public enum ERenderTargetType { Color }

        public struct TRenderTargetParams
        {
            public int mWidth;
            public int mHeight;
            public TColor mClearColor;
            public ERenderTargetType mType;
            public bool mUseDepthBuffer;
            public bool mAntiAlias;
        }

        private GraphicsDevice mDevice;
        private ContentManager mContent;
        private RenderTarget2D mTarget;
        private TRenderTargetParams mTargetParams;
        private bool mEnabled;
        private CNode mRoot = new CNode();
        private List<CModel> mModels = new List<CModel>();
        private List<object> mContent3D = new List<object>();
        private List<VertexPositionColor[]> mRoads = new List<VertexPositionColor[]>();
        private List<CCamera> mCameras = new List<CCamera>();
        private List<CSprite> mSprites = new List<CSprite>();
        private int mFirstCameraId = -1, mSecondCameraId = -1;
        private BasicEffect mRoadEffect;

        /// <summary>Made by CEngine.Init; a scene without a device keeps state but cannot draw.</summary>
        public CScene(GraphicsDevice device, ContentManager content)
        {
            mDevice = device;
            mContent = content;
        }

        public void SetRenderTarget(TRenderTargetParams p)
        {
            mTargetParams = p;
            mTarget = new RenderTarget2D(mDevice, p.mWidth, p.mHeight, false, SurfaceFormat.Color,
                p.mUseDepthBuffer ? DepthFormat.Depth24Stencil8 : DepthFormat.None, p.mAntiAlias ? 4 : 0, RenderTargetUsage.PreserveContents);
        }

        /// <summary>The scene's render target (null for the screen scene).</summary>
        public Texture2D GetRenderTarget() { return mTarget; }
        public int GetRenderTargetWidth() { return mTarget == null ? CEngine.GetScreenWidth() : mTarget.Width; }
        public int GetRenderTargetHeight() { return mTarget == null ? CEngine.GetScreenHeight() : mTarget.Height; }
        public void Enable(bool on) { mEnabled = on; }
        public bool IsEnabled() { return mEnabled; }

        internal Texture2D LoadTexture(string name) { return mContent.Load<Texture2D>(ContentName(name)); }
        private static string ContentName(string name) { return name.Replace('\\', '/'); }

        // ---- 3D content ----

        /// <summary>Loads the XNA model and places it at the origin.</summary>
        public CModel CreateModel(string modelName)
        {
            CModel model = new CModel(mContent.Load<Model>(ContentName(modelName)));
            mModels.Add(model);
            return model;
        }
        public void DestroyModel(ref CModel model) { mModels.Remove(model); model = null; }

        public CEditMesh CreateMeshBatch(string model, CArray<TVector3> pos, CArray<TAngle3> rot, CArray<float> scales,
            bool shadowCaster, CTerrain terrain, float shadowOffset)
        {
            return Add(new CEditMesh(model, pos, rot, scales, shadowCaster, terrain, shadowOffset));
        }

        public CBillboardBatch CreateBillboardBatch(string shader, bool batching, int maxBillboards, string texture)
        {
            return Add(new CBillboardBatch(shader, maxBillboards, texture));
        }

        /// <summary>Crowd stands from their parameters; offset is the stadium centre.</summary>
        public CBillboardBatch CreateCrowdMultiple(CArray<TCrowdParams> stands, TVector3 offset)
        {
            return Add(new CBillboardBatch(stands, offset));
        }

        public CTerrain CreateTerrain(CTerrain.TParams p)
        {
            return Add(CTerrain.Load(p, mContent));
        }

        /// <summary>Builds the road surface from the splines; fills p.mPolyGrid when p.mCreatePolyGrid is set.</summary>
        public void CreateRoad(ref TRoadParams p)
        {
            Vector3[] tris = CPolyGrid.BuildRoad(ref p);
            VertexPositionColor[] road = new VertexPositionColor[tris.Length];
            for (int i = 0; i < tris.Length; i++) {
                road[i] = new VertexPositionColor(tris[i], Color.DimGray);
            }
            mRoads.Add(road);
            if (p.mCreatePolyGrid) {
                p.mPolyGrid = new CPolyGrid(tris, p.mPolyGridCellSize, p.mFloorHeight);
            }
        }

        public CAvatarModel CreateAvatarModel(AvatarDescription description)
        {
            return Add(new CAvatarModel(description, mRoot));
        }
        public void DestroyAvatarModel(ref CAvatarModel avatar) { mContent3D.Remove(avatar); avatar = null; }

        private T Add<T>(T item)
        {
            mContent3D.Add(item);
            return item;
        }

        // ---- cameras ----

        /// <summary>A camera whose viewport is the whole target and whose aspect is the target's.</summary>
        public CCamera CreateCamera(int id, CCamera.EMode mode, float near, float far, float fovDeg)
        {
            CCamera camera = new CCamera(id, mode, near, far, fovDeg);
            camera.SetViewport(0, 0, GetRenderTargetWidth(), GetRenderTargetHeight());
            camera.SetAspectRatio(CEngine.GetAspectRatio());
            mCameras.Add(camera);
            return camera;
        }
        public void DestroyCamera(ref CCamera camera) { mCameras.Remove(camera); camera = null; }

        public void SetFirstCameraId(int id) { mFirstCameraId = id; }
        public int GetFirstCameraId() { return mFirstCameraId; }
        /// <summary>The split-screen second view; -1 turns it off.</summary>
        public void SetSecondCameraId(int id) { mSecondCameraId = id; }
        public int GetSecondCameraId() { return mSecondCameraId; }

        /// <summary>The camera of the first id; with no id set, the first camera made; null when there is none.</summary>
        public CCamera GetFirstCamera()
        {
            return mFirstCameraId == -1 ? (mCameras.Count > 0 ? mCameras[0] : null) : FindCamera(mFirstCameraId);
        }
        public CCamera GetSecondCamera() { return FindCamera(mSecondCameraId); }
        private CCamera FindCamera(int id) { return mCameras.Find(c => c.GetId() == id); }

        // ---- sprites ----

        public CSprite CreateSprite(string texture) { return AddSprite(new CSprite(this, LoadTexture(texture), null, null, false)); }
        /// <summary>The second argument (always null in the game) is not used.</summary>
        public CSprite CreateSprite(string texture, object unused) { return CreateSprite(texture); }
        /// <summary>A text sprite in a SpriteFont; centered puts the text's centre at the sprite position.</summary>
        public CSprite CreateTextSprite(string font, string text, bool centered)
        {
            return AddSprite(new CSprite(this, null, mContent.Load<SpriteFont>(ContentName(font)), text, centered));
        }
        public void DestroySprite(ref CSprite sprite) { mSprites.Remove(sprite); sprite = null; }
        private CSprite AddSprite(CSprite sprite) { mSprites.Add(sprite); return sprite; }

        /// <summary>Empties the 3D content and cameras. Sprites stay: their owners (HUD, GUI windows) destroy them.</summary>
        public void Clear()
        {
            mModels.Clear();
            mContent3D.Clear();
            mRoads.Clear();
            mCameras.Clear();
            mFirstCameraId = -1;
            mSecondCameraId = -1;
        }

        // ---- drawing ----

        internal void Render(SpriteBatch batch)
        {
            mDevice.SetRenderTarget(mTarget);
            TColor c = mTargetParams.mClearColor;
            mDevice.Clear(mTarget == null ? Color.Black : new Color(c.mR, c.mG, c.mB, c.mA));
            Draw3D(GetFirstCamera());
            Draw3D(GetSecondCamera());
            mDevice.Viewport = new Viewport(0, 0, GetRenderTargetWidth(), GetRenderTargetHeight());

            CArray<CSprite> sorted = new CArray<CSprite>(mSprites.ToArray());
            sorted.Sort((a, b) => a.GetRenderOrder().CompareTo(b.GetRenderOrder()));
            batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);
            for (int i = 0; i < sorted.Size(); i++) {
                if (sorted.Get(i).IsEnabled()) {
                    sorted.Get(i).Draw(batch);
                }
            }
            batch.End();
        }

        /// <summary>Stand-in 3D: the road surface in grey and the models' meshes.</summary>
        private void Draw3D(CCamera camera)
        {
            if (camera == null) {
                return;
            }
            mDevice.Viewport = camera.GetViewport();
            mDevice.BlendState = BlendState.Opaque;
            mDevice.DepthStencilState = DepthStencilState.Default;
            mDevice.RasterizerState = RasterizerState.CullNone;
            if (mRoadEffect == null) {
                mRoadEffect = new BasicEffect(mDevice);
                mRoadEffect.VertexColorEnabled = true;
            }
            mRoadEffect.View = camera.GetViewMatrix();
            mRoadEffect.Projection = camera.GetProjectionMatrix();
            foreach (VertexPositionColor[] road in mRoads) {
                mRoadEffect.CurrentTechnique.Passes[0].Apply();
                mDevice.DrawUserPrimitives(PrimitiveType.TriangleList, road, 0, road.Length / 3);
            }
            foreach (CModel model in mModels) {
                model.Draw(camera);
            }
        }
    }
}
