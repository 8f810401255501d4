namespace Framework.Online
{
    /// <summary>Gets the messages that reach a player it is attached to.</summary>
    public interface IMessageReceiver
    {
        void OnMessage(CMessage msg, CPlayer sender);
    }

    /// <summary>Builds the message object for a code read from the network.</summary>
    public interface IMessageFactory
    {
        CMessage CreateMessage(int code, bool reliable, bool inOrder, bool dispatchToSender);
    }

    /// <summary>Session events; Update is called once per session update.</summary>
    public interface ISessionEventHandler
    {
        void OnPlayerJoined(CPlayer player);
        void OnPlayerLeft(CPlayer player);
        void OnGameStarted();
        void OnGameEnded();
        void OnSessionEnded();
        void Update(TTime elapsed);
    }
}
