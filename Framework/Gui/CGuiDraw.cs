/*
 * Each call to Sync updates every window's sprites for the current frame. It ranks the open
 * windows, turns each rank into a base render order, and walks each window tree; a child is shown
 * only if its parent is. Sprites are kept on the window objects and reused across frames. This
 * class holds only the two scale factors of the current pass, which Sync sets and Draw and its
 * helpers then read.
 */
using System.Collections.Generic;
using Framework.Gfx;

namespace Framework.Gui
{
    /// <summary>
    /// Draws the windows through sprites of their scene (scene 2): each open window, in render order
    /// (ties: opened later on top), shows its background, the focused child's highlight, labels,
    /// buttons, spinner values and progress bars, scaled from the virtual space to the back buffer.
    /// Sprites are made the first time an element shows and are switched off while it is not shown.
    /// </summary>
    internal static class CGuiDraw
    {
        internal const string BLANK = "gui\\textures\\Blank";
        internal const string FONT = "fonts\\Gui";
        static readonly TColor HIGHLIGHT = new TColor(1f, 0.75f, 0.1f, 0.45f);
        static readonly TColor BAR_BACK = new TColor(0f, 0f, 0f, 0.6f);

        static float mScaleX, mScaleY;

        internal static void Sync(IEnumerable<CWindow> all, List<CWindow> open)
        {
            // Sorting a copy leaves the manager's open list in opening order, which the tie-break
            // reads through IndexOf.
            List<CWindow> sorted = new List<CWindow>(open);
            // List.Sort is not stable: break ties by opening order.
            sorted.Sort((a, b) => a.mRenderOrder != b.mRenderOrder ? a.mRenderOrder.CompareTo(b.mRenderOrder) : open.IndexOf(a).CompareTo(open.IndexOf(b)));
            // These are read once per pass, and every position and size below is a virtual
            // coordinate multiplied by them.
            mScaleX = CWindowManager.GetScaleX();
            mScaleY = CWindowManager.GetScaleY();
            foreach (CWindow w in all) {
                // A closed window gets rank -1 and is still visited, so its sprites are switched
                // off. Three open windows get orders 1, 210 and 220. Each window uses order to
                // order+6, and the step of 10 keeps windows apart.
                int rank = sorted.IndexOf(w);
                // The bottom window stays under the race's own sprites (115+), the others above them.
                Draw(w, rank >= 0 && w.mVisible, rank <= 0 ? 1 : 200 + 10 * rank, 0);
            }
        }

        static void Draw(CWindow w, bool shown, int order, int depth)
        {
            // A hidden window hides its whole subtree, because this result is passed down to the
            // children.
            shown = shown && !w.mHidden;
            float x = w.GetVirtualX() * mScaleX, y = w.GetVirtualY() * mScaleY;
            int width = (int)(w.mRect.Width * mScaleX), height = (int)(w.mRect.Height * mScaleY);

            // A progress bar always gets a background so its unfilled part shows. A zero-sized
            // rect gets no background.
            bool bg = shown && width > 0 && height > 0 && (w.mBackground != null || w.mBackgroundScene != null || w is CProgressBar);
            if (bg) {
                // Deeper backgrounds draw above their parents. The depth offset is capped at 3 so
                // backgrounds stay under the highlight at +4.
                CSprite s = Sprite(w, ref w.mBgSprite, order + System.Math.Min(depth, 3));
                if (w.mBackgroundScene != null) {
                    s.SetTexture(w.mBackgroundScene.GetRenderTarget());
                    w.mBgSpriteTexture = null;
                } else {
                    string tex = w.mBackground != null ? w.mBackground : BLANK;
                    // The asset name last set is cached so the texture is loaded again only when
                    // it changes. Clearing the cache after using a render target makes a later
                    // asset load again.
                    if (tex != w.mBgSpriteTexture) {
                        s.SetTexture(tex);
                        w.mBgSpriteTexture = tex;
                    }
                }
                // A progress bar with no texture of its own is drawn on a dark translucent back.
                Place(s, x, y, width, height, w.mBackground == null && w is CProgressBar ? BAR_BACK : w.mBackColor);
            }
            Enable(w.mBgSprite, bg);

            bool focused = shown && w.mParent != null && w.mParent.GetFocusedChild() == w;
            if (focused) {
                // The highlight reaches 6 virtual pixels past each side of the focused child.
                Place(Sprite(w, ref w.mHighlightSprite, order + 4), x - 6 * mScaleX, y, width + (int)(12 * mScaleX), height, HIGHLIGHT);
            }
            Enable(w.mHighlightSprite, focused);

            CProgressBar bar = w as CProgressBar;
            if (bar != null && shown) {
                // For example, a bar 200 pixels wide at 0.35 fills 70 pixels, and a fill of 0
                // switches the fill sprite off.
                int fill = (int)(width * System.Math.Clamp(bar.mPercent, 0f, 1f));
                Place(Sprite(w, ref w.mFillSprite, order + 5), x, y, fill, height, bar.mColor);
                Enable(w.mFillSprite, fill > 0);
            } else {
                Enable(w.mFillSprite, false);
            }

            string text = null;
            TColor color = new TColor(1f);
            float scale = 1f;
            bool centered = false;
            CLabel label = w as CLabel;
            if (label != null) {
                text = label.mText;
                color = label.mColor;
                scale = label.mTextScale;
                centered = label.mCentered;
            } else if (w is CSpinner) {
                text = "<  " + ((CSpinner)w).GetValueLabel() + "  >";
                centered = true;
            }
            bool hasText = shown && !string.IsNullOrEmpty(text);
            if (hasText) {
                // The centring flag is passed only when the text sprite is first made.
                if (w.mTextSprite == null) {
                    w.mTextSprite = Scene(w).CreateTextSprite(FONT, text, centered);
                }
                CSprite s = w.mTextSprite;
                s.SetText(text);
                // Using the smaller of the two scales keeps the font's proportions on a stretched
                // back buffer.
                s.SetScale(scale * System.Math.Min(mScaleX, mScaleY));
                s.SetColor(color);
                s.SetRenderOrder(order + 6);
                if (centered) {
                    s.SetPosition(x + width / 2f, y + height / 2f, 0);
                } else {
                    // GetHeight measures the text just set at the scale just set, which centres
                    // the line vertically in the rect, so SetText and SetScale must come first.
                    s.SetPosition(x, y + (height - s.GetHeight()) / 2f, 0);
                }
            }
            Enable(w.mTextSprite, hasText);

            foreach (CWindow c in w.mChildren) {
                // Children share the window's base order, and only depth separates their
                // backgrounds.
                Draw(c, shown, order, depth + 1);
            }
        }

        static CScene Scene(CWindow w)
        {
            // The first scene found walking up from the window is used, and the manager's scene is
            // the fallback.
            for (; w != null; w = w.mParent) {
                if (w.mScene != null) {
                    return w.mScene;
                }
            }
            return CWindowManager.GetScene();
        }

        static CSprite Sprite(CWindow w, ref CSprite sprite, int order)
        {
            // The sprite is created on first use with the blank texture. Its render order is set
            // again on each pass because a window's rank can change.
            if (sprite == null) {
                sprite = Scene(w).CreateSprite(BLANK);
            }
            sprite.SetRenderOrder(order);
            return sprite;
        }

        static void Place(CSprite s, float x, float y, int width, int height, TColor color)
        {
            s.SetPosition(x, y, 0);
            s.SetDestWidth(width);
            s.SetDestHeight(height);
            s.SetColor(color);
        }

        static void Enable(CSprite s, bool on)
        {
            // A sprite is null until its element has been shown once.
            if (s != null) {
                s.Enable(on);
            }
        }
    }
}
