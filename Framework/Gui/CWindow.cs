/*
 * Holds the tree of GUI elements and the focus logic the menus use. Each window keeps its children
 * in order, the index of the focused child and the index focused last. Input reaches a window
 * through OnAccept, OnCancel, OnSelectUp/Down and StepSpinner. Focus moves only among children
 * that can take focus and are not hidden, wrapping at both ends, with lose and gain callbacks on
 * each change. Positions are stored relative to the parent, summed up the chain and then scaled to
 * the back buffer, and open, close and update pass from each window to all its descendants, parent
 * first.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Framework.Gfx;
using Framework.Input;

namespace Framework.Gui
{
    /// <summary>
    /// A window or a child element of one. Windows live from load until exit; children keep their
    /// state (spinner values, texts) while the window is closed.
    /// </summary>
    public class CWindow
    {
        public delegate void Callback();

        internal string mName;
        internal Rectangle mRect;
        internal CScene mScene;
        internal int mRenderOrder;
        internal bool mVisible;
        internal CWindow mParent;
        internal List<CWindow> mChildren = new List<CWindow>();
        internal bool mOpen;
        internal bool mHidden;
        internal bool mCanGetFocus;
        internal bool mCloseOnAccept;
        internal bool mCloseOnCancel;
        /// <summary>
        /// This is an index into mChildren, or -1 for none. It may still point at a child that has
        /// since been hidden, and GetFocusedChild then ignores it.
        /// </summary>
        internal int mFocus = -1;
        /// <summary>
        /// This is only ever set to a real index, so RestoreFocus can return to it after focus was
        /// cleared.
        /// </summary>
        internal int mLastFocus = -1;
        internal string mBackground;
        internal CScene mBackgroundScene;
        internal TColor mBackColor = new TColor(1f);
        internal Callback mAcceptCallback;
        internal Callback mCancelCallback;
        internal Callback mCloseCallback;
        internal Callback mGainFocusCallback;
        internal Callback mLoseFocusCallback;
        /// <summary>
        /// The drawing code creates and updates these sprites, and it reads mBgSpriteTexture to
        /// know which texture asset the background sprite holds.
        /// </summary>
        internal CSprite mBgSprite, mHighlightSprite, mFillSprite, mTextSprite;
        internal string mBgSpriteTexture;

        /// <summary>rect is in the virtual GUI space, relative to the parent; visible=false never draws.</summary>
        public CWindow(string name, Rectangle rect, CScene scene, int renderOrder, bool visible)
        {
            mName = name;
            mRect = rect;
            mScene = scene;
            mRenderOrder = renderOrder;
            mVisible = visible;
        }

        protected virtual void OnOpen() { }
        protected virtual void OnClose() { }
        protected virtual void OnUpdate(TTime elapsed) { }

        /// <summary>Accepts the focused child (its accept callback); with no focused child, accepts the window.</summary>
        public virtual void OnAccept()
        {
            // When a child is focused, only that child's callback runs, and the window neither
            // closes nor fires its own callback.
            CWindow child = GetFocusedChild();
            if (child != null) {
                if (child.mAcceptCallback != null) {
                    child.mAcceptCallback();
                }
                return;
            }
            // CloseThis is called before the accept callback runs.
            if (mCloseOnAccept) {
                CloseThis();
            }
            if (mAcceptCallback != null) {
                mAcceptCallback();
            }
        }

        /// <summary>Closes the window if its layout says so, then fires the cancel callback.</summary>
        public virtual void OnCancel()
        {
            if (mCloseOnCancel) {
                CloseThis();
            }
            if (mCancelCallback != null) {
                mCancelCallback();
            }
        }

        public virtual void OnPause() { }
        public virtual void OnGamepadDisconnected() { }
        public virtual void OnButtonPressed(TAction action) { }
        public virtual void OnSelectUp() { MoveFocus(-1); }
        public virtual void OnSelectDown() { MoveFocus(1); }
        public virtual void OnRightStickMoveLeft(float amount) { }
        public virtual void OnRightStickMoveRight(float amount) { }

        public CWindow GetChild(string child)
        {
            // Only direct children are searched. The first child with a matching name wins, and
            // null means none matched.
            foreach (CWindow w in mChildren) {
                if (w.mName == child) {
                    return w;
                }
            }
            return null;
        }

        protected CSpinner GetSpinner(string container, string spinner)
        {
            CWindow c = GetChild(container);
            return c != null ? c.GetChild(spinner) as CSpinner : null;
        }

        protected void HideChild(string child, bool hide)
        {
            CWindow c = GetChild(child);
            if (c != null) {
                c.Hide(hide);
            }
        }

        protected void SetAcceptCallback(string child, Callback cb)
        {
            CWindow c = GetChild(child);
            if (c != null) {
                c.mAcceptCallback = cb;
            }
        }

        protected void SetGainFocusCallback(string child, Callback cb)
        {
            CWindow c = GetChild(child);
            if (c != null) {
                c.mGainFocusCallback = cb;
            }
        }

        protected void SetLoseFocusCallback(string child, Callback cb)
        {
            CWindow c = GetChild(child);
            if (c != null) {
                c.mLoseFocusCallback = cb;
            }
        }

        protected void CloseThis() { CWindowManager.Close(this); }

        /// <summary>Focuses the first child that can take focus (none if there is none).</summary>
        protected void ResetFocus() { SetFocus(NextFocusable(-1, 1)); }

        /// <summary>Focuses the child focused last, or the first one if that child cannot take focus now.</summary>
        protected void RestoreFocus()
        {
            // The remembered child is checked again because it may have been hidden or made
            // unfocusable since.
            if (mLastFocus >= 0 && mChildren[mLastFocus].IsFocusable()) {
                SetFocus(mLastFocus);
            } else {
                ResetFocus();
            }
        }

        public void SetBackground(string textureAsset)
        {
            mBackground = textureAsset;
            mBackgroundScene = null;
        }

        /// <summary>Draws the scene's render target as this window's background.</summary>
        protected void SetBackgroundFromRenderTarget(CScene scene)
        {
            // A background is either an asset or a scene's render target, so setting one clears
            // the other.
            mBackgroundScene = scene;
            mBackground = null;
        }

        public void Hide(bool hide) { mHidden = hide; }
        public bool CanGetFocus() { return mCanGetFocus; }
        public void SetCanGetFocus(bool can) { mCanGetFocus = can; }

        /// <summary>Position and size in back-buffer pixels.</summary>
        public int GetX() { return (int)(GetVirtualX() * CWindowManager.GetScaleX()); }
        public int GetY() { return (int)(GetVirtualY() * CWindowManager.GetScaleY()); }
        public int GetWidth() { return (int)(mRect.Width * CWindowManager.GetScaleX()); }
        public int GetHeight() { return (int)(mRect.Height * CWindowManager.GetScaleY()); }

        /// <summary>
        /// Offsets add up the parent chain, so a child at X 20 inside a window at X 100 is at
        /// virtual X 120.
        /// </summary>
        internal int GetVirtualX() { return mRect.X + (mParent != null ? mParent.GetVirtualX() : 0); }
        internal int GetVirtualY() { return mRect.Y + (mParent != null ? mParent.GetVirtualY() : 0); }

        internal bool IsFocusable() { return mCanGetFocus && !mHidden; }

        internal CWindow GetFocusedChild()
        {
            // A focused child that has since been hidden counts as no focus, but mFocus is not
            // cleared.
            return (mFocus >= 0 && mChildren[mFocus].IsFocusable()) ? mChildren[mFocus] : null;
        }

        internal void AddChild(CWindow child)
        {
            child.mParent = this;
            mChildren.Add(child);
        }

        /// <summary>Next focusable child index from 'from' in direction dir, wrapping; -1 if none.</summary>
        int NextFocusable(int from, int dir)
        {
            int n = mChildren.Count;
            // With no children the loop is skipped, so the modulo never divides by zero.
            for (int k = 1; k <= n; k++) {
                // Going backwards from none starts at 0, so the search begins at the last child,
                // and adding 2n keeps the value non-negative before the modulo. For example, with
                // 4 children: from -1 and dir 1 checks 0 first; from -1 and dir -1 checks 3 first;
                // from 2 and dir 1 checks 3, 0, 1 and then 2 itself.
                int i = ((from < 0 && dir < 0 ? 0 : from) + dir * k + 2 * n) % n;
                if (mChildren[i].IsFocusable()) {
                    return i;
                }
            }
            return -1;
        }

        void MoveFocus(int dir)
        {
            int next = NextFocusable(mFocus, dir);
            // The sound plays only when focus really moves. With no focusable child, focus is
            // cleared silently.
            if (next >= 0 && next != mFocus) {
                CWindowManager.PlaySelectSound();
            }
            SetFocus(next);
        }

        void SetFocus(int index)
        {
            // Refocusing the same child fires no callbacks.
            if (index == mFocus) {
                return;
            }
            CWindow old = mFocus >= 0 ? mChildren[mFocus] : null;
            mFocus = index;
            if (index >= 0) {
                mLastFocus = index;
            }
            // The old child loses focus before the new one gains it.
            if (old != null && old.mLoseFocusCallback != null) {
                old.mLoseFocusCallback();
            }
            if (index >= 0 && mChildren[index].mGainFocusCallback != null) {
                mChildren[index].mGainFocusCallback();
            }
        }

        /// <summary>Left/right on the focused child: steps its spinner (the child itself or one inside it).</summary>
        internal void StepSpinner(int delta)
        {
            CWindow child = GetFocusedChild();
            if (child == null) {
                return;
            }
            CSpinner spinner = child as CSpinner;
            // Only the child itself or its first direct child that is a spinner is stepped;
            // spinners nested deeper are not searched for.
            for (int i = 0; spinner == null && i < child.mChildren.Count; i++) {
                spinner = child.mChildren[i] as CSpinner;
            }
            // The sound plays only when the step changed the value, not when the spinner is
            // already at a limit.
            if (spinner != null && spinner.Step(delta)) {
                CWindowManager.PlaySelectSound();
            }
        }

        internal void DoOpen()
        {
            // Each hook runs on the parent before its children, depth first.
            OnOpen();
            foreach (CWindow c in mChildren) {
                c.DoOpen();
            }
        }

        internal void DoClose()
        {
            OnClose();
            foreach (CWindow c in mChildren) {
                c.DoClose();
            }
        }

        internal void DoUpdate(TTime elapsed)
        {
            OnUpdate(elapsed);
            foreach (CWindow c in mChildren) {
                c.DoUpdate(elapsed);
            }
        }

        /// <summary>
        /// mFocus is set to -1 directly, so no lose-focus callback fires for the previously focused
        /// child, and the first focusable child then gains focus.
        /// </summary>
        internal void ResetFocusOnOpen() { mFocus = -1; ResetFocus(); }
    }
}
