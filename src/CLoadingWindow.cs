using System;
using Microsoft.Xna.Framework;
using Framework;
using Framework.Gfx;
using Framework.Gui;

/// <summary>
/// Shown while a race loads. It opens the race window (split screen or not), shows the loading
/// progress of its race and closes itself once the race has loaded.
/// </summary>
public class CLoadingWindow : CWindow
{
    private static bool mSplitScreen;

    public CLoadingWindow(string name, Rectangle rect, int renderOrder)
        : base(name, rect, CEngine.GetScene((int)ESceneId.MAIN), renderOrder, true)
    {
    }

    public static CWindow Create(string name, Rectangle rect, int renderOrder)
    {
        return new CLoadingWindow(name, rect, renderOrder);
    }

    public static void SetSplitScreen(bool split)
    {
        mSplitScreen = split;
    }

    private static string GetRaceWindowName()
    {
        return mSplitScreen ? "SplitScreenRaceWindow" : "RaceWindow";
    }

    protected override void OnOpen()
    {
        CProgressBar bar = GetChild("Progress") as CProgressBar;
        if (bar != null) {
            bar.SetPercentComplete(0.0f);
        }
        CWindowManager.OpenWindow(GetRaceWindowName());
    }

    protected override void OnClose()
    {
    }

    protected override void OnUpdate(TTime elapsed)
    {
        float percent;
        if (CRaceWindow.IsLoading(GetRaceWindowName(), out percent)) {
            CProgressBar bar = GetChild("Progress") as CProgressBar;
            if (bar != null) {
                bar.SetPercentComplete(percent);
            }
        } else {
            CloseThis();
        }
    }
}
