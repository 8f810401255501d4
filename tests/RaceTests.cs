using System.Collections.Generic;
using System.Reflection;
using AvatarRacedrome;
using Framework;
using Framework.Gui;
using Framework.Input;
using Framework.Logic;
using Microsoft.Xna.Framework.Input;
using Xunit;

/// <summary>
/// Practice and single race from GameModeMenu, driven with the keys CHumanDriver binds; frames run
/// as Game1.ActiveUpdate runs them (reader poll and dispatch, then the window manager).
/// </summary>
[Collection("Game")]
public class RaceTests : System.IDisposable
{
    private readonly CGameRunner mRunner;
    private CCheckPointList mCheckPoints;

    public RaceTests(CGameRunner runner)
    {
        mRunner = runner;
    }

    /// <summary>Ends the race and leaves the game at the main menu.</summary>
    public void Dispose()
    {
        CWindowManager.CloseAllWindows();
        CWindowManager.OpenWindow("MainMenu");
    }

    private static bool IsOpen(string name) { return CWindowManager.GetWindow(name).mOpen; }

    private static object Field(object o, string name)
    {
        return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    private static CRace Race() { return Field(CWindowManager.GetWindow("RaceWindow"), "mRace") as CRace; }

    /// <summary>One 16 ms frame with these keys held.</summary>
    private static void Frame(params Keys[] keys)
    {
        CReader.First().Poll(new KeyboardState(keys), new MouseState(), new GamePadState[4]);
        CReader.First().Dispatch();
        CWindowManager.Update(new TTime(16));
    }

    private static bool Frames(System.Func<bool> done, int max, System.Func<Keys[]> keys = null)
    {
        for (int i = 0; i < max && !done(); i++) {
            Frame(keys == null ? new Keys[0] : keys());
        }
        return done();
    }

    /// <summary>Keyboard driving: throttle up to vmax, else brake; steer at the checkpoint 'ahead' of the next one.</summary>
    private Keys[] Pilot(CDriver driver, int ahead, float vmax)
    {
        CCar car = driver.GetCar();
        int size = mCheckPoints.GetListSize();
        TVector3 to = mCheckPoints.GetCheckPoint((driver.GetNextCheckPointIndex() + ahead + size) % size).GetPos() - car.GetPosition();
        float deg = TAngle.GetShortestDistance(car.GetRotation().mYaw, to.GetAngleXZ()).ToDegrees(false);
        List<Keys> keys = new List<Keys> { car.GetLinearVelocity() > vmax ? Keys.Down : Keys.Up };
        if (System.Math.Abs(deg) > 3.0f) {
            keys.Add(deg > 0.0f ? Keys.Left : Keys.Right);
        }
        return keys.ToArray();
    }

    /// <summary>GameModeMenu button 'mode' (0 practice, 1 single race), Done in CarSetupWindow, Start Race; skips the intro.</summary>
    private CHumanDriver StartRace(int mode, int secondsAfterFinish = 4)
    {
        Assert.True(mRunner.RunUntil(() => !IsOpen("StartWindow"), 600));
        CWindowManager.CloseAllWindows();
        CWindowManager.OpenWindow("GameModeMenu");
        CWindow menu = CWindowManager.GetWindow("GameModeMenu");
        for (int i = 0; i < mode; i++) {
            menu.OnSelectDown();
        }
        menu.OnAccept();
        CWindow setup = CWindowManager.GetWindow("CarSetupWindow");
        for (int i = 0; i < 4; i++) {
            setup.OnSelectDown();
        }
        setup.OnAccept(); // Done
        Assert.True(IsOpen("RacePreviewMenu") && !IsOpen("CarSetupWindow"));
        CRace.TParams param = CRaceWindow.GetRaceParams(false);
        param.mSecondsAfterFinish = secondsAfterFinish;
        CRaceWindow.SetRaceParams(param);
        CWindowManager.GetWindow("RacePreviewMenu").OnAccept(); // Start Race
        Assert.True(IsOpen("LoadingWindow"));
        // The loading window closes once the race has loaded; Enter then skips the intro orbit.
        Assert.True(Frames(() => !IsOpen("LoadingWindow"), 600));
        Assert.Equal(CRace.EState.INTRO, Race().GetState());
        Frame(Keys.Enter);
        Assert.Equal(CRace.EState.COUNTDOWN, Race().GetState());
        // The grid lights scroll in from above their place a third of the way down the screen.
        Framework.Gfx.CSprite light = Field(Field(Race(), "mGridLights"), "mLight1") as Framework.Gfx.CSprite;
        Assert.True(light.GetPosition().mY < Framework.Gfx.CEngine.GetScreenHeight() / 3);
        CHumanDriver human = null;
        for (int id = 200; human == null; id++) {
            human = CWorld.GetEntity(id) as CHumanDriver;
        }
        mCheckPoints = new CCheckPointList(human.GetCar().GetParams().mSpline, 10, 28);
        // The countdown holds the car: throttle does nothing until the lights go green.
        Assert.True(Frames(() => Race().GetState() == CRace.EState.RUNNING, 400, () => new[] { Keys.Up }));
        return human;
    }

    [Fact]
    public void PracticeRunsAndThrottleDrivesTheCarForward()
    {
        CHumanDriver human = StartRace(0);
        Assert.Null(CWorld.GetEntity(201));
        TVector3 grid = human.GetCar().GetPosition();
        Assert.True(human.GetCar().GetLinearVelocity() < 1.0f);
        Assert.Equal(-1, human.GetLapCount());
        // Up held for three seconds: the car speeds up along the track and crosses the start line
        // in front of the grid, which starts lap 0 without completing one.
        Frames(() => false, 180, () => new[] { Keys.Up });
        Assert.True(human.GetCar().GetLinearVelocity() > 8.0f);
        Assert.True(human.GetNextCheckPointIndex() > 1);
        Assert.Equal(0, human.GetLapCount());
        Assert.True((human.GetCar().GetPosition() - grid).Length() > 10.0f);
        Assert.Equal(CRace.EState.RUNNING, Race().GetState());

        // Pushed sideways at speed, the car drifts with no brake and its skid sound plays.
        CCar car = human.GetCar();
        CCar.TStateData state = car.GetState();
        TVector3 side = (car.GetRotation().mYaw + new TAngle(90, true)).GetDirectionXZ() * 15.0f;
        state.mBodyState.mVX = side.mX;
        state.mBodyState.mVZ = side.mZ;
        car.SetState(state);
        Frame();
        Assert.True((Field(car, "mSkidSound") as Framework.Audio.CSource).IsPlaying());
    }

    [Fact]
    public void SingleRaceFinishesWithTheResultsInFinishingOrder()
    {
        // A long finish delay lets every car reach the line before the race ends.
        CHumanDriver human = StartRace(1, 25);
        List<CDriver> drivers = new List<CDriver>();
        for (int id = 200; CWorld.GetEntity(id) is CDriver; id++) {
            drivers.Add(CWorld.GetEntity(id) as CDriver);
        }
        // The human in the middle of the grid plus every category-0 bot, four laps (the single race's default).
        Assert.Equal(8, drivers.Count);
        Assert.Same(human, drivers[4]);
        Assert.True(Frames(() => IsOpen("RaceResultsWindow"), 9000, () => Pilot(human, 3, 55.0f)));
        foreach (CDriver driver in drivers) {
            Assert.Equal(CDriver.EState.FINISHED, driver.GetState());
            Assert.Equal(4, driver.GetLapCount());
        }
        // Each line names a driver with no better time than the line above (equal times may come in either order).
        int best = 0;
        for (int i = 1; i <= 8; i++) {
            string line = (CWindowManager.GetChildWindow("RaceResultsWindow", "Slot0" + i) as CLabel).mText;
            CDriver driver = drivers.Find(d => line.StartsWith(i + "   " + d.GetName() + " "));
            Assert.True(driver != null, line);
            Assert.True(driver.GetTotalRaceTime().ToMilliseconds() >= best);
            best = driver.GetTotalRaceTime().ToMilliseconds();
            drivers.Remove(driver);
        }
        // Closing the results starts the podium, whose end returns to GameModeMenu.
        CWindowManager.GetWindow("RaceResultsWindow").OnAccept();
        Assert.Equal(CRace.EState.PODIUM, Race().GetState());
        Assert.True(Frames(() => !IsOpen("RaceWindow"), 2000));
        Assert.True(IsOpen("GameModeMenu"));
    }

    [Fact]
    public void RewindRestoresEarlierFramesAndDrivingBackShowsWrongWay()
    {
        CHumanDriver human = StartRace(0);
        object hud = Field(human, "mHud");
        Frames(() => false, 180, () => Pilot(human, 2, 30.0f));
        TVector3 pos = human.GetCar().GetPosition();
        int time = human.GetTotalRaceTime().ToMilliseconds();
        float distance = human.GetRaceDistance();
        FieldInfo roadCenter = typeof(CDriver).GetField("mRoadCenter", BindingFlags.NonPublic | BindingFlags.Instance);
        object center = roadCenter.GetValue(human);
        Frames(() => false, 60, () => Pilot(human, 2, 30.0f));
        Assert.True((human.GetCar().GetPosition() - pos).Length() > 10.0f);
        // Backspace held for as many frames as were driven: the timer is back where it was, the car
        // within one physics step of where it was.
        Frames(() => false, 60, () => new[] { Keys.Back });
        Assert.Equal(CRace.EState.REWINDING, Race().GetState());
        Assert.True((Field(hud, "mRewindSprite") as Framework.Gfx.CSprite).IsEnabled());
        Assert.True((human.GetCar().GetPosition() - pos).Length() < 1.0f);
        Assert.Equal(time, human.GetTotalRaceTime().ToMilliseconds());
        // The checkpoints crossed again count once, and the road borders are those of the restored segment.
        Assert.Equal(distance, human.GetRaceDistance());
        Assert.Equal(center, roadCenter.GetValue(human));
        Frame();
        Assert.Equal(CRace.EState.RUNNING, Race().GetState());
        Assert.False((Field(hud, "mRewindSprite") as Framework.Gfx.CSprite).IsEnabled());

        // Turning round and driving back over the checkpoints shows the wrong-way sign; turning
        // round again and driving on hides it.
        Framework.Gfx.CSprite wrongWay = Field(hud, "mWrongWaySprite") as Framework.Gfx.CSprite;
        Assert.False(wrongWay.IsEnabled());
        Assert.True(Frames(() => wrongWay.IsEnabled(), 1500, () => Pilot(human, -4, 6.0f)));
        Assert.True(Frames(() => !wrongWay.IsEnabled(), 1500, () => Pilot(human, 3, 6.0f)));
    }
}
