/*
 * Queues short text notices about session activity and shows them one at a time on the race
 * window's message label, while also reacting to players joining or leaving and to the game or
 * session ending. Join, leave and ShowMessage calls add to a shared queue only while display is
 * enabled. Update must be called every frame: it shows the head of the queue for a fixed time,
 * then hides it and drops it before the next one appears. When a player leaves, its remote driver
 * is detached and removed from the race. Ending the session closes the race and lobby windows and
 * returns to the game mode menu.
 */
using Microsoft.Xna.Framework.GamerServices;
using Framework;
using Framework.Audio;
using Framework.Gui;
using Framework.Online;


///////////////////////////////////////////////////////////////////////////////
///
/// Handles online session events.
/// 
///////////////////////////////////////////////////////////////////////////////
public class CSessionEventHandler : ISessionEventHandler
{
    /// <summary>
    /// Each message stays on screen for 4000 ms, counted down by Update through mTimer.
    /// </summary>
    private const int mDisplayDurationMSec = 4000;

    /// <summary>
    /// First-in, first-out queue. While a message is on screen it is still at index 0, and Update
    /// removes it only when its time runs out.
    /// </summary>
    private CArray<string> mMessages;
    private TTime mTimer;
    /// <summary>
    /// True while the head of mMessages is on the label, so the next expired timer hides and drops
    /// it instead of showing a new one.
    /// </summary>
    private bool mDisplaying;
    private bool mMessagesEnabled;


    ///////////////////////////////////////////////////////////////////////////////
    ///
    /// <summary>
    ///     Constructor.
    /// </summary>
    ///
    ///////////////////////////////////////////////////////////////////////////////
    public CSessionEventHandler()
    {
        mMessages = new CArray<string>();
        mDisplaying = false;
        mMessagesEnabled = false;
    }

    ///////////////////////////////////////////////////////////////////////////////
    ///
    /// <summary>
    ///     Gets a global instance.
    /// </summary>
    ///
    ///////////////////////////////////////////////////////////////////////////////
    public static CSessionEventHandler Global()
    {
        // Returns null when the session's handler is of another type, because of the as cast.
        return CSession.Global().GetEventHandler() as CSessionEventHandler;
    }

    ///////////////////////////////////////////////////////////////////////////////
    ///
    /// <summary>
    ///     Enables message display.
    /// </summary>
    ///
    ///////////////////////////////////////////////////////////////////////////////
    public void EnableMessageDisplay(bool enable)
    {
        mMessagesEnabled = enable;
        mTimer = new TTime();
        // Because mDisplaying is set to enable, the first Update after enabling (once the timer is
        // not positive) takes the hide branch. It clears the label and, since the queue has just
        // been emptied, removes nothing.
        mDisplaying = enable;
        mMessages.Clear();
    }

    ///////////////////////////////////////////////////////////////////////////////
    ///
    /// <summary>
    ///     Called when a player successfully joins.
    /// </summary>
    ///
    ///////////////////////////////////////////////////////////////////////////////
    public void OnPlayerJoined(CPlayer player)
    {
        
        // Local players get no properties receiver, no setup messages and no join notice.
        if (!player.IsLocal())
        {
            player.AddMessageReceiver(new CPlayerProperties());
            CLobbyWindow.SendRaceSetupMsg();
            CCarSetupWindow.SendCarSetupMsg();

            if (mMessagesEnabled)
            {
                mMessages.Add(player.GetName() + " has joined the session");
            }

        }
        
    }


    ///////////////////////////////////////////////////////////////////////////////
    ///
    /// <summary>
    ///     Called when a player leaves the session.
    /// </summary>
    ///
    ///////////////////////////////////////////////////////////////////////////////
    public void OnPlayerLeft(CPlayer player)
    {
        // Unlike a join, a leave notice is queued for local players as well.
        if (mMessagesEnabled)
        {
            mMessages.Add(player.GetName() + " has left the session");
        }

        // Players that carry no CRemoteDriver receiver only produce the notice.
        CRemoteDriver remoteDriver = player.FindMessageReceiver<CRemoteDriver>();

        if (remoteDriver != null)
        {
            player.RemoveMessageReceiver(remoteDriver);
            CRaceWindow.RemoveRaceDriver(remoteDriver);
        }
    }

    ///////////////////////////////////////////////////////////////////////////////
    ///
    /// <summary>
    ///     Shows a session message.
    /// </summary>
    ///
    ///////////////////////////////////////////////////////////////////////////////
    public void ShowMessage(string msg)
    {
        // Null or empty text is dropped here, so a queued message never reaches SetMessageLine's
        // hide path.
        if (mMessagesEnabled && !string.IsNullOrEmpty(msg))
        {
            mMessages.Add(msg);
        }
    }

    ///////////////////////////////////////////////////////////////////////////////
    ///
    /// <summary>
    ///     Called when the game is started.
    /// </summary>
    ///
    ///////////////////////////////////////////////////////////////////////////////
    public void OnGameStarted()
    {
        
    }

    ///////////////////////////////////////////////////////////////////////////////
    ///
    /// <summary>
    ///     Called when the game is ended.
    /// </summary>
    ///
    ///////////////////////////////////////////////////////////////////////////////
    public void OnGameEnded()
    {
        CSession.Global().NotifyLocalPlayerReady(true);
    }

    ///////////////////////////////////////////////////////////////////////////////
    ///
    /// <summary>
    ///     Called when the session is ended.
    /// </summary>
    ///
    ///////////////////////////////////////////////////////////////////////////////
    public void OnSessionEnded()
    {
        // Remove dialogs
        CWindowManager.CloseWindow("PauseDialog");
        CWindowManager.CloseWindow("OptionsMenu");
        // Resume is allowed again once the pause and options dialogs are gone.
        CEngine.AllowResume(true);

        // Remove windows
        CWindowManager.SetCloseCallback("RaceWindow", null);
        CWindowManager.CloseWindow("RaceWindow");
        CSession.Global().Disconnect();
        CWindowManager.CloseWindow("CarSetupWindow");
        CWindowManager.CloseWindow("LobbyWindow");
        CWindowManager.OpenWindow("GameModeMenu");
    }

    ///////////////////////////////////////////////////////////////////////////////
    ///
    /// <summary>
    ///     Update function.
    /// </summary>
    ///
    ///////////////////////////////////////////////////////////////////////////////
    public void Update(TTime elapsed)
    {
        if (mMessagesEnabled)
        {
            // While a message is counting down, Update only subtracts the elapsed time. The hide
            // or show step waits for the first call after the timer reaches zero or below.
            if (mTimer.IsPositive())
	        {
                mTimer -= elapsed;
	            return;
	        }

            if (mDisplaying)
            {
                mDisplaying = false;
                SetMessageLine(null);
                // Example with A and B queued: one call shows A and starts 4000 ms. The first call
                // after that runs out hides A and removes it, and the next call shows B.
                if (mMessages.Size() > 0)
                {
                    mMessages.RemoveAt(0);
                }
            }
            else if (mMessages.Size() > 0)
            {
                mDisplaying = true;
                SetMessageLine(mMessages.Get(0));
                mTimer = new TTime(mDisplayDurationMSec);
            }
        }
    }
    

    private void SetMessageLine(string text)
    {
        // If RaceWindow has no Message label, for example because the window is not open, nothing
        // is shown or hidden. Update still advances the queue, so messages can expire unseen.
        CLabel label = CWindowManager.GetChildWindow("RaceWindow", "Message") as CLabel;

        if (label != null)
        {
            if (string.IsNullOrEmpty(text))
            {
                label.Hide(true);
                label.ChangeText(null);
            }
            else
            {
                label.Hide(false);
                label.ChangeText(text);
            }
        }
    }

}
