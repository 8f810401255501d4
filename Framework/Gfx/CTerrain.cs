// Heights and colours are real (read from the heightmap and light map); drawing the terrain is a
// stand-in: it draws nothing, and the textures, blend map and shader settings are only kept.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx
{
    /// <summary>
    /// A heightmapped terrain over X 0..mLengthX and Z 0..mLengthZ: image column 0..w-1 runs along X,
    /// row 0..h-1 along Z, and the red channel 0..255 gives a height of 0..mMaxHeight.
    /// </summary>
    public class CTerrain
    {
        public struct TParams
        {
            public string mHeightMap, mLightMap, mBlendMap;
            public float mLengthX, mLengthZ, mMaxHeight;
            public string mTexture0, mTexture1, mTexture2, mTexture3;
            public float mTextureRepeat, mDetailRepeat;
            public int mQuality;
            public string mShader;
            public TColor mFogColor;
            public bool mFogEnabled;
            public float mFogDistance;
            public TVector3 mLight0Dir;
            public TColor mLight0Color;
            public float mShininess, mSpecular;
        }

        private TParams mParams;
        private Color[] mHeightMap, mLightMap;
        private int mWidth, mHeight, mLightWidth, mLightHeight;

        /// <summary>From pixel data (row-major); the light map may be null (white).</summary>
        public CTerrain(TParams p, Color[] heightMap, int width, int height, Color[] lightMap, int lightWidth, int lightHeight)
        {
            mParams = p;
            mHeightMap = heightMap;
            mWidth = width;
            mHeight = height;
            mLightMap = lightMap;
            mLightWidth = lightWidth;
            mLightHeight = lightHeight;
        }

        internal static CTerrain Load(TParams p, ContentManager content)
        {
            Texture2D h = content.Load<Texture2D>(p.mHeightMap.Replace('\\', '/'));
            Color[] hd = new Color[h.Width * h.Height];
            h.GetData(hd);
            if (string.IsNullOrEmpty(p.mLightMap)) {
                return new CTerrain(p, hd, h.Width, h.Height, null, 0, 0);
            }
            Texture2D l = content.Load<Texture2D>(p.mLightMap.Replace('\\', '/'));
            Color[] ld = new Color[l.Width * l.Height];
            l.GetData(ld);
            return new CTerrain(p, hd, h.Width, h.Height, ld, l.Width, l.Height);
        }

        /// <summary>World height at p.X, p.Z (bilinear; clamped at the edges).</summary>
        public float GetHeightAtPoint(TVector3 p)
        {
            return Sample(mHeightMap, mWidth, mHeight, p).X * mParams.mMaxHeight;
        }

        /// <summary>The light-map colour at p.X, p.Z times scale (white without a light map).</summary>
        public Color GetColorAtPoint(TVector3 p, float scale)
        {
            Vector4 c = mLightMap == null ? Vector4.One : Sample(mLightMap, mLightWidth, mLightHeight, p);
            return new Color(new Vector3(c.X, c.Y, c.Z) * scale);
        }

        private Vector4 Sample(Color[] map, int w, int h, TVector3 p)
        {
            float u = MathHelper.Clamp(p.mX / mParams.mLengthX, 0, 1) * (w - 1);
            float v = MathHelper.Clamp(p.mZ / mParams.mLengthZ, 0, 1) * (h - 1);
            int x = System.Math.Min((int)u, System.Math.Max(w - 2, 0)), y = System.Math.Min((int)v, System.Math.Max(h - 2, 0));
            int x1 = System.Math.Min(x + 1, w - 1), y1 = System.Math.Min(y + 1, h - 1);
            Vector4 top = Vector4.Lerp(map[y * w + x].ToVector4(), map[y * w + x1].ToVector4(), u - x);
            Vector4 bottom = Vector4.Lerp(map[y1 * w + x].ToVector4(), map[y1 * w + x1].ToVector4(), u - x);
            return Vector4.Lerp(top, bottom, v - y);
        }
    }
}
