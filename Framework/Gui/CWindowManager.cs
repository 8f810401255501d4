/*
 * Keeps a static registry of windows built from XML layouts, plus a list of the open ones whose
 * last entry receives menu input. LoadWindow parses a layout, Build walks its elements recursively
 * and picks a registered creator by class or name, or else a built-in type by element tag, and
 * AddWindow stores the root by name. OpenWindow and Close keep the open list in step with each
 * window's mOpen flag, inserting ordinary windows below any open dialogs. Update runs each frame:
 * it updates the open windows from a snapshot, then hands all windows and the open list to
 * CGuiDraw.Sync once Init has set a scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Framework.Gfx;

namespace Framework.Gui
{
    /// <summary>Builds a window (or child element) of a registered class from its layout name and rect.</summary>
    public delegate CWindow CreateWindowCallback(string name, Rectangle rect, int renderOrder);

    /// <summary>
    /// Owns every window: loads layouts, opens and closes windows, routes menu input to the window
    /// opened last, updates every open window each frame and draws them in render order.
    /// </summary>
    public static class CWindowManager
    {
        /// <summary>
        /// Loaded root windows keyed by name; adding another window with the same name replaces the
        /// earlier one, which then can no longer be reached by name.
        /// </summary>
        static Dictionary<string, CWindow> mWindows = new Dictionary<string, CWindow>();
        /// <summary>
        /// Creators keyed by layout class or element name; Build checks these before falling back
        /// to the built-in type chosen by element tag.
        /// </summary>
        static Dictionary<string, CreateWindowCallback> mCreators = new Dictionary<string, CreateWindowCallback>();
        /// <summary>
        /// Open windows in stacking order, bottom first. Every open dialog sits after every open
        /// non-dialog, because OpenWindow appends dialogs and inserts other windows below the
        /// trailing dialogs.
        /// </summary>
        static List<CWindow> mOpen = new List<CWindow>();
        /// <summary>
        /// Virtual GUI size used by GetScaleX and GetScaleY; these defaults apply until Init
        /// replaces them.
        /// </summary>
        static int mVirtualWidth = 1280;
        static int mVirtualHeight = 720;
        static string mSelectSound;
        static string mEnterSound;
        /// <summary>
        /// Starts false, so no sound plays before Init; EnableSounds toggles it afterwards.
        /// </summary>
        static bool mSoundsEnabled;
        /// <summary>
        /// Set only by Init; while it is null, Update skips the pad check and drawing, and Build
        /// gives top-level elements a null scene.
        /// </summary>
        static CScene mScene;

        /// <summary>Sets the virtual GUI space, the focus-move and accept sounds, and binds menu input.</summary>
        public static void Init(int virtualWidth, int virtualHeight, string selectSound, string enterSound)
        {
            mVirtualWidth = virtualWidth;
            mVirtualHeight = virtualHeight;
            mSelectSound = selectSound;
            mEnterSound = enterSound;
            mSoundsEnabled = true;
            // The GUI uses graphics scene 2; layouts loaded before this call keep the null scene
            // that Build read at the time.
            mScene = Framework.Gfx.CEngine.GetScene(2);
            CGuiInput.Register();
        }

        /// <summary>
        /// Registering the same key again replaces the earlier creator; only layouts built
        /// afterwards use it.
        /// </summary>
        public static void RegisterWindowCreatorCallback(string name, CreateWindowCallback creator) { mCreators[name] = creator; }

        /// <summary>Loads a layout (path with either slash, relative to the program folder) and registers its window.</summary>
        public static CWindow LoadWindow(string xmlPath, int priority)
        {
            // Backslashes become forward slashes so layout paths written with either separator
            // resolve; an absolute xmlPath makes Path.Combine ignore the base folder.
            string path = Path.Combine(AppContext.BaseDirectory, xmlPath.Replace('\\', '/'));
            XmlDocument doc = new XmlDocument();
            // Load throws on a missing file or malformed XML before anything is registered.
            doc.Load(path);
            // A layout may draw above windows of the same priority with order="n" (LoadingWindow over RaceWindow).
            CWindow w = Build(doc.DocumentElement, null, Int(doc.DocumentElement, "order", priority));
            // Only the root is registered, under its name attribute; its children are reached
            // through GetChildWindow.
            AddWindow(w);
            return w;
        }

        public static void AddWindow(CWindow w) { mWindows[w.mName] = w; }

        public static CWindow GetWindow(string name)
        {
            CWindow w;
            // Unknown names give null, which every by-name helper below treats as a silent no-op.
            return mWindows.TryGetValue(name, out w) ? w : null;
        }

        public static CWindow GetChildWindow(string window, string child)
        {
            CWindow w = GetWindow(window);
            return w != null ? w.GetChild(child) : null;
        }

        /// <summary>Opens a closed window on top of the others (below open dialogs: they stay modal); an open one stays as it is.</summary>
        public static void OpenWindow(string name)
        {
            CWindow w = GetWindow(name);
            // Reopening an open window is ignored, so its place in the stack and its focus are
            // kept.
            if (w == null || w.mOpen) {
                return;
            }
            w.mOpen = true;
            int at = mOpen.Count;
            // Example: with open list [Menu, Dialog1, Dialog2] and a non-dialog opening, at starts
            // at 3 and steps back past both dialogs to 1, giving [Menu, New, Dialog1, Dialog2], so
            // Dialog2 keeps input. A dialog skips the loop and goes on top.
            while (!(w is CDialog) && at > 0 && mOpen[at - 1] is CDialog) {
                at--;
            }
            mOpen.Insert(at, w);
            // DoOpen runs with the window already flagged and listed; the flag is checked again
            // afterwards, and focus is reset only if the window is still open.
            w.DoOpen();
            if (w.mOpen) {
                w.ResetFocusOnOpen();
            }
        }

        public static void CloseWindow(string name)
        {
            CWindow w = GetWindow(name);
            if (w != null) {
                Close(w);
            }
        }

        internal static void Close(CWindow w)
        {
            // Closing a closed window does nothing, so the close callback runs once per opening.
            if (!w.mOpen) {
                return;
            }
            // The flag and list entry are cleared before DoClose and the callback, so a callback
            // that reopens this window goes through OpenWindow's full path and is not undone here.
            w.mOpen = false;
            mOpen.Remove(w);
            w.DoClose();
            if (w.mCloseCallback != null) {
                w.mCloseCallback();
            }
        }

        /// <summary>Closes from the bottom up, so a controller window (ChampionshipWindow) removes its callbacks first.</summary>
        public static void CloseAllWindows()
        {
            // Reads index 0 of the live list on each pass, so windows that close callbacks open
            // are closed too before this returns.
            while (mOpen.Count > 0) {
                Close(mOpen[0]);
            }
        }

        /// <summary>
        /// Opening or closing a child only toggles its hidden flag; children never enter the open
        /// list.
        /// </summary>
        public static void OpenChildWindow(string window, string child) { HideChildWindow(window, child, false); }
        public static void CloseChildWindow(string window, string child) { HideChildWindow(window, child, true); }

        public static void HideChildWindow(string window, string child, bool hide)
        {
            CWindow c = GetChildWindow(window, child);
            if (c != null) {
                c.Hide(hide);
            }
        }

        public static void EnableChildWindowFocus(string window, string child, bool enable)
        {
            CWindow c = GetChildWindow(window, child);
            if (c != null) {
                c.SetCanGetFocus(enable);
            }
        }

        public static void SetAcceptCallback(string window, CWindow.Callback cb)
        {
            CWindow w = GetWindow(window);
            if (w != null) {
                // A callback for an unknown window is silently dropped, as with the other setters.
                w.mAcceptCallback = cb;
            }
        }

        public static void SetAcceptCallback(string window, string child, CWindow.Callback cb)
        {
            CWindow c = GetChildWindow(window, child);
            if (c != null) {
                c.mAcceptCallback = cb;
            }
        }

        public static void SetCancelCallback(string window, CWindow.Callback cb)
        {
            CWindow w = GetWindow(window);
            if (w != null) {
                w.mCancelCallback = cb;
            }
        }

        public static void SetCloseCallback(string window, CWindow.Callback cb)
        {
            CWindow w = GetWindow(window);
            if (w != null) {
                w.mCloseCallback = cb;
            }
        }

        public static void SetDialogCallback(string window, CDialog.ResultCallback cb)
        {
            // The as-cast makes this a no-op when the named window is not a CDialog.
            CDialog d = GetWindow(window) as CDialog;
            if (d != null) {
                d.mDialogCallback = cb;
            }
        }

        public static void EnableSounds(bool enable) { mSoundsEnabled = enable; }

        /// <summary>
        /// Example: a 1920-pixel-wide screen over the default 1280 virtual width gives 1.5.
        /// </summary>
        public static float GetScaleX() { return Framework.Gfx.CEngine.GetScreenWidth() / (float)mVirtualWidth; }
        public static float GetScaleY() { return Framework.Gfx.CEngine.GetScreenHeight() / (float)mVirtualHeight; }

        /// <summary>Updates every open window (and its children) and draws them; false when none is open.</summary>
        public static bool Update(TTime elapsed)
        {
            // Without Init (tests that only load layouts) there is no pad check and no drawing.
            if (mScene != null) {
                CGuiInput.CheckGamepad();
            }
            // A snapshot keeps the loop stable when updates open or close windows; the mOpen check
            // skips a window closed earlier this frame, and windows opened during the loop first
            // update next frame.
            foreach (CWindow w in mOpen.ToArray()) {
                if (w.mOpen) {
                    w.DoUpdate(elapsed);
                }
            }
            if (mScene != null) {
                // Runs after all updates, with every registered window as well as the open list,
                // so drawing reflects this frame's state.
                CGuiDraw.Sync(mWindows.Values, mOpen);
            }
            return mOpen.Count > 0;
        }

        /// <summary>The window that gets menu input: the one opened last.</summary>
        internal static CWindow GetTopWindow() { return mOpen.Count > 0 ? mOpen[mOpen.Count - 1] : null; }

        internal static CScene GetScene() { return mScene; }

        internal static void PlaySelectSound() { PlaySound(mSelectSound); }
        internal static void PlayEnterSound() { PlaySound(mEnterSound); }

        static void PlaySound(string sample)
        {
            // A null sample name means that event plays no sound.
            if (mSoundsEnabled && sample != null) {
                Framework.Audio.CEngine.PlaySound(sample);
            }
        }

        /// <summary>Builds a layout element and its children; 'class' (or else the name) picks a registered creator.</summary>
        static CWindow Build(XmlElement e, CWindow parent, int renderOrder)
        {
            string name = e.GetAttribute("name");
            Rectangle rect = new Rectangle(Int(e, "x", 0), Int(e, "y", 0), Int(e, "w", 0), Int(e, "h", 0));
            // Children share their parent's scene; roots take the manager's scene.
            CScene scene = parent != null ? parent.mScene : mScene;
            // An explicit class wins over the name, so several elements can share one creator
            // while a uniquely named element can still have its own.
            string key = e.HasAttribute("class") ? e.GetAttribute("class") : name;
            CreateWindowCallback creator;
            CWindow w;
            if (mCreators.TryGetValue(key, out creator)) {
                // The creator gets no scene, parent or element; the attributes below are still
                // applied to whatever it returns.
                w = creator(name, rect, renderOrder);
            } else {
                // Without a creator, the element tag picks the type, and any other tag becomes a
                // plain CWindow.
                switch (e.Name) {
                    case "Dialog": w = new CDialog(name, rect, scene, renderOrder); break;
                    case "Label": w = new CLabel(name, rect, scene, renderOrder); break;
                    case "Button": w = new CButton(name, rect, scene, renderOrder); break;
                    case "Spinner": w = new CSpinner(name, rect, scene, renderOrder); break;
                    case "ProgressBar": w = new CProgressBar(name, rect, scene, renderOrder); break;
                    default: w = new CWindow(name, rect, scene, renderOrder, true); break;
                }
            }
            if (parent != null) {
                parent.AddChild(w);
            }
            // Hidden only when the value is exactly "1"; any other value, or no attribute, shows
            // it.
            w.mHidden = e.GetAttribute("hidden") == "1";
            if (e.HasAttribute("focus")) {
                // Without the attribute, focus stays at whatever the window's type set.
                w.mCanGetFocus = e.GetAttribute("focus") == "1";
            }
            if (e.HasAttribute("close")) {
                string close = e.GetAttribute("close");
                // "both" sets both flags; any other value clears both.
                w.mCloseOnAccept = close == "accept" || close == "both";
                w.mCloseOnCancel = close == "cancel" || close == "both";
            }
            if (e.HasAttribute("background")) {
                w.mBackground = e.GetAttribute("background");
            }
            if (e.HasAttribute("bgcolor")) {
                w.mBackColor = Color(e.GetAttribute("bgcolor"));
            }
            CLabel label = w as CLabel;
            if (label != null) {
                label.mText = e.GetAttribute("text");
                label.mCentered = e.GetAttribute("align") == "center";
                if (e.HasAttribute("color")) {
                    label.mColor = Color(e.GetAttribute("color"));
                }
                if (e.HasAttribute("scale")) {
                    // Invariant culture, so "0.5" parses the same under any machine locale.
                    label.mTextScale = float.Parse(e.GetAttribute("scale"), System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            CSpinner spinner = w as CSpinner;
            if (spinner != null) {
                if (e.HasAttribute("values")) {
                    // Split on the pipe, so "Easy|Normal|Hard" gives three labels.
                    spinner.mLabels.AddRange(e.GetAttribute("values").Split('|'));
                }
                spinner.mMin = Int(e, "min", 0);
                // Example: three values and no max attribute give max 2; with no values, max
                // defaults to -1. Value defaults to min, and the three are not checked against
                // each other.
                spinner.mMax = Int(e, "max", spinner.mLabels.Count - 1);
                spinner.mValue = Int(e, "value", spinner.mMin);
            }
            CProgressBar bar = w as CProgressBar;
            if (bar != null && e.HasAttribute("color")) {
                bar.mColor = Color(e.GetAttribute("color"));
            }
            foreach (XmlNode n in e.ChildNodes) {
                if (n is XmlElement) {
                    // Children get the root's render order; text, comment and whitespace nodes are
                    // skipped.
                    Build((XmlElement)n, w, renderOrder);
                }
            }
            return w;
        }

        static int Int(XmlElement e, string attr, int def)
        {
            // A missing attribute gives the default; a present one must parse as an integer, or
            // int.Parse throws.
            return e.HasAttribute(attr) ? int.Parse(e.GetAttribute(attr)) : def;
        }

        /// <summary>"r g b" or "r g b a", floats 0..1.</summary>
        static TColor Color(string s)
        {
            string[] p = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Missing components stay 1, so "1 0 0" is opaque red; parts beyond the fourth are
            // ignored.
            float[] f = new float[4] { 1, 1, 1, 1 };
            for (int i = 0; i < p.Length && i < 4; i++) {
                f[i] = float.Parse(p[i], System.Globalization.CultureInfo.InvariantCulture);
            }
            return new TColor(f[0], f[1], f[2], f[3]);
        }
    }
}
