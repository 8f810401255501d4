/*
 * Runs a host and a client CSession over System Link in one process and takes them through search,
 * join, ready flags, message exchange, game start and disconnect. Pump calls Update on the given
 * sessions until a condition holds, failing after five seconds. Each networked step is therefore
 * pumped before its results are checked. CEvents counts session events, and CReceiver collects the
 * messages delivered to a player.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Framework;
using Framework.Online;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

/// <summary>Sessions change CSession.Global(), so these run apart from the parallel tests.</summary>
[CollectionDefinition("Online", DisableParallelization = true)]
public class COnlineCollection { }

/// <summary>
/// Sessions change CSession.Global(), so this class runs in the "Online" collection with
/// parallelization off.
/// </summary>
[Collection("Online")]
public class OnlineTests
{
    class CReceiver : IMessageReceiver
    {
        /// <summary>
        /// Messages are kept in delivery order; the test reads the race setups by index.
        /// </summary>
        public List<CMessage> mMessages = new List<CMessage>();
        public void OnMessage(CMessage msg, CPlayer sender) { mMessages.Add(msg); }
        /// <summary>
        /// Returns the first message of type T, or null when there is none.
        /// </summary>
        public T Get<T>() where T : CMessage { return mMessages.Find(m => m is T) as T; }
    }

    /// <summary>
    /// Counts joins, leaves and starts, and flags the session's end; game end and Update do
    /// nothing.
    /// </summary>
    class CEvents : ISessionEventHandler
    {
        public int mJoined, mLeft, mStarted;
        public bool mEnded;
        public void OnPlayerJoined(CPlayer player) { mJoined++; }
        public void OnPlayerLeft(CPlayer player) { mLeft++; }
        public void OnGameStarted() { mStarted++; }
        public void OnGameEnded() { }
        public void OnSessionEnded() { mEnded = true; }
        public void Update(TTime elapsed) { }
    }

    /// <summary>Updates the sessions until done, failing after five seconds.</summary>
    static void Pump(Func<bool> done, params CSession[] sessions)
    {
        // The timeout is wall-clock time, not a count of updates.
        Stopwatch watch = Stopwatch.StartNew();
        while (!done()) {
            Assert.True(watch.ElapsedMilliseconds < 5000, "timed out");
            foreach (CSession s in sessions) {
                // Each update reports 16 ms elapsed with zero total time.
                s.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16)));
            }
            // The short sleep leaves time for network traffic between updates.
            Thread.Sleep(5);
        }
    }

    [Fact]
    public void HostAndClientFindJoinExchangeMessagesAndEnd()
    {
        CSession host = new CSession(null, new CMessageFactory());
        CSession client = new CSession(null, new CMessageFactory());
        CEvents hostEvents = new CEvents(), clientEvents = new CEvents();
        host.SetEventHandler(hostEvents);
        client.SetEventHandler(clientEvents);
        // The struct local is never constructed, so every field must be assigned before Create can
        // take it.
        CSession.TParams param;
        param.mXboxLive = false;
        param.mMaxPlayers = 3;
        param.mLatency = new TTime(0);
        param.mPacketLoss = 0;
        host.Create(param);

        // A live search does not see a System Link session; a System Link one does.
        client.BeginSessionSearch(true);
        // The live search comes first; it must find no sessions.
        Pump(client.SessionSearchCompleted, host, client);
        int live = client.GetSessionFinder().GetSessionCount();
        client.BeginSessionSearch(false);
        Pump(client.SessionSearchCompleted, host, client);
        CSessionFinder finder = client.GetSessionFinder();
        int index = 0;
        // Other System Link sessions may be visible, so the host is picked out by its max of 3
        // players.
        while (index < finder.GetSessionCount() && finder.GetSessionInfo(index).mMaxPlayers != 3) {
            index++;
        }
        TSessionInfo info = finder.GetSessionInfo(index);
        Assert.True(info.IsValid());
        Assert.Equal(0, live);
        // Only the host is in the session, and it is still in the lobby.
        Assert.Equal(1, info.mCurrentPlayers);
        Assert.True(info.mInLobby);

        Assert.True(client.Join(index));
        // Waiting for two joins on the client means it has seen both the host and itself.
        Pump(() => host.GetAllPlayersCount() == 2 && client.GetAllPlayersCount() == 2 && clientEvents.mJoined == 2, host, client);
        Assert.True(host.IsHost() && !client.IsHost());
        // On both sides player 0 is the host and player 1 the client.
        Assert.True(host.GetPlayer(0).IsLocal() && !host.GetPlayer(1).IsLocal());
        Assert.True(!client.GetPlayer(0).IsLocal() && client.GetPlayer(1).IsLocal());

        client.NotifyLocalPlayerReady(true);
        Pump(() => host.IsRemotePlayerReady(0), host, client);
        // The client is ready, but the host is not, so not all players are ready yet.
        Assert.False(host.AreAllPlayersReady());
        host.NotifyLocalPlayerReady(true);
        Pump(() => client.AreAllPlayersReady(), host, client);

        // Host messages reach the receivers of the sending (host) player on the client; client
        // messages reach the host's local player, and the sender's own receivers when asked.
        CReceiver onClient = new CReceiver(), onHost = new CReceiver(), clientSelf = new CReceiver();
        client.GetPlayer(0).AddMessageReceiver(onClient);
        host.GetLocalPlayer().AddMessageReceiver(onHost);
        client.GetLocalPlayer().AddMessageReceiver(clientSelf);
        byte[] avatar = { 1, 2, 3, 250 };
        // A null track name must arrive as null.
        host.SendMessage(new CRaceSetupMessage(null, true, 3));
        host.SendMessage(new CRaceSetupMessage("Oval", false, 5));
        host.SendMessage(new CCarPositionMessage(new TVector2(1, 2), new TAngle(0.5f), new TVector2(3, 4), new TAngle(-0.25f)));
        client.SendMessage(new CCarSetupMessage("Car", new TColor(0.1f, 0.2f, 0.3f, 1), "Flag", new AvatarDescription(avatar)));
        // Three host messages reach the client's copy of the host player, and the car setup
        // reaches the host. The client's own player gets four, its own car setup among them.
        Pump(() => onClient.mMessages.Count == 3 && onHost.mMessages.Count == 1 && clientSelf.mMessages.Count == 4, host, client);
        Assert.NotNull(clientSelf.Get<CCarSetupMessage>());
        // Both race setups arrive in the order they were sent.
        CRaceSetupMessage race = onClient.mMessages[0] as CRaceSetupMessage;
        Assert.True(race.GetTrackName() == null && race.GetReverse() && race.GetNumLaps() == 3);
        race = onClient.mMessages[1] as CRaceSetupMessage;
        Assert.True(race.GetTrackName() == "Oval" && !race.GetReverse() && race.GetNumLaps() == 5);
        CCarPositionMessage pos = onClient.Get<CCarPositionMessage>();
        Assert.Equal(new TVector2(1, 2), pos.GetPosition());
        Assert.Equal(new TVector2(3, 4), pos.GetLinearVelocity());
        // Exact float equality expects the values to arrive unchanged.
        Assert.Equal(0.5f, pos.GetRotation().mRadians);
        Assert.Equal(-0.25f, pos.GetAngularVelocity().mRadians);
        CCarSetupMessage car = onHost.Get<CCarSetupMessage>();
        Assert.True(car.GetCarName() == "Car" && car.GetFlag() == "Flag");
        Assert.Equal(new TColor(0.1f, 0.2f, 0.3f, 1), car.GetColor());
        // The avatar bytes must arrive whole and in order.
        Assert.Equal(avatar, car.GetAvatarDescription().Description);

        // Starting on the host sets the client playing and raises OnGameStarted on it once.
        host.StartGame();
        Pump(() => client.IsPlaying() && clientEvents.mStarted == 1, host, client);

        // The host leaving ends the client's session; afterwards the client is disconnected and
        // can no longer join by the old index.
        host.Disconnect();
        Pump(() => clientEvents.mEnded, client);
        Assert.False(client.IsConnected());
        Assert.False(client.Join(index));
    }
}
