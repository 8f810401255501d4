using System.Collections.Generic;

namespace Framework.Online
{
    /// <summary>A gamer in the session, with the receivers its messages go to.</summary>
    public class CPlayer
    {
        internal int mId;
        internal string mName;
        internal bool mReady;
        private bool mLocal;
        private List<IMessageReceiver> mReceivers = new List<IMessageReceiver>();

        internal CPlayer(int id, string name, bool ready, bool local)
        {
            mId = id;
            mName = name;
            mReady = ready;
            mLocal = local;
        }

        public bool IsLocal() { return mLocal; }
        public string GetName() { return mName; }
        public bool IsReady() { return mReady; }

        public void AddMessageReceiver(IMessageReceiver receiver) { mReceivers.Add(receiver); }
        public void RemoveMessageReceiver(IMessageReceiver receiver) { mReceivers.Remove(receiver); }

        /// <summary>The first attached receiver of type T, or null.</summary>
        public T FindMessageReceiver<T>() where T : class, IMessageReceiver
        {
            foreach (IMessageReceiver r in mReceivers) {
                if (r is T) {
                    return (T)r;
                }
            }
            return null;
        }

        /// <summary>Hands the message to every receiver still attached when its turn comes.</summary>
        internal void Dispatch(CMessage msg, CPlayer sender)
        {
            foreach (IMessageReceiver r in mReceivers.ToArray()) {
                if (mReceivers.Contains(r)) {
                    r.OnMessage(msg, sender);
                }
            }
        }
    }
}
