using System;
using System.Collections.Generic;
using System.IO;
using AvatarRacedrome;
using Framework;
using Framework.Gui;
using Framework.Input;
using Framework.Logic;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;

/// <summary>
/// The championship (full version): the short one through its three events, the human car driven to
/// the line; the progress save and continue; trophies and scores. Storage is a temporary folder.
/// </summary>
[Collection("Game")]
public class ChampionshipTests
{
    private readonly CGameRunner mRunner;

    public ChampionshipTests(CGameRunner runner)
    {
        mRunner = runner;
    }

    private static CWindow Win(string name) { return CWindowManager.GetWindow(name); }
    private static bool IsOpen(string name) { return Win(name).mOpen; }
    private static string Text(string window, string label) { return (CWindowManager.GetChildWindow(window, label) as CLabel).mText; }

    private static bool Frames(Func<bool> done, int max)
    {
        for (int i = 0; i < max && !done(); i++) {
            CReader.First().Poll(new KeyboardState(), new MouseState(), new GamePadState[4]);
            CReader.First().Dispatch();
            CWindowManager.Update(new TTime(16));
        }
        return done();
    }

    /// <summary>StartWindow selects and loads the profile, then opens the main menu.</summary>
    private static CPlayerProfile Start()
    {
        CWindowManager.CloseAllWindows();
        CWindowManager.OpenWindow("StartWindow");
        Assert.True(Frames(() => IsOpen("MainMenu"), 600));
        return CProfileManager.Global().GetProfile();
    }

    /// <summary>Accepts Championship on GameModeMenu with the length spinner at its first value ("3 Short").</summary>
    private static void StartChampionship()
    {
        CWindowManager.CloseAllWindows();
        CWindowManager.OpenWindow("GameModeMenu");
        CWindow menu = Win("GameModeMenu");
        for (int i = 0; i < 4; i++) {
            menu.OnSelectDown();
        }
        menu.StepSpinner(-2);
        menu.OnSelectUp();
        menu.OnAccept();
        Assert.True(IsOpen("ChampionshipWindow") && IsOpen("RacePreviewMenu") && IsOpen("CarSetupWindow"));
    }

    private static void CarSetupDone()
    {
        for (int i = 0; i < 4; i++) {
            Win("CarSetupWindow").OnSelectDown();
        }
        Win("CarSetupWindow").OnAccept();
        Assert.True(IsOpen("RacePreviewMenu") && !IsOpen("CarSetupWindow"));
    }

    /// <summary>
    /// Runs the event from the preview: the human car is placed along the racing line, half a
    /// checkpoint gap a frame, to the finish; the race's results are added to the totals, then the
    /// results and the podium are closed, which opens the standings.
    /// </summary>
    private static void RunEvent(Dictionary<string, int> totals, bool reverse)
    {
        Assert.False(Win("RacePreviewMenu").GetChild("ChangeTrack").CanGetFocus());
        Assert.False(Win("RacePreviewMenu").GetChild("ReverseTrack").CanGetFocus());
        Win("RacePreviewMenu").OnAccept();
        CRace.TParams race = CRaceWindow.GetRaceParams(false);
        Assert.Equal(2, race.mLaps);
        Assert.Equal(reverse, race.mReverseTrack);
        Assert.True(Frames(() => !IsOpen("LoadingWindow"), 600));
        Win("RaceWindow").OnAccept(); // skips the intro
        CDriver human = null;
        for (int id = 200; human == null || !human.IsHuman(); id++) {
            human = CWorld.GetEntity(id) as CDriver;
        }
        CCar car = human.GetCar();
        CCar.TParams param = car.GetParams();
        float dist = param.mStartDistance;
        Assert.True(Frames(() => {
            if (human.GetState() == CDriver.EState.RUNNING) {
                int section = 0;
                float at = dist += race.mTrackData.mCheckPointDistance * 0.5f;
                TVector3 pos, tangent, right;
                param.mSpline.GetPoint(ref section, ref at, out pos, out tangent, out right);
                CCar.TStateData state = car.GetState();
                state.mBodyState.mX = pos.mX;
                state.mBodyState.mZ = pos.mZ;
                state.mBodyState.mYaw = tangent.GetAngleXZ().mRadians;
                car.SetState(state);
            }
            return IsOpen("ChampRaceResultsWindow");
        }, 3000));
        CRaceWindow.TResults results = (Win("RaceWindow") as CRaceWindow).GetRaceResults();
        int[] points = { 10, 8, 7, 5, 4, 3, 2, 1 };
        for (int i = 0; i < 8; i++) {
            Assert.Equal(points[i], results.mDriverPoints[i]);
            totals[results.mDriverNames[i]] = totals.GetValueOrDefault(results.mDriverNames[i]) + points[i];
        }
        Assert.EndsWith(" 10", Text("ChampRaceResultsWindow", "Slot01"));
        Win("ChampRaceResultsWindow").OnAccept();
        Win("RaceWindow").OnAccept(); // ends the podium
        Assert.True(IsOpen("ChampionshipResultsWindow"));
    }

    /// <summary>The standings list every driver by points with the running totals; returns the lines.</summary>
    private static string[] Standings(Dictionary<string, int> totals, int race)
    {
        Assert.Equal("RACE " + race + "/3", Text("ChampionshipResultsWindow", "RaceNumber"));
        string[] lines = new string[8];
        int last = int.MaxValue;
        for (int i = 0; i < 8; i++) {
            lines[i] = Text("ChampionshipResultsWindow", "Slot0" + (i + 1));
            string[] cols = lines[i].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal((i + 1).ToString(), cols[0]);
            Assert.Equal(totals[cols[1]], int.Parse(cols[2]));
            Assert.True(int.Parse(cols[2]) <= last);
            last = int.Parse(cols[2]);
        }
        return lines;
    }

    [Fact]
    public void ShortChampionshipSavesContinuesAndEndsWithTheTrophyAndScore()
    {
        Assert.True(mRunner.RunUntil(() => !IsOpen("StartWindow"), 600));
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Environment.SetEnvironmentVariable("GAME_STORAGE_DIR", dir);
        Guide.SimulateTrialMode = false;
        try {
            CPlayerProfile profile = Start();
            Dictionary<string, int> totals = new Dictionary<string, int>();

            // A rally is quit from its preview through its own dialog.
            CWindowManager.CloseAllWindows();
            CChampionshipWindow.SetMode(CChampionship.EMode.RALLY);
            CWindowManager.OpenWindow("ChampionshipWindow");
            Win("RacePreviewMenu").OnCancel();
            Win("QuitRallyDialog").OnAccept();
            Assert.True(IsOpen("GameModeMenu") && !IsOpen("ChampionshipWindow"));

            // Event 1; accepting the save dialog writes the progress and the scores.
            StartChampionship();
            CarSetupDone();
            RunEvent(totals, false);
            string[] saved = Standings(totals, 1);
            Win("ChampionshipResultsWindow").OnAccept();
            Win("SaveProgressDialog").OnAccept();
            Assert.Single(Directory.GetFiles(dir, "ChampionshipShort.sav", SearchOption.AllDirectories));
            Assert.Single(Directory.GetFiles(dir, "Scores.sav", SearchOption.AllDirectories));

            // Escape on the preview asks to quit; starting again offers the save, which shows the same standings.
            Win("RacePreviewMenu").OnCancel();
            Win("QuitChampionshipDialog").OnAccept();
            Assert.True(IsOpen("GameModeMenu") && !IsOpen("ChampionshipWindow"));
            StartChampionship();
            Win("ContinueSavedGameDialog").OnAccept();
            Assert.Equal(saved, Standings(totals, 2));
            Win("ChampionshipResultsWindow").OnAccept();
            CarSetupDone();

            // Event 2; declining the save leaves the file at one event.
            RunEvent(totals, false);
            Standings(totals, 2);
            Win("ChampionshipResultsWindow").OnAccept();
            Win("SaveProgressDialog").OnCancel();
            CChampionship.TSaveGameData data = new CChampionship.TSaveGameData();
            Assert.True(profile.LoadData("ChampionshipShort.sav", ref data));
            Assert.Equal(1, data.mEventsCompleted);

            // Event 3 (reversed) ends it: the over window shows the cup, accepting it saves the trophies.
            RunEvent(totals, true);
            Standings(totals, 3);
            Win("ChampionshipResultsWindow").OnAccept();
            Assert.True(IsOpen("ChampionshipOverWindow"));
            Assert.Equal(30, totals[profile.GetPlayerName()]);
            Assert.False(Win("ChampionshipOverWindow").GetChild("GoldCup").mHidden);
            Assert.True(Win("ChampionshipOverWindow").GetChild("SilverCup").mHidden);
            Win("ChampionshipOverWindow").OnAccept();
            Win("SaveTrophiesDialog").OnAccept();
            Assert.True(IsOpen("GameModeMenu") && !IsOpen("ChampionshipWindow") && !IsOpen("ChampionshipOverWindow"));

            // A new start reads them back; the main menu shows them.
            profile = Start();
            Assert.Equal(1, profile.GetTrophies().mBeginnerChampPos);
            Assert.Equal(300, profile.GetCurrentScore());
            CWindow menu = Win("MainMenu");
            for (int i = 0; i < 3; i++) {
                menu.OnSelectDown();
            }
            menu.OnAccept();
            Assert.True(IsOpen("TrophiesWindow"));
            Assert.Equal("gui\\textures\\GoldTrophy", Win("TrophiesWindow").GetChild("BeginnerChampCup").mBackground);
            Assert.Equal("gui\\textures\\BlackTrophy", Win("TrophiesWindow").GetChild("ProChampCup").mBackground);
            Win("TrophiesWindow").OnCancel();
            menu.OnSelectUp();
            menu.OnAccept();
            Assert.True(IsOpen("HiScoresWindow"));
            Assert.Equal("300", Text("HiScoresWindow", "YourScoreNumber"));
            Win("HiScoresWindow").OnCancel();
            Assert.True(IsOpen("MainMenu") && !IsOpen("HiScoresWindow") && !IsOpen("TrophiesWindow"));
        }
        finally {
            Guide.SimulateTrialMode = true;
            Environment.SetEnvironmentVariable("GAME_STORAGE_DIR", null);
            Start();
            Directory.Delete(dir, true);
        }
    }
}
