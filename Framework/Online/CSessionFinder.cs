using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Framework.Online
{
    /// <summary>A session found by a search.</summary>
    public struct TSessionInfo
    {
        public string mName;
        public int mCurrentPlayers;
        public int mMaxPlayers;
        public TTime mPing;
        public bool mInLobby;
        internal IPEndPoint mEndPoint;

        public bool IsValid() { return mEndPoint != null; }
    }

    /// <summary>
    /// Searches for sessions: probes every session port at the host address (GAME_SESSION_HOST,
    /// default 127.0.0.1; a broadcast address searches the local network) and gathers the answers
    /// for a second, in the background.
    /// </summary>
    public class CSessionFinder
    {
        private const int SEARCH_MSEC = 1000;

        private Task<List<TSessionInfo>> mSearch;

        public int GetSessionCount() { return GetSessions().Count; }

        /// <summary>An invalid info when the index is past the results.</summary>
        public TSessionInfo GetSessionInfo(int index)
        {
            List<TSessionInfo> sessions = GetSessions();
            return index < sessions.Count ? sessions[index] : new TSessionInfo();
        }

        internal void Begin(bool xboxLive) { mSearch = Task.Run(() => Search(xboxLive)); }

        internal bool IsCompleted() { return mSearch == null || mSearch.IsCompleted; }

        private List<TSessionInfo> GetSessions()
        {
            return IsCompleted() && mSearch != null ? mSearch.Result : new List<TSessionInfo>();
        }

        private static List<TSessionInfo> Search(bool xboxLive)
        {
            List<TSessionInfo> found = new List<TSessionInfo>();
            using (UdpClient udp = new UdpClient()) {
                try {
                    udp.EnableBroadcast = true;
                    IPAddress host = IPAddress.Parse(CSession.GetHostAddress());
                    Stopwatch watch = Stopwatch.StartNew();
                    byte[] probe = { (byte)(xboxLive ? 1 : 0) };
                    for (int i = 0; i < CSession.PORT_COUNT; ++i) {
                        udp.Send(probe, probe.Length, new IPEndPoint(host, CSession.BASE_PORT + i));
                    }
                    long left;
                    while ((left = SEARCH_MSEC - watch.ElapsedMilliseconds) > 0 && udp.Client.Poll((int)left * 1000, SelectMode.SelectRead)) {
                        IPEndPoint from = null;
                        BinaryReader reader = new BinaryReader(new MemoryStream(udp.Receive(ref from)));
                        TSessionInfo info;
                        info.mPing = new TTime((int)watch.ElapsedMilliseconds);
                        info.mName = reader.ReadString();
                        info.mCurrentPlayers = reader.ReadInt32();
                        info.mMaxPlayers = reader.ReadInt32();
                        info.mInLobby = reader.ReadBoolean();
                        // The host answers from its session port, which is also its TCP port.
                        info.mEndPoint = from;
                        found.Add(info);
                    }
                }
                catch (SocketException) {
                    // An unreachable address ends the search with what was found.
                }
            }
            return found;
        }
    }
}
