using System;
using System.Linq;
using System.Reflection;
using Framework;
using Framework.Gui;
using Framework.Online;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

/// <summary>
/// An online race as a System Link client: the game's own session (Game1's component) runs
/// SessionsWindow, LobbyWindow, RaceWindow and COnlineRace; a second session in the test is the
/// host, sending what the host's lobby and race send. Sessions change CSession.Global(), so the
/// game's session is made global first and kept so afterwards.
/// </summary>
[Collection("Game")]
public class OnlineRaceTests
{
    private readonly CGameRunner mRunner;

    public OnlineRaceTests(CGameRunner runner)
    {
        mRunner = runner;
    }

    private class CReceiver : IMessageReceiver
    {
        public bool mReadyToRace, mLeftRace;
        public void OnMessage(CMessage msg, CPlayer sender)
        {
            mReadyToRace |= msg.GetCode() == (int)EMessage.READY_TO_RACE;
            mLeftRace |= msg.GetCode() == (int)EMessage.PLAYER_LEFT_RACE;
        }
    }

    private static readonly FieldInfo sGlobal = typeof(CSession).GetField("sGlobal", BindingFlags.NonPublic | BindingFlags.Static);

    private static bool IsOpen(string name) { return CWindowManager.GetWindow(name).mOpen; }

    private static CWindow Child(string window, string child) { return CWindowManager.GetChildWindow(window, child); }

    private static CSpinner Spinner(string container, string spinner) { return Child("LobbyWindow", container).GetChild(spinner) as CSpinner; }

    /// <summary>Game frames (the game's session updates as a component) with the host updated too.</summary>
    private bool Run(CSession host, Func<bool> done, int maxFrames)
    {
        return mRunner.RunUntil(() => {
            host.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16)));
            return done();
        }, maxFrames);
    }

    [Fact]
    public void ClientLobbyAndRaceFollowTheHost()
    {
        Assert.True(mRunner.RunUntil(() => !IsOpen("StartWindow"), 600));
        CSession game = mRunner.mGame.Components.OfType<CSession>().First();
        CSession host = new CSession(null, new CMessageFactory());
        sGlobal.SetValue(null, game);
        try {
            CSession.TParams param;
            param.mXboxLive = false;
            param.mMaxPlayers = 3;
            param.mLatency = new TTime(0);
            param.mPacketLoss = 0;
            host.Create(param);
            host.NotifyLocalPlayerReady(true);

            // Play, System Link: the search lists the host's session; Enter on its line joins.
            Guide.SimulateTrialMode = false;
            CWindowManager.CloseAllWindows();
            CWindowManager.OpenWindow("GameModeMenu");
            Child("GameModeMenu", "SystemLink").mAcceptCallback();
            Assert.True(IsOpen("SessionsWindow"));
            Assert.True(Run(host, () => Child("SessionsWindow", "Line0").CanGetFocus(), 200));
            CSessionFinder finder = game.GetSessionFinder();
            int line = 0;
            while (line < finder.GetSessionCount() && finder.GetSessionInfo(line).mMaxPlayers != 3) {
                line++;
            }
            for (int i = 0; i < line; i++) {
                CWindowManager.GetWindow("SessionsWindow").OnSelectDown();
            }
            CWindowManager.GetWindow("SessionsWindow").OnAccept();
            Assert.True(IsOpen("LobbyWindow") && IsOpen("CarSetupWindow"));
            Assert.True(Child("LobbyWindow", "StartRace").mHidden);
            Assert.False(Child("LobbyWindow", "ChangeTrack").CanGetFocus());
            Assert.True(Run(host, () => host.GetAllPlayersCount() == 2 && game.GetAllPlayersCount() == 2, 100));
            CReceiver onHost = new CReceiver();
            host.GetPlayer(1).AddMessageReceiver(onHost);

            // The host's race setup shows in the client's lobby; its car setup is kept for the race.
            TColor color = new TColor(0.1f, 0.2f, 0.3f, 1);
            host.SendMessage(new CRaceSetupMessage("00", true, 1));
            host.SendMessage(new CCarSetupMessage("01", color, "", AvatarDescription.CreateRandom()));
            Assert.True(Run(host, () => Spinner("ChangeTrack", "ChangeTrackSpinner").GetValue() == 1, 100));
            Assert.Equal("1", Spinner("NumLaps", "NumLapsSpinner").GetValueLabel());
            Assert.Equal(1, Spinner("ReverseTrack", "ReverseTrackSpinner").GetValue());

            // Done in the car setup makes the client ready on the host.
            Assert.False(host.IsRemotePlayerReady(0));
            CWindow setup = CWindowManager.GetWindow("CarSetupWindow");
            for (int i = 0; i < 4; i++) {
                setup.OnSelectDown();
            }
            setup.OnAccept();
            Assert.True(Run(host, () => host.IsRemotePlayerReady(0), 100));

            // The host's start message starts the client's race with the host's choices.
            host.SendMessage(new CMessage((int)EMessage.START_RACE, true, true, false));
            host.StartGame();
            Assert.True(Run(host, () => IsOpen("RaceWindow") && !CRaceWindow.IsLoading("RaceWindow", out float p), 600));
            CRace.TParams race = CRaceWindow.GetRaceParams(false);
            Assert.True(race.mType == CRace.EType.ONLINE && race.mLaps == 1 && race.mReverseTrack);
            Assert.EndsWith("00.svg", race.mTrackData.mSplineFileName);
            CRemoteDriver remote = game.GetPlayer(0).FindMessageReceiver<CRemoteDriver>();
            Assert.Equal(color, remote.GetCar().GetParams().mColor);

            // The client waits, telling the host it is ready, until the host's START_RACE.
            CRace online = typeof(CRaceWindow).GetField("mRace", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(CWindowManager.GetWindow("RaceWindow")) as CRace;
            Assert.True(Run(host, () => onHost.mReadyToRace, 100));
            Assert.Equal(CRace.EState.WAITING, online.GetState());
            host.SendMessage(new CMessage((int)EMessage.START_RACE, true, true, false));
            Assert.True(Run(host, () => online.GetState() == CRace.EState.COUNTDOWN, 30));

            // A position message moves the host's car on the client halfway to the sent place.
            TVector2 start = remote.GetCar().GetPosition().ToVector2XZ();
            TVector2 target = new TVector2(start.mX + 10, start.mY + 4);
            host.SendMessage(new CCarPositionMessage(target, new TAngle(0), new TVector2(0, 0), new TAngle(0)));
            Assert.True(Run(host, () => (remote.GetCar().GetPosition().ToVector2XZ() - start).LengthSq() > 1, 30));
            Assert.True((remote.GetCar().GetPosition().ToVector2XZ() - start.Lerp(target, 0.5f)).LengthSq() < 0.25f);

            // Position messages take the host's car round the lap: the client's race ends with the
            // host's car first and its own car behind.
            Assert.True(Run(host, () => online.GetState() == CRace.EState.RUNNING, 400));
            CCheckPointList checks = new CCheckPointList(remote.GetCar().GetParams().mSpline, race.mTrackData.mCheckPointDistance, race.mTrackData.mRoadWidth * 2);
            Assert.True(Run(host, () => {
                TVector3 to = checks.GetCheckPoint((remote.GetNextCheckPointIndex() + 1) % checks.GetListSize()).GetPos();
                host.SendMessage(new CCarPositionMessage(to.ToVector2XZ(), new TAngle(0), new TVector2(0, 0), new TAngle(0)));
                return IsOpen("RaceResultsWindow");
            }, 900));
            Assert.Same(remote, online.GetResults().Get(0));
            Assert.Equal(2, online.GetResults().Size());

            // The host's quit closes the client's race and brings back the lobby; the host leaving
            // ends the session and the client returns to the game mode menu.
            host.SendMessage(new CMessage((int)EMessage.QUIT_RACE, true, true, false));
            Assert.True(Run(host, () => !IsOpen("RaceWindow"), 30));
            Assert.True(IsOpen("LobbyWindow"));

            // In the next race the client quits through the pause menu, and the host is told it left.
            host.SendMessage(new CMessage((int)EMessage.START_RACE, true, true, false));
            Assert.True(Run(host, () => IsOpen("RaceWindow") && !CRaceWindow.IsLoading("RaceWindow", out float q), 600));
            CWindowManager.GetWindow("RaceWindow").OnCancel();
            Child("PauseDialog", "Quit").mAcceptCallback();
            CWindowManager.GetWindow("QuitRaceDialog").OnAccept();
            Assert.True(Run(host, () => onHost.mLeftRace, 30));
            Assert.True(IsOpen("LobbyWindow") && !IsOpen("RaceWindow"));
            host.Disconnect();
            Assert.True(Run(host, () => IsOpen("GameModeMenu"), 30));
            Assert.False(IsOpen("LobbyWindow") || game.IsConnected());
        }
        finally {
            Guide.SimulateTrialMode = true;
            host.Disconnect();
            game.Disconnect();
            sGlobal.SetValue(null, game);
        }
    }

    [Fact]
    public void HostAloneStartsOnTheTrackItsLobbyShows()
    {
        Assert.True(mRunner.RunUntil(() => !IsOpen("StartWindow"), 600));
        CSession game = mRunner.mGame.Components.OfType<CSession>().First();
        sGlobal.SetValue(null, game);
        try {
            CSession.TParams param = new CSession.TParams();
            param.mMaxPlayers = 8;
            game.Create(param);
            // As in a fresh game, no race has given the race window a track yet.
            CWindowManager.CloseAllWindows();
            CRaceWindow.SetRaceParams(new CRace.TParams());
            CWindowManager.OpenWindow("LobbyWindow");
            Child("LobbyWindow", "StartRace").mAcceptCallback();
            Assert.True(IsOpen("NoPlayersInSessionDialog"));
            CWindowManager.GetWindow("NoPlayersInSessionDialog").OnAccept();
            Assert.True(IsOpen("LoadingWindow"));
            Assert.EndsWith("11.svg", CRaceWindow.GetRaceParams(false).mTrackData.mSplineFileName);
        }
        finally {
            CWindowManager.CloseAllWindows();
            game.Disconnect();
        }
    }
}
