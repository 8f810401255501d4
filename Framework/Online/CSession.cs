// The session runs on local-network sockets: the host listens on the first free port of
// BASE_PORT..BASE_PORT+7 (TCP for the session, UDP on the same number for searches); clients
// use ephemeral ports and reach the host address set by GAME_SESSION_HOST (default 127.0.0.1).
// Clients talk only to the host, which relays their packets to the others.
// STAND-IN: Xbox LIVE matchmaking cannot be had, so "Xbox LIVE" sessions use the same transport as
// System Link (a search finds only sessions of its own kind). Every message travels over TCP, so
// unreliable ones arrive too, in order; simulated latency and packet loss are not applied (the
// game asks for none).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace Framework.Online
{
    /// <summary>
    /// A network session of the local gamer with remote players: search, create, join, lobby
    /// state and messages. Its Update receives and dispatches everything.
    /// </summary>
    public class CSession : GameComponent
    {
        /// <summary>Session creation parameters.</summary>
        public struct TParams
        {
            /// <summary>
            /// A search probe is a single byte, and AnswerSearches replies only when the probe's
            /// "byte equals 1" test matches this flag; so a probe of 1 finds only sessions with
            /// this set, and any other byte finds only those without it.
            /// </summary>
            public bool mXboxLive;
            /// <summary>
            /// Counts the host too: a HELLO arriving when mPlayers.Count has reached this value is
            /// refused. With 4, the host and three clients fill the session, and a fourth client's
            /// connection is closed. The value is also reported in search replies.
            /// </summary>
            public int mMaxPlayers;
            public TTime mLatency;
            public float mPacketLoss;
        }

        /// <summary>
        /// Create tries ports BASE_PORT + 0 through BASE_PORT + 7 in turn, for example 31417 when
        /// 31416 is taken; CSessionFinder probes all eight.
        /// </summary>
        internal const int BASE_PORT = 31416;
        internal const int PORT_COUNT = 8;
        /// <summary>
        /// Join waits this long for the TCP connect before it gives up and returns false.
        /// </summary>
        private const int JOIN_TIMEOUT_MSEC = 3000;

        /// <summary>
        /// Kind byte after the length prefix. HELLO goes from client to host. WELCOME, JOINED, LEFT
        /// and GAME go from host to clients. READY and MESSAGE travel both ways, and the host
        /// relays them.
        /// </summary>
        private const byte HELLO = 0, WELCOME = 1, JOINED = 2, LEFT = 3, READY = 4, GAME = 5, MESSAGE = 6;

        /// <summary>
        /// Set by each constructor call, so Global returns the most recently constructed session.
        /// </summary>
        private static CSession sGlobal;

        private IMessageFactory mFactory;
        private ISessionEventHandler mEventHandler;
        private CSessionFinder mFinder = new CSessionFinder();
        /// <summary>
        /// mListener and mDiscovery exist only on the host; Create sets them together and
        /// Disconnect clears them together.
        /// </summary>
        private TcpListener mListener;
        private UdpClient mDiscovery;
        /// <summary>
        /// On the host there is one connection per accepted client; on a client there is only the
        /// link to the host.
        /// </summary>
        private List<CConnection> mConnections = new List<CConnection>();
        private List<CPlayer> mPlayers = new List<CPlayer>();
        /// <summary>
        /// Messages sent with dispatch-to-sender, held until the next Update dispatches them
        /// locally.
        /// </summary>
        private List<CMessage> mLoopback = new List<CMessage>();
        /// <summary>
        /// Null while not connected; IsConnected tests it.
        /// </summary>
        private CPlayer mLocal;
        private TParams mParams;
        private bool mHost;
        private bool mPlaying;
        /// <summary>
        /// Host only: the host is id 0 and clients get 1, 2, … Ids are never reused, so if id 1
        /// leaves, the next joiner gets 3.
        /// </summary>
        private int mNextId;

        /// <summary>The last session made is the global one.</summary>
        public CSession(Game game, IMessageFactory factory) : base(game)
        {
            mFactory = factory;
            sGlobal = this;
        }

        public static CSession Global() { return sGlobal; }

        public void SetEventHandler(ISessionEventHandler handler) { mEventHandler = handler; }
        public ISessionEventHandler GetEventHandler() { return mEventHandler; }

        /// <summary>The address searched and joined: GAME_SESSION_HOST, default this machine.</summary>
        internal static string GetHostAddress()
        {
            return Environment.GetEnvironmentVariable("GAME_SESSION_HOST") ?? "127.0.0.1";
        }

        private static string GetGamerName()
        {
            // The first signed-in gamer's tag, or "Player" when nobody is signed in.
            return Gamer.SignedInGamers.Count > 0 ? Gamer.SignedInGamers[0].Gamertag : "Player";
        }

        public void BeginSessionSearch(bool xboxLive) { mFinder.Begin(xboxLive); }
        public bool SessionSearchCompleted() { return mFinder.IsCompleted(); }
        public CSessionFinder GetSessionFinder() { return mFinder; }

        public bool IsConnected() { return mLocal != null; }
        public bool IsHost() { return mHost; }
        public bool IsPlaying() { return mPlaying; }

        /// <summary>Hosts a new session, leaving any current one.</summary>
        public void Create(TParams param)
        {
            // Disconnecting first closes the sockets of any earlier session before new ports are
            // bound.
            Disconnect();
            for (int i = 0; mListener == null; ++i) {
                TcpListener listener = new TcpListener(IPAddress.Any, BASE_PORT + i);
                try {
                    listener.Start();
                    mDiscovery = new UdpClient(BASE_PORT + i);
                    mListener = listener;
                }
                catch (SocketException) when (i < PORT_COUNT - 1) {
                    listener.Stop();
                }
            }
            mParams = param;
            mHost = true;
            mNextId = 1;
            // The host is player 0, local and not ready; AddPlayer makes it mLocal and reports it
            // to the event handler.
            AddPlayer(new CPlayer(0, GetGamerName(), false, true));
        }

        /// <summary>Joins the search result at index; false if it is gone or cannot be reached.</summary>
        public bool Join(int index)
        {
            TSessionInfo info = mFinder.GetSessionInfo(index);
            // The info is invalid for an index past the results, and also while a search is still
            // running, because the finder returns no results until it completes.
            if (!info.IsValid()) {
                return false;
            }
            // This comes after the check, so a bad index keeps the current session; a failed
            // connect below leaves the caller with none.
            Disconnect();
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            bool connected;
            try {
                // Wait returns false when the timeout passes; a refused or failed connect surfaces
                // as an AggregateException.
                connected = socket.ConnectAsync(info.mEndPoint).Wait(JOIN_TIMEOUT_MSEC);
            }
            catch (AggregateException) {
                connected = false;
            }
            if (!connected) {
                socket.Close();
                return false;
            }
            mConnections.Add(new CConnection(socket));
            // This is provisional, taken from the search reply; WELCOME overwrites it with the
            // host's own flag.
            mPlaying = !info.mInLobby;
            // The host gives the local player its id and the others in its WELCOME.
            mLocal = new CPlayer(-1, GetGamerName(), false, true);
            // The local player is listed at once so counts include it; WELCOME adds the others and
            // sorts everything by id.
            mPlayers.Add(mLocal);
            BinaryWriter writer = CConnection.BeginPacket(HELLO);
            writer.Write(mLocal.mName);
            // On a client, Send reaches the host's connection.
            Send(CConnection.EndPacket(writer), null);
            return true;
        }

        /// <summary>Leaves the session (the host ends it for everyone).</summary>
        public void Disconnect()
        {
            foreach (CConnection c in mConnections) {
                c.Close();
            }
            mConnections.Clear();
            // Only the host has a listener and a discovery socket.
            if (mListener != null) {
                mListener.Stop();
                mDiscovery.Close();
                mListener = null;
                mDiscovery = null;
            }
            mPlayers.Clear();
            // Cleared so that messages queued in the old session are never dispatched in a new
            // one.
            mLoopback.Clear();
            mLocal = null;
            mHost = false;
            mPlaying = false;
        }

        /// <summary>Host only: lobby to playing.</summary>
        public void StartGame() { SetPlaying(true); }

        /// <summary>Host only: playing back to lobby.</summary>
        public void EndGame() { SetPlaying(false); }

        private void SetPlaying(bool playing)
        {
            // Does nothing on clients or when the state is unchanged, so no duplicate GAME packet
            // or event is produced.
            if (mHost && mPlaying != playing) {
                mPlaying = playing;
                BinaryWriter writer = CConnection.BeginPacket(GAME);
                writer.Write(playing);
                Send(CConnection.EndPacket(writer), null);
                if (playing) {
                    // The host never receives its own GAME packet, so it raises the event here.
                    mEventHandler?.OnGameStarted();
                } else {
                    mEventHandler?.OnGameEnded();
                }
            }
        }

        public void NotifyLocalPlayerReady(bool ready)
        {
            if (mLocal != null) {
                mLocal.mReady = ready;
                // The host relays this to the other clients. Before WELCOME, a client's id is
                // still -1, but the host ignores the id and uses the connection's player.
                Send(ReadyPacket(mLocal.mId, ready), null);
            }
        }

        /// <summary>
        /// Includes the local player, and is true for an empty list, as after Disconnect.
        /// </summary>
        public bool AreAllPlayersReady() { return mPlayers.TrueForAll(p => p.mReady); }

        public CPlayer GetLocalPlayer() { return mLocal; }

        /// <summary>Players are ordered by the id the host gave them, the same on every machine.</summary>
        public int GetAllPlayersCount() { return mPlayers.Count; }
        public CPlayer GetPlayer(int index) { return mPlayers[index]; }

        /// <summary>
        /// The local player is subtracted only when one exists.
        /// </summary>
        public int GetRemotePlayersCount() { return mPlayers.Count - (mLocal != null ? 1 : 0); }
        public string GetRemotePlayerName(int index) { return GetRemotePlayer(index).mName; }
        public bool IsRemotePlayerReady(int index) { return GetRemotePlayer(index).mReady; }

        private CPlayer GetRemotePlayer(int index)
        {
            // The index counts remote players only, in mPlayers order; with ids 0 (local), 1 and
            // 2, index 0 is id 1.
            return mPlayers.FindAll(p => !p.IsLocal())[index];
        }

        /// <summary>
        /// Packs the message and sends it to every other player; with dispatch-to-sender the local
        /// receivers get it too, on the next Update.
        /// </summary>
        public void SendMessage(CMessage msg)
        {
            // When not connected, nothing is packed, sent or looped back.
            if (mLocal != null) {
                msg.Pack();
                // Pack lets the subclass write its payload, and GetPackedData then returns exactly
                // those bytes.
                Send(MessagePacket(mLocal.mId, msg.GetCode(), msg.mReliable, msg.mInOrder, msg.mDispatchToSender, msg.GetPackedData()), null);
                if (msg.mDispatchToSender) {
                    // The message object itself is queued; the next Update dispatches it with
                    // mLocal as sender.
                    mLoopback.Add(msg);
                }
            }
        }

        /// <summary>Accepts, answers searches, receives and dispatches; then updates the event handler.</summary>
        public override void Update(GameTime gameTime)
        {
            if (mListener != null) {
                while (mListener != null && mListener.Pending()) {
                    // A new connection has no player until its HELLO arrives, so Send skips it
                    // until then.
                    mConnections.Add(new CConnection(mListener.AcceptSocket()));
                }
                AnswerSearches();
            }
            // Iterates over a snapshot, because OnPacket and OnConnectionClosed remove
            // connections, and Disconnect clears them all.
            foreach (CConnection c in mConnections.ToArray()) {
                foreach (byte[] packet in c.Receive()) {
                    // Stops reading a connection that was dropped while this loop ran, such as a
                    // refused HELLO or a client whose host left.
                    if (!mConnections.Contains(c)) {
                        break;
                    }
                    OnPacket(c, new BinaryReader(new MemoryStream(packet)));
                }
                // A closed connection is handled once, after its last packets; the Contains check
                // skips one that was already removed.
                if (c.mClosed && mConnections.Contains(c)) {
                    OnConnectionClosed(c);
                }
            }
            List<CMessage> loopback = mLoopback;
            // The list is swapped before dispatch, so messages that receivers send during dispatch
            // wait for the next Update instead of changing the list being iterated.
            mLoopback = new List<CMessage>();
            foreach (CMessage msg in loopback) {
                // If Disconnect ran earlier in this Update, mLocal is null and Dispatch ignores
                // these messages.
                Dispatch(msg, mLocal);
            }
            // Runs every frame, whether connected or not.
            mEventHandler?.Update(new TTime(gameTime.ElapsedGameTime));
            base.Update(gameTime);
        }

        private void AnswerSearches()
        {
            while (mDiscovery.Available > 0) {
                IPEndPoint from = null;
                byte[] probe = mDiscovery.Receive(ref from);
                // Only single-byte probes get an answer. The reply holds the host's name, player
                // count, maximum and an in-lobby flag, which CSessionFinder reads back in this
                // order.
                if (probe.Length == 1 && (probe[0] == 1) == mParams.mXboxLive) {
                    BinaryWriter writer = new BinaryWriter(new MemoryStream());
                    writer.Write(mLocal.mName);
                    writer.Write(mPlayers.Count);
                    writer.Write(mParams.mMaxPlayers);
                    writer.Write(!mPlaying);
                    byte[] reply = ((MemoryStream)writer.BaseStream).ToArray();
                    mDiscovery.Send(reply, reply.Length, from);
                }
            }
        }

        private void OnPacket(CConnection c, BinaryReader reader)
        {
            // CConnection.Receive has already stripped the length prefix, so the kind byte comes
            // first.
            switch (reader.ReadByte()) {
                case HELLO: {
                    if (mPlayers.Count >= mParams.mMaxPlayers) {
                        // Removing the connection before closing it makes Update stop reading it
                        // and skip its closed handling, so no LEFT is sent for a player who never
                        // joined.
                        mConnections.Remove(c);
                        c.Close();
                        break;
                    }
                    CPlayer player = new CPlayer(mNextId++, reader.ReadString(), false, false);
                    // Assigned before the JOINED broadcast; the except argument keeps that packet
                    // from this connection.
                    c.mPlayer = player;
                    BinaryWriter writer = CConnection.BeginPacket(WELCOME);
                    writer.Write(player.mId);
                    writer.Write(mPlaying);
                    // The list is written before AddPlayer, so the newcomer is not in it and
                    // learns its own id from the field above.
                    writer.Write(mPlayers.Count);
                    foreach (CPlayer p in mPlayers) {
                        WritePlayer(writer, p);
                    }
                    c.Send(CConnection.EndPacket(writer));
                    writer = CConnection.BeginPacket(JOINED);
                    WritePlayer(writer, player);
                    Send(CConnection.EndPacket(writer), c);
                    // Added last, so JOINED reaches only the players who were already present.
                    AddPlayer(player);
                    break;
                }
                case WELCOME: {
                    // Gives the local player, listed earlier with id -1, its real id.
                    mLocal.mId = reader.ReadInt32();
                    mPlaying = reader.ReadBoolean();
                    for (int n = reader.ReadInt32(); n > 0; --n) {
                        mPlayers.Add(ReadPlayer(reader));
                    }
                    // Sorting places the local player among the others; for example, id 3 with
                    // players 0 and 1 yields the order 0, 1, 3.
                    mPlayers.Sort((a, b) => a.mId.CompareTo(b.mId));
                    foreach (CPlayer p in mPlayers.ToArray()) {
                        // Every player, the local one included, is reported now; the snapshot
                        // protects the loop from handler changes.
                        mEventHandler?.OnPlayerJoined(p);
                    }
                    break;
                }
                case JOINED:
                    // The newcomer's id is higher than every existing one, so appending keeps the
                    // list ordered by id.
                    AddPlayer(ReadPlayer(reader));
                    break;
                case LEFT: {
                    CPlayer player = FindPlayer(reader.ReadInt32());
                    mPlayers.Remove(player);
                    mEventHandler?.OnPlayerLeft(player);
                    break;
                }
                case READY: {
                    int id = reader.ReadInt32();
                    // The host uses the connection's own player and ignores the id, which is still
                    // read to reach the flag; clients look the player up by id.
                    CPlayer player = mHost ? c.mPlayer : FindPlayer(id);
                    player.mReady = reader.ReadBoolean();
                    if (mHost) {
                        // Relayed under the player's real id to every other joined client.
                        Send(ReadyPacket(player.mId, player.mReady), c);
                    }
                    break;
                }
                case GAME:
                    // Only clients receive this kind of packet.
                    mPlaying = reader.ReadBoolean();
                    if (mPlaying) {
                        mEventHandler?.OnGameStarted();
                    } else {
                        mEventHandler?.OnGameEnded();
                    }
                    break;
                case MESSAGE: {
                    int senderId = reader.ReadInt32();
                    CPlayer sender = mHost ? c.mPlayer : FindPlayer(senderId);
                    int code = reader.ReadInt32();
                    // Fields are read in the order MessagePacket writes them.
                    bool reliable = reader.ReadBoolean(), inOrder = reader.ReadBoolean(), toSender = reader.ReadBoolean();
                    byte[] data = reader.ReadBytes(reader.ReadInt32());
                    if (mHost) {
                        // The host forwards the message to the other clients under the sender's
                        // real id before handling it itself.
                        Send(MessagePacket(sender.mId, code, reliable, inOrder, toSender, data), c);
                    }
                    CMessage msg = mFactory.CreateMessage(code, reliable, inOrder, toSender);
                    // The raw payload is set before Unpack, so the subclass reads it from its
                    // start.
                    msg.mData = data;
                    msg.Unpack();
                    // Dispatch reaches the sender player's receivers on this machine, then the
                    // local player's.
                    Dispatch(msg, sender);
                    break;
                }
            }
        }

        /// <summary>On the host a client left; on a client the host is gone and the session ends.</summary>
        private void OnConnectionClosed(CConnection c)
        {
            mConnections.Remove(c);
            c.Close();
            if (!mHost) {
                // A client's only connection is the host's, so the whole session is torn down
                // before OnSessionEnded fires.
                Disconnect();
                mEventHandler?.OnSessionEnded();
            }
            else if (c.mPlayer != null) {
                mPlayers.Remove(c.mPlayer);
                BinaryWriter writer = CConnection.BeginPacket(LEFT);
                writer.Write(c.mPlayer.mId);
                // The departing client's connection is already removed, so LEFT reaches only the
                // remaining clients.
                Send(CConnection.EndPacket(writer), null);
                mEventHandler?.OnPlayerLeft(c.mPlayer);
            }
        }

        /// <summary>Gives a message to the sender's receivers, then to the local player's.</summary>
        private void Dispatch(CMessage msg, CPlayer sender)
        {
            // A null sender dispatches nothing.
            if (sender != null) {
                sender.Dispatch(msg, sender);
                // The check keeps looped-back messages, whose sender is mLocal, from reaching the
                // local receivers twice.
                if (mLocal != null && mLocal != sender) {
                    mLocal.Dispatch(msg, sender);
                }
            }
        }

        private void AddPlayer(CPlayer player)
        {
            mPlayers.Add(player);
            // Create is where the host's own player becomes mLocal; a client lists its local
            // player in Join and sets mLocal there.
            if (player.IsLocal()) {
                mLocal = player;
            }
            mEventHandler?.OnPlayerJoined(player);
        }

        /// <summary>
        /// Returns null when no player has that id.
        /// </summary>
        private CPlayer FindPlayer(int id) { return mPlayers.Find(p => p.mId == id); }

        /// <summary>To every joined connection but one (a client has only the host's).</summary>
        private void Send(byte[] packet, CConnection except)
        {
            foreach (CConnection c in mConnections) {
                // On the host, connections that have not yet said HELLO are skipped; on a client,
                // mHost is false, so the host's connection gets every packet unless it is
                // excepted.
                if (c != except && (!mHost || c.mPlayer != null)) {
                    c.Send(packet);
                }
            }
        }

        private static void WritePlayer(BinaryWriter writer, CPlayer player)
        {
            writer.Write(player.mId);
            writer.Write(player.mName);
            writer.Write(player.mReady);
        }

        /// <summary>
        /// Players read from the network are always remote; the local player never comes back to
        /// its own machine in WELCOME or JOINED.
        /// </summary>
        private static CPlayer ReadPlayer(BinaryReader reader)
        {
            return new CPlayer(reader.ReadInt32(), reader.ReadString(), reader.ReadBoolean(), false);
        }

        private static byte[] ReadyPacket(int id, bool ready)
        {
            BinaryWriter writer = CConnection.BeginPacket(READY);
            writer.Write(id);
            writer.Write(ready);
            return CConnection.EndPacket(writer);
        }

        private static byte[] MessagePacket(int senderId, int code, bool reliable, bool inOrder, bool toSender, byte[] data)
        {
            BinaryWriter writer = CConnection.BeginPacket(MESSAGE);
            writer.Write(senderId);
            writer.Write(code);
            writer.Write(reliable);
            writer.Write(inOrder);
            writer.Write(toSender);
            // The length precedes the bytes, so the receiver's ReadBytes(ReadInt32()) takes
            // exactly this payload.
            writer.Write(data.Length);
            writer.Write(data);
            return CConnection.EndPacket(writer);
        }
    }
}
