using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Framework.Gfx;

namespace Framework.Gui
{
    /// <summary>A line of text.</summary>
    public class CLabel : CWindow
    {
        internal string mText;
        internal TColor mColor = new TColor(1f);
        internal bool mCentered;
        internal float mTextScale = 1f;

        public CLabel(string name, Rectangle rect, CScene scene, int renderOrder) : base(name, rect, scene, renderOrder, true) { }

        /// <summary>null clears the text.</summary>
        public void ChangeText(string text) { mText = text; }
        public TColor GetColor() { return mColor; }
        public void ChangeColor(TColor c) { mColor = c; }
    }

    /// <summary>A label that takes focus and is accepted with the accept action.</summary>
    public class CButton : CLabel
    {
        public CButton(string name, Rectangle rect, CScene scene, int renderOrder) : base(name, rect, scene, renderOrder)
        {
            mCanGetFocus = true;
        }
    }

    /// <summary>A value picker: an index between min and max, shown by its label from the layout (the number if it has none).</summary>
    public class CSpinner : CWindow
    {
        public delegate void ChangeValueCallback(int newValue);

        internal List<string> mLabels = new List<string>();
        internal int mValue;
        internal int mMin;
        internal int mMax;
        ChangeValueCallback mChangeCallback;

        public CSpinner(string name, Rectangle rect, CScene scene, int renderOrder) : base(name, rect, scene, renderOrder, true) { }

        public void SetChangeValueCallback(ChangeValueCallback cb) { mChangeCallback = cb; }
        public void SetMaxValue(int max) { mMax = max; mValue = System.Math.Min(mValue, max); }
        public void SetMinValue(int min) { mMin = min; mValue = System.Math.Max(mValue, min); }
        public int GetValue() { return mValue; }

        /// <summary>Sets the index without firing the change callback.</summary>
        public void SetValue(int index) { mValue = System.Math.Clamp(index, mMin, mMax); }

        /// <summary>Selects the value whose label is 'label'; unknown labels change nothing.</summary>
        public void SetValue(string label)
        {
            for (int i = mMin; i <= mMax; i++) {
                if (GetLabel(i) == label) {
                    mValue = i;
                    return;
                }
            }
        }

        public string GetValueLabel() { return GetLabel(mValue); }

        internal string GetLabel(int i) { return i >= 0 && i < mLabels.Count ? mLabels[i] : i.ToString(); }

        /// <summary>User change by delta, stopping at the limits; fires the callback when the value changed.</summary>
        internal bool Step(int delta)
        {
            int v = System.Math.Clamp(mValue + delta, mMin, mMax);
            if (v == mValue) {
                return false;
            }
            mValue = v;
            if (mChangeCallback != null) {
                mChangeCallback(v);
            }
            return true;
        }
    }

    /// <summary>A horizontal bar filled by a fraction 0..1.</summary>
    public class CProgressBar : CWindow
    {
        internal float mPercent;
        internal TColor mColor = new TColor(1f);

        public CProgressBar(string name, Rectangle rect, CScene scene, int renderOrder) : base(name, rect, scene, renderOrder, true) { }

        public void SetPercentComplete(float fraction) { mPercent = fraction; }
    }

    /// <summary>A message window answered with accept or cancel: it closes itself and reports the result.</summary>
    public class CDialog : CWindow
    {
        public enum EResult { ACCEPTED, CANCELLED }
        public delegate void ResultCallback(EResult result);

        internal ResultCallback mDialogCallback;

        public CDialog(string name, Rectangle rect, CScene scene, int renderOrder) : base(name, rect, scene, renderOrder, true)
        {
            mCloseOnAccept = true;
            mCloseOnCancel = true;
        }

        public override void OnAccept()
        {
            bool acceptsWindow = GetFocusedChild() == null;
            base.OnAccept();
            if (acceptsWindow && mDialogCallback != null) {
                mDialogCallback(EResult.ACCEPTED);
            }
        }

        public override void OnCancel()
        {
            base.OnCancel();
            if (mDialogCallback != null) {
                mDialogCallback(EResult.CANCELLED);
            }
        }
    }
}
