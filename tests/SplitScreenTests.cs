using AvatarRacedrome;
using Framework;
using Framework.Gfx;
using Framework.Gui;
using Framework.Input;
using Framework.Logic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

/// <summary>
/// The split-screen job: Play, Split Screen, Player2StartWindow, CarSetupWindow2, RacePreviewMenu,
/// LoadingWindow, then a SplitScreenRaceWindow race of two human cars to the results and back.
/// </summary>
[Collection("Game")]
public class SplitScreenTests
{
    private readonly CGameRunner mRunner;

    public SplitScreenTests(CGameRunner runner)
    {
        mRunner = runner;
    }

    private static bool IsOpen(string name) { return CWindowManager.GetWindow(name).mOpen; }

    private static string Text(string window, string child)
    {
        return (CWindowManager.GetChildWindow(window, child) as CLabel).mText;
    }

    /// <summary>Feeds one frame of device state to a reader through its own Poll and Dispatch.</summary>
    private static void Feed(CReader reader, KeyboardState keys, GamePadState[] pads)
    {
        reader.Poll(keys, new MouseState(), pads);
        reader.Dispatch();
    }

    [Fact]
    public void TwoPlayersRaceInSplitScreenToTheResults()
    {
        Assert.True(mRunner.RunUntil(() => !IsOpen("StartWindow"), 600));
        CWindowManager.CloseAllWindows();
        CWindowManager.OpenWindow("GameModeMenu");
        CWindow menu = CWindowManager.GetWindow("GameModeMenu");
        menu.OnSelectDown();
        menu.OnSelectDown();
        menu.OnAccept(); // Split Screen
        Assert.True(IsOpen("Player2StartWindow"));
        // On PC the start window moves on by itself after a second.
        Assert.True(mRunner.RunUntil(() => IsOpen("CarSetupWindow2"), 200));
        Assert.True(IsOpen("RacePreviewMenu"));
        CWindow setup2 = CWindowManager.GetWindow("CarSetupWindow2");
        for (int i = 0; i < 4; i++) {
            setup2.OnSelectDown();
        }
        setup2.OnAccept(); // Done
        Assert.False(IsOpen("CarSetupWindow2"));

        // Two laps, through the spinner's own step; no countdown and no finish delay, to keep it short.
        CSpinner laps = CWindowManager.GetChildWindow("RacePreviewMenu", "NumLaps").GetChild("NumLapsSpinner") as CSpinner;
        laps.SetValue(1);
        laps.Step(1);
        CRace.TParams param = CRaceWindow.GetRaceParams(true);
        param.mSecondsToStart = 0;
        param.mSecondsAfterFinish = 0;
        CRaceWindow.SetRaceParams(param);
        CWindowManager.GetWindow("RacePreviewMenu").OnAccept(); // Start Race
        Assert.True(IsOpen("LoadingWindow"));
        CDriver driver1 = null, driver2 = null;
        Assert.True(mRunner.RunUntil(() => {
            driver1 = CWorld.GetEntity(200) as CDriver;
            driver2 = CWorld.GetEntity(201) as CDriver;
            return !IsOpen("LoadingWindow") && driver2 != null && driver2.GetState() == CDriver.EState.RUNNING;
        }, 900));

        // Two human cars, player one on the first reader and player two on the second.
        Assert.True(driver1 is CHumanDriver && driver2 is CHumanDriver);
        Assert.Null(CWorld.GetEntity(202));
        CCar car1 = driver1.GetCar(), car2 = driver2.GetCar();
        Assert.Same(CReader.First(), car1.GetParams().mInputReader);
        Assert.Same(CReader.Second(), car2.GetParams().mInputReader);

        // Scene 2 shows player one's camera on top and player two's below.
        CScene scene = CEngine.GetScene(2);
        Assert.Equal(0, scene.GetFirstCameraId());
        Assert.Equal(1, scene.GetSecondCameraId());
        Assert.True(scene.GetFirstCamera().GetViewport().Y < scene.GetSecondCamera().GetViewport().Y);

        // Tab on the keyboard changes player one's camera, X on gamepad two player two's.
        GamePadState[] pads = new GamePadState[4];
        Feed(CReader.First(), new KeyboardState(Keys.Tab), pads);
        Assert.Equal(2, scene.GetFirstCameraId());
        Assert.Equal(1, scene.GetSecondCameraId());
        pads[(int)PlayerIndex.Two] = new GamePadState(Vector2.Zero, Vector2.Zero, 0, 0, Buttons.X);
        Feed(CReader.Second(), new KeyboardState(), pads);
        Assert.Equal(2, scene.GetFirstCameraId());
        Assert.Equal(3, scene.GetSecondCameraId());

        // Escape pauses, Restart puts both cars back on the grid with fresh cameras.
        CRaceWindow race = CWindowManager.GetWindow("SplitScreenRaceWindow") as CRaceWindow;
        race.OnCancel();
        CWindow pause = CWindowManager.GetWindow("PauseDialog");
        pause.OnSelectDown();
        pause.OnSelectDown();
        pause.OnAccept(); // Restart
        Assert.True(mRunner.RunUntil(() => {
            driver1 = CWorld.GetEntity(200) as CDriver;
            driver2 = CWorld.GetEntity(201) as CDriver;
            return driver2.GetState() == CDriver.EState.RUNNING;
        }, 120));
        car1 = driver1.GetCar();
        car2 = driver2.GetCar();

        // Player two's car is carried along the racing line, two laps; player one stays on the grid.
        CCar.TParams grid = car2.GetParams();
        CBezierSpline spline = grid.mSpline;
        int steps = (int)(2 * spline.GetTotalLength() / 8.0f) + 4;
        for (int i = 1; i <= steps && driver2.GetState() == CDriver.EState.RUNNING; i++) {
            int section = grid.mStartSection;
            float distance = grid.mStartDistance + i * 8.0f;
            TVector3 pos, tangent, right;
            spline.GetPoint(ref section, ref distance, out pos, out tangent, out right);
            CCar.TStateData state = car2.GetState();
            state.mBodyState.mX = pos.mX;
            state.mBodyState.mZ = pos.mZ;
            state.mBodyState.mVX = state.mBodyState.mVZ = 0.0f;
            car2.SetState(state);
            mRunner.RunUntil(() => true, 1);
            if (i == steps / 4) {
                // Each viewport follows its own player's car.
                Assert.True((scene.GetSecondCamera().GetPosition() - car2.GetPosition()).Length() < 40.0f);
                Assert.True((scene.GetFirstCamera().GetPosition() - car1.GetPosition()).Length() < 40.0f);
            }
            if (driver2.GetLapCount() == 1) {
                // Each HUD shows its own player's lap.
                Assert.Contains("2/2", Text("SplitScreenRaceWindow", "Lap2"));
                Assert.Contains("1/2", Text("SplitScreenRaceWindow", "Lap"));
            }
        }
        Assert.Equal(CDriver.EState.FINISHED, driver2.GetState());

        // Player two has finished, so the race ends and the results list both players.
        Assert.True(mRunner.RunUntil(() => IsOpen("RaceResultsWindow"), 120));
        Assert.Contains("PLAYER 2", Text("RaceResultsWindow", "Slot01"));
        Assert.Contains(driver1.GetName(), Text("RaceResultsWindow", "Slot02"));

        // Closing the results starts the podium; accepting it returns to GameModeMenu.
        CWindowManager.GetWindow("RaceResultsWindow").OnAccept();
        Assert.False(mRunner.RunUntil(() => !IsOpen("SplitScreenRaceWindow"), 30));
        race.OnAccept();
        Assert.False(IsOpen("SplitScreenRaceWindow"));
        Assert.True(IsOpen("GameModeMenu"));
    }
}
