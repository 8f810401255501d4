using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx
{
    /// <summary>
    /// A 2D quad or a line of text in its scene's pixels (top-left at the position; a centred text sprite
    /// is centred on it). Drawn every frame after the scene's 3D, in render order (higher on top).
    /// </summary>
    public class CSprite
    {
        private CScene mScene;
        private Texture2D mTexture;
        private SpriteFont mFont;
        private string mText;
        private bool mCentered;
        private TVector3 mPosition;
        private int mDestWidth, mDestHeight;
        private float mScale = 1.0f;
        private TColor mColor = new TColor(1.0f);
        private bool mEnabled = true, mFlip, mBorder;
        private int mRenderOrder;

        internal CSprite(CScene scene, Texture2D texture, SpriteFont font, string text, bool centered)
        {
            mScene = scene;
            mTexture = texture;
            mFont = font;
            mText = text;
            mCentered = centered;
        }

        public void SetPosition(TVector3 pos) { mPosition = pos; }
        public void SetPosition(float x, float y, float z) { mPosition = new TVector3(x, y, z); }
        public TVector3 GetPosition() { return mPosition; }
        public void SetRenderOrder(int order) { mRenderOrder = order; }
        public int GetRenderOrder() { return mRenderOrder; }
        /// <summary>Tint and alpha.</summary>
        public void SetColor(TColor color) { mColor = color; }
        public void Enable(bool on) { mEnabled = on; }
        public bool IsEnabled() { return mEnabled; }
        /// <summary>Loads the texture through the scene's ContentManager.</summary>
        public void SetTexture(string texture) { mTexture = mScene.LoadTexture(texture); }
        /// <summary>Any texture, e.g. CScene.GetRenderTarget() of scene 0.</summary>
        public void SetTexture(Texture2D texture) { mTexture = texture; }
        /// <summary>Size on screen in pixels; 0 = the texture's size.</summary>
        public void SetDestWidth(int w) { mDestWidth = w; }
        public void SetDestHeight(int h) { mDestHeight = h; }
        public int GetTextureWidth() { return mTexture.Width; }
        public int GetTextureHeight() { return mTexture.Height; }
        public void SetFlipHorizontal(bool on) { mFlip = on; }
        /// <summary>Text: a dark one-pixel outline.</summary>
        public void SetBorder(bool on) { mBorder = on; }
        public void SetText(string text) { mText = text; }
        /// <summary>Text: scale of the font.</summary>
        public void SetScale(float scale) { mScale = scale; }

        /// <summary>Drawn width in pixels (text: measured at the current scale).</summary>
        public int GetWidth()
        {
            if (mFont != null) {
                return (int)System.Math.Ceiling(mFont.MeasureString(mText).X * mScale);
            }
            return mDestWidth > 0 ? mDestWidth : mTexture.Width;
        }
        public int GetHeight()
        {
            if (mFont != null) {
                return (int)System.Math.Ceiling(mFont.MeasureString(mText).Y * mScale);
            }
            return mDestHeight > 0 ? mDestHeight : mTexture.Height;
        }

        internal void Draw(SpriteBatch batch)
        {
            Color color = Color.FromNonPremultiplied(new Vector4(mColor.mR, mColor.mG, mColor.mB, mColor.mA));
            SpriteEffects fx = mFlip ? SpriteEffects.FlipHorizontally : SpriteEffects.None;
            Vector2 pos = new Vector2(mPosition.mX, mPosition.mY);
            if (mFont != null) {
                if (string.IsNullOrEmpty(mText)) {
                    return;
                }
                Vector2 origin = mCentered ? mFont.MeasureString(mText) * 0.5f : Vector2.Zero;
                if (mBorder) {
                    Color dark = Color.Black * (color.A / 255.0f);
                    for (int i = 0; i < 4; i++) {
                        Vector2 d = new Vector2(i == 0 ? -1 : i == 1 ? 1 : 0, i == 2 ? -1 : i == 3 ? 1 : 0);
                        batch.DrawString(mFont, mText, pos + d, dark, 0, origin, mScale, fx, 0);
                    }
                }
                batch.DrawString(mFont, mText, pos, color, 0, origin, mScale, fx, 0);
            } else if (mTexture != null) {
                batch.Draw(mTexture, new Rectangle((int)pos.X, (int)pos.Y, GetWidth(), GetHeight()), null, color, 0, Vector2.Zero, fx, 0);
            }
        }
    }
}
