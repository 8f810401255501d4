using System.IO;

namespace Framework.Online
{
    /// <summary>
    /// A game message: a code, its delivery flags and a payload that subclasses fill in Pack and
    /// read back in Unpack, in the same order, with the Pack*/Unpack* helpers.
    /// </summary>
    public class CMessage
    {
        private int mCode;
        internal bool mReliable;
        internal bool mInOrder;
        internal bool mDispatchToSender;
        internal byte[] mData;
        private BinaryWriter mWriter;
        private BinaryReader mReader;

        public CMessage(int code, bool reliable, bool inOrder, bool dispatchToSender)
        {
            mCode = code;
            mReliable = reliable;
            mInOrder = inOrder;
            mDispatchToSender = dispatchToSender;
            mData = new byte[0];
        }

        public int GetCode() { return mCode; }

        /// <summary>Starts an empty payload; the code and flags travel in the packet header.</summary>
        public virtual void Pack() { mWriter = new BinaryWriter(new MemoryStream()); }

        /// <summary>Reads the payload from its start.</summary>
        public virtual void Unpack() { mReader = new BinaryReader(new MemoryStream(mData)); }

        /// <summary>The payload written since Pack.</summary>
        internal byte[] GetPackedData()
        {
            mWriter.Flush();
            return ((MemoryStream)mWriter.BaseStream).ToArray();
        }

        /// <summary>A null string is sent as such and comes back null.</summary>
        protected void PackString(string s)
        {
            mWriter.Write(s != null);
            if (s != null) {
                mWriter.Write(s);
            }
        }
        protected void PackBool(bool b) { mWriter.Write(b); }
        protected void PackInt(int i) { mWriter.Write(i); }
        protected void PackFloat(float f) { mWriter.Write(f); }
        protected void PackByteArray(byte[] bytes) { mWriter.Write(bytes); }
        protected void PackColor(TColor c)
        {
            PackFloat(c.mR);
            PackFloat(c.mG);
            PackFloat(c.mB);
            PackFloat(c.mA);
        }

        protected string UnpackString() { return mReader.ReadBoolean() ? mReader.ReadString() : null; }
        protected bool UnpackBool() { return mReader.ReadBoolean(); }
        protected int UnpackInt() { return mReader.ReadInt32(); }
        protected float UnpackFloat() { return mReader.ReadSingle(); }
        protected byte[] UnpackByteArray(int length) { return mReader.ReadBytes(length); }
        protected TColor UnpackColor() { return new TColor(UnpackFloat(), UnpackFloat(), UnpackFloat(), UnpackFloat()); }
    }
}
