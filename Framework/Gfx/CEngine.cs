using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx
{
    /// <summary>
    /// The graphics engine: a fixed set of scenes (ESceneId: 0 car preview and 1 crowd render offscreen,
    /// 2 is the screen). Render draws the enabled offscreen scenes first, then scene 2 to the back buffer.
    /// </summary>
    public static class CEngine
    {
        private static GraphicsDevice mDevice;
        private static CScene[] mScenes;
        private static SpriteBatch mSpriteBatch;

        /// <summary>Picks the device settings before the device exists: a depth-stencil buffer, no MSAA.</summary>
        public static void SelectVideoMode(PresentationParameters pp, GraphicsAdapter adapter)
        {
            pp.DepthStencilFormat = DepthFormat.Depth24Stencil8;
            pp.MultiSampleCount = 0;
        }

        public static void Init(GraphicsDevice device, ContentManager content, int numScenes)
        {
            mDevice = device;
            mSpriteBatch = new SpriteBatch(device);
            mScenes = new CScene[numScenes];
            for (int i = 0; i < numScenes; i++) {
                mScenes[i] = new CScene(device, content);
            }
        }

        public static bool GetFullScreen() { return mDevice.PresentationParameters.IsFullScreen; }
        public static CScene GetScene(int id) { return mScenes[id]; }
        public static int GetScreenWidth() { return mDevice.PresentationParameters.BackBufferWidth; }
        public static int GetScreenHeight() { return mDevice.PresentationParameters.BackBufferHeight; }
        public static float GetAspectRatio() { return (float)GetScreenWidth() / GetScreenHeight(); }

        /// <summary>The frame-rate counter of a scene (nothing in the game turns one on).</summary>
        public static void DisableFrameRateCounter(int scene) { }

        /// <summary>Renders the enabled scenes in id order: 0 and 1 into their targets, then 2, which samples them.</summary>
        public static void Render(TTime elapsed)
        {
            for (int i = 0; i < mScenes.Length; i++) {
                if (mScenes[i].IsEnabled()) {
                    mScenes[i].Render(mSpriteBatch);
                }
            }
            mDevice.SetRenderTarget(null);
        }
    }
}
