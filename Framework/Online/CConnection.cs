using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace Framework.Online
{
    /// <summary>
    /// One TCP link of a session (host to client). Packets are framed with a 4-byte length; TCP
    /// delivers them all, in order.
    /// </summary>
    internal class CConnection
    {
        internal CPlayer mPlayer;
        internal bool mClosed;
        private Socket mSocket;
        private List<byte> mPending = new List<byte>();

        internal CConnection(Socket socket)
        {
            mSocket = socket;
            mSocket.NoDelay = true;
        }

        /// <summary>Starts a packet of the given kind; finish it with EndPacket.</summary>
        internal static BinaryWriter BeginPacket(byte kind)
        {
            BinaryWriter writer = new BinaryWriter(new MemoryStream());
            writer.Write(0);
            writer.Write(kind);
            return writer;
        }

        internal static byte[] EndPacket(BinaryWriter writer)
        {
            writer.Flush();
            byte[] packet = ((MemoryStream)writer.BaseStream).ToArray();
            BinaryPrimitives.WriteInt32LittleEndian(packet, packet.Length - 4);
            return packet;
        }

        /// <summary>A failed send marks the link closed; the next Receive reports it.</summary>
        internal void Send(byte[] packet)
        {
            if (!mClosed) {
                try {
                    mSocket.Send(packet);
                }
                catch (SocketException) {
                    mClosed = true;
                }
            }
        }

        /// <summary>The whole packets that arrived (without their length); sets mClosed when the peer is gone.</summary>
        internal List<byte[]> Receive()
        {
            try {
                while (mSocket.Available > 0) {
                    byte[] chunk = new byte[mSocket.Available];
                    mPending.AddRange(new ArraySegment<byte>(chunk, 0, mSocket.Receive(chunk)));
                }
                if (mSocket.Poll(0, SelectMode.SelectRead) && mSocket.Available == 0) {
                    mClosed = true;
                }
            }
            catch (SocketException) {
                mClosed = true;
            }
            List<byte[]> packets = new List<byte[]>();
            while (mPending.Count >= 4) {
                int length = BinaryPrimitives.ReadInt32LittleEndian(mPending.GetRange(0, 4).ToArray());
                if (mPending.Count < 4 + length) {
                    break;
                }
                packets.Add(mPending.GetRange(4, length).ToArray());
                mPending.RemoveRange(0, 4 + length);
            }
            return packets;
        }

        internal void Close() { mSocket.Close(); }
    }
}
