/*
 * Drives the front-end windows through the shared game runner. Each fact sends accept, cancel and
 * selection input or calls a child's accept callback, then checks the open windows, the profile
 * and the preferences. Facts that change the storage folder, the device or the trial mode put it
 * back in a finally block.
 */
using System;
using System.IO;
using Framework.Gui;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

/// <summary>
/// The front-end jobs outside racing, through the windows Game1 registers: the start window's
/// device paths, the options saved or discarded, Exit and the trial gates.
/// </summary>
[Collection("Game")]
public class FrontEndTests
{
    /// <summary>
    /// The runner comes from the Game collection's fixture, so one running game and its window
    /// state serve every fact in the collection.
    /// </summary>
    private readonly CGameRunner mRunner;

    public FrontEndTests(CGameRunner runner)
    {
        mRunner = runner;
        // Waits up to 600 frames for the start window to close, so no fact begins while it is
        // still running.
        Assert.True(mRunner.RunUntil(() => !IsOpen("StartWindow"), 600));
    }

    private static bool IsOpen(string name) { return CWindowManager.GetWindow(name).mOpen; }

    /// <summary>
    /// Each options row is a child of OptionsMenu named after the row, and it holds a spinner named
    /// row + Spinner.
    /// </summary>
    private static CSpinner Spinner(string row) { return CWindowManager.GetChildWindow("OptionsMenu", row).GetChild(row + "Spinner") as CSpinner; }

    /// <summary>Runs the start window again, as BuyWindow does, until the main menu is open.</summary>
    private void Restart()
    {
        CWindowManager.CloseAllWindows();
        CWindowManager.OpenWindow("StartWindow");
        Assert.True(mRunner.RunUntil(() => IsOpen("MainMenu"), 600));
    }

    [Fact]
    public void OptionsSavedThroughTheDialogComeBackWhenTheStartWindowLoadsANewProfile()
    {
        // A fresh random folder holds no earlier save. StorageDevice reads GAME_STORAGE_DIR in its
        // constructor, so the variable is set before the start window runs.
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Environment.SetEnvironmentVariable("GAME_STORAGE_DIR", dir);
        try {
            Restart();
            CWindowManager.OpenWindow("OptionsMenu");
            CWindowManager.GetChildWindow("OptionsMenu", "SaveChanges").mAcceptCallback();
            Assert.False(IsOpen("OptionsMenu")); // nothing changed: no dialog

            CWindowManager.OpenWindow("OptionsMenu");
            Spinner("Speed").SetValue(1);
            Spinner("MusicVolume").SetValue(2);
            CWindowManager.GetChildWindow("OptionsMenu", "SaveChanges").mAcceptCallback();
            CWindowManager.GetWindow("SavePreferencesDialog").OnAccept();
            Assert.False(IsOpen("OptionsMenu"));
            // OpenContainer puts files under <folder>/<title>, so Game is the container title
            // here.
            Assert.True(File.Exists(Path.Combine(dir, "Game", "Preferences.sav")));

            // The defaults give MPH, so reading KMH after Restart shows the saved file was loaded
            // rather than the values left in memory.
            COptionsMenu.ApplyDefaultPreferences();
            Assert.Equal("MPH", COptionsMenu.GetSpeedFormat());
            Restart();
            Assert.Equal("KMH", COptionsMenu.GetSpeedFormat());
            Assert.False(COptionsMenu.GetSpeedIsMPH());
            Assert.Equal(2, Spinner("MusicVolume").GetValue());
        }
        finally {
            // The variable is cleared and the start window is run again before the folder is
            // deleted, so the next profile load uses the default folder.
            Environment.SetEnvironmentVariable("GAME_STORAGE_DIR", null);
            Restart();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void EscapeWithChangesAsksAndTheDiscardDialogRestoresTheSnapshotAndTheVolume()
    {
        CWindowManager.CloseAllWindows();
        CWindowManager.OpenWindow("MainMenu");
        CWindowManager.OpenWindow("OptionsMenu");
        CWindow options = CWindowManager.GetWindow("OptionsMenu");
        int volume = Spinner("SoundVolume").GetValue();
        // Stepping up from 0 and down otherwise makes sure the value really changes. The FX gain
        // then differs from value / 10 (e.g. 7 gives 0.7), which shows the change applies at once.
        options.StepSpinner(volume > 0 ? -1 : 1); // the first row has the focus
        Assert.NotEqual(volume / 10f, Framework.Audio.CEngine.GetGain("FX"));

        // Cancel with unsaved changes asks first. Accepting the discard dialog restores both the
        // spinner and the FX gain.
        options.OnCancel();
        Assert.True(IsOpen("DiscardChangesDialog"));
        CWindowManager.GetWindow("DiscardChangesDialog").OnAccept();
        Assert.False(IsOpen("OptionsMenu"));
        Assert.Equal(volume, Spinner("SoundVolume").GetValue());
        Assert.Equal(volume / 10f, Framework.Audio.CEngine.GetGain("FX"));
    }

    [Fact]
    public void ExitInTrialOpensBuyWindowWhoseEscapeGoesBackToTheMainMenuAndInTheFullVersionQuits()
    {
        CWindowManager.CloseAllWindows();
        CWindowManager.OpenWindow("MainMenu");
        // Trial mode is on here, and each finally block turns it back on, so Exit leads to
        // BuyWindow instead of quitting.
        CWindowManager.GetChildWindow("MainMenu", "Exit").mAcceptCallback();
        Assert.False(IsOpen("MainMenu"));
        Assert.True(IsOpen("BuyWindow"));
        CWindowManager.GetWindow("BuyWindow").OnCancel();
        Assert.True(IsOpen("StartWindow"));
        Assert.True(mRunner.RunUntil(() => IsOpen("MainMenu"), 600));

        Guide.SimulateTrialMode = false;
        try {
            CWindowManager.GetChildWindow("MainMenu", "Exit").mAcceptCallback();
            // No window left: Game1 exits when the window manager says so.
            Assert.Null(CWindowManager.GetTopWindow());
        }
        finally {
            Guide.SimulateTrialMode = true;
            CWindowManager.OpenWindow("MainMenu");
        }
    }

    [Fact]
    public void InTrialAGatedModeOpensFeatureNotAvailableWhilePracticeStarts()
    {
        CWindowManager.CloseAllWindows();
        CWindowManager.OpenWindow("GameModeMenu");
        CWindow menu = CWindowManager.GetWindow("GameModeMenu");
        // Three steps down reach Championship. In trial the FullVersion marker shows and the mode
        // is refused.
        for (int i = 0; i < 3; i++) {
            menu.OnSelectDown();
        }
        Assert.False(CWindowManager.GetChildWindow("GameModeMenu", "FullVersion").mHidden);
        menu.OnAccept(); // Championship
        Assert.True(IsOpen("FeatureNotAvailableDialog"));
        Assert.False(IsOpen("ChampionshipWindow"));
        CWindowManager.GetWindow("FeatureNotAvailableDialog").OnCancel();

        // Going back up three rows reaches Practice, which is not gated and opens its race
        // preview.
        for (int i = 0; i < 3; i++) {
            menu.OnSelectUp();
        }
        menu.OnAccept(); // Practice
        Assert.False(IsOpen("FeatureNotAvailableDialog"));
        Assert.False(IsOpen("GameModeMenu"));
        Assert.True(IsOpen("RacePreviewMenu"));
        CWindowManager.CloseAllWindows();
        CWindowManager.OpenWindow("MainMenu");
    }

    [Fact]
    public void WithoutADeviceCancelAsksAgainAndAcceptReachesTheMainMenuWithSavingOff()
    {
        // With GAME_STORAGE_DEVICE set to none, the start window ends up offering to proceed
        // without saving.
        Environment.SetEnvironmentVariable("GAME_STORAGE_DEVICE", "none");
        try {
            CWindowManager.CloseAllWindows();
            CWindowManager.OpenWindow("StartWindow");
            Assert.True(mRunner.RunUntil(() => IsOpen("ProceedWithoutSavingDialog"), 100));
            CWindowManager.GetWindow("ProceedWithoutSavingDialog").OnCancel();
            // Cancel does not proceed: the same dialog comes back within 100 frames.
            Assert.True(mRunner.RunUntil(() => IsOpen("ProceedWithoutSavingDialog"), 100));
            CWindowManager.GetWindow("ProceedWithoutSavingDialog").OnAccept();
            Assert.True(mRunner.RunUntil(() => IsOpen("MainMenu"), 600));
            Assert.False(CProfileManager.Global().GetProfile().IsSavingEnabled());
        }
        finally {
            Environment.SetEnvironmentVariable("GAME_STORAGE_DEVICE", null);
            Restart();
        }
    }

    [Fact]
    public void ADialogStaysAboveAWindowOpenedAfterIt()
    {
        // The start window's no-profile path opens its dialog and then the main menu.
        CWindowManager.CloseAllWindows();
        // The dialog opened first stays on top even though MainMenu opens after it. Accepting the
        // dialog leaves MainMenu on top.
        CWindowManager.OpenWindow("ProfileNotSignedInDialog");
        CWindowManager.OpenWindow("MainMenu");
        Assert.Same(CWindowManager.GetWindow("ProfileNotSignedInDialog"), CWindowManager.GetTopWindow());
        CWindowManager.GetWindow("ProfileNotSignedInDialog").OnAccept();
        Assert.Same(CWindowManager.GetWindow("MainMenu"), CWindowManager.GetTopWindow());
    }
}
