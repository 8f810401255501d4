/*
 * Runs a networked race on top of CRace, building one car and driver per session player slot and
 * coordinating the start between host and clients. While waiting, the host checks whether every
 * remote driver is ready, broadcasts START_RACE when they are and enters countdown. Clients keep
 * resending READY_TO_RACE and enter countdown when START_RACE reaches OnMessage. Remote drivers
 * are registered as message receivers on their player when created and removed in
 * EndCarsAndDrivers. Release undoes the constructor's registration and ends the session game.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using Framework;
using Framework.Online;

/*****

Class:			COnlineRace

Description:	Online race.

*****/

public class COnlineRace : CRace, IMessageReceiver
{
    private int mUpdateCount; // Number of updates in the waiting state so that we can only send ready messages every X-th update.

    public COnlineRace(TParams param)
		: base(param)
	{
        mUpdateCount = 0;

        CPlayer local = CSession.Global().GetLocalPlayer();
        if (local != null)
        {
            // Registering with the local player lets OnMessage receive START_RACE from the host.
            local.AddMessageReceiver(this);
        }
	}

	public override void Release()
	{
		base.Release();

        CPlayer local = CSession.Global().GetLocalPlayer();
        if (local != null)
        {
            // Matches the registration in the constructor, so messages stop reaching the released
            // race.
            local.RemoveMessageReceiver(this);
        }

        CSession.Global().EndGame();
	}

    protected override void InitCarsAndDrivers(TParams param, CTrackGuide trackGuide, bool restart)
    {
        // Slots fill a two-lane grid: lane alternates 0 and 1, and row counts down from mNumCars -
        // 1.
        int lane = 0;
        int row = param.mNumCars - 1;

        int numPlayers = CSession.Global().GetAllPlayersCount();
        for (int p = 0; p < numPlayers; p++)
        {
            // Lane 0 gives -0.2 and lane 1 gives +0.2 of the road width; with a width of 10 the
            // offsets are -2 and +2.
            float laneOffs = (2 * lane - 1) * param.mTrackData.mRoadWidth * 0.2f;

            CPlayer player = CSession.Global().GetPlayer(p);
            if (player != null)
            {
                if (player.IsLocal())
                {
                    // startPos is numPlayers - p, so with 4 players slot 0 gets 4 and slot 3 gets
                    // 1.
                    CreateHumanDriver(p, numPlayers - p, param, trackGuide, laneOffs, row, player.GetName());
                }
                else
                {
                    // On a first start a ready remote player always gets a driver. On a restart it
                    // gets one only if its properties show it has left the lobby.
                    bool isDriverReady = !restart;
                    CPlayerProperties prop = player.FindMessageReceiver<CPlayerProperties>();
                    if (prop != null)
                    {
                        isDriverReady |= !prop.IsInLobby();
                    }
                    if (isDriverReady && player.IsReady())
                    {
                        CreateRemoteDriver(p, numPlayers - p, param, trackGuide, laneOffs, row, player.GetName(), player, prop);
                    }
                }
            }

            // Lane and row advance even for empty or skipped slots, which keeps each grid spot
            // tied to its slot index.
            lane = (lane + 1) % 2;
            row--;
        }
    }

    private void CreateHumanDriver(int index, int startPos, TParams param, CTrackGuide trackGuide, float laneOffs, int row, string name)
    {
        bool first = (mFirstHumanCar == null);

        // A null mFirstHumanCar selects the first set of selections, and otherwise the second set
        // is used.
        string carName = first ? param.mSelectedCar : param.mSelectedCar2;
        TColor color = first ? param.mSelectedColor : param.mSelectedColor2;
        string flag = first ? param.mSelectedFlag : param.mSelectedFlag2;
        CCarDatabase.TRecord carRecord = CDatabaseManager.GetCarDB().GetRecord(carName);

        // Only the first local player uses the profile avatar, and only when a profile can be
        // read. Any other case gets a random male avatar.
        AvatarDescription avatar = (first && CProfileManager.Global().CanGetProfile())
            ? CProfileManager.Global().GetProfile().GetAvatarDescription()
            : AvatarDescription.CreateRandom(AvatarBodyType.Male);

        CCar car = CreateCar(param, true, first, laneOffs, row, index + (int)EEntityId.CAR1, carRecord, color, flag, true, true, avatar);
        
        CDriverDatabase.TRecord driverRecord = new CDriverDatabase.TRecord(name, carName);
        CreateDriver(CDriver.EType.HUMAN, driverRecord, index + (int)EEntityId.DRIVER1, car, param.mLaps, param.mNumCars, startPos, trackGuide, param.mTrackData, false, param.mAutoBrakes);
    }

    private void CreateBotDriver(int index, int startPos, TParams param, CTrackGuide trackGuide, float laneOffs, int row, ref int botCount)
    {
        // botCount is advanced even when the record is invalid, and an invalid record creates no
        // car or driver.
        CDriverDatabase.TRecord driverRecord = GetDriverRecord(botCount++, param);
        if (driverRecord.IsValid())
        {
            string carName = driverRecord.mCar;
            TColor color = CDatabaseManager.GetColorDB().GetColor(driverRecord.mColor.ToString());
            string flag = CCarPreviewWindow.GetFlagTextureName(driverRecord.mFlag);
            CCarDatabase.TRecord carRecord = CDatabaseManager.GetCarDB().GetRecord(carName);

            AvatarDescription avatar = CPredefinedAvatars.GetByName(driverRecord.mAvatar);
    
            CCar car = CreateCar(param, false, true, laneOffs, row, index + (int)EEntityId.CAR1, carRecord, color, flag, driverRecord.mMale, true, avatar);
            
            CreateDriver(CDriver.EType.BOT, driverRecord, index + (int)EEntityId.DRIVER1, car, param.mLaps, param.mNumCars, startPos, trackGuide, param.mTrackData, false, true);
        }
    }

  private void CreateRemoteDriver(int index, int startPos, TParams param, CTrackGuide trackGuide, float laneOffs, int row, string name, CPlayer player, CPlayerProperties prop)
  {
        // Use properties from the player if available - they may not be available yet.

        string carName = param.mSelectedCar;
        TColor color = param.mSelectedColor;
        string flag = param.mSelectedFlag;
        // These defaults stand in when the player's properties have not arrived. A received avatar
        // replaces the random one only if it is valid.
        AvatarDescription avatar = AvatarDescription.CreateRandom();

        if (prop != null)
        {
            carName = prop.GetCarName();
            color = prop.GetColor();
            flag = prop.GetFlag();
            if (prop.GetAvatarDescription().IsValid)
            {
                avatar = prop.GetAvatarDescription();
            }
            prop.OnStartRace();
        }

        CCarDatabase.TRecord carRecord = CDatabaseManager.GetCarDB().GetRecord(carName);

        CCar car = CreateCar(param, false, true, laneOffs, row, index + (int)EEntityId.CAR1, carRecord, color, flag, true, false, avatar);

        CDriverDatabase.TRecord driverRecord = new CDriverDatabase.TRecord(name, carName);
        CRemoteDriver remoteDriver = CreateDriver(CDriver.EType.REMOTE, driverRecord, index + (int)EEntityId.DRIVER1, car, param.mLaps, param.mNumCars, startPos, trackGuide, param.mTrackData, param.mRemotePlayerNamesOn, false) as CRemoteDriver;
        // The driver is registered on its player only if the created driver is a CRemoteDriver, so
        // that player's messages reach it.
        if (remoteDriver != null)
        {
            player.AddMessageReceiver(remoteDriver);
        }
  }

    protected override void EndCarsAndDrivers()
    {
        base.EndCarsAndDrivers();

        int numPlayers = CSession.Global().GetAllPlayersCount();
        for (int p = 0; p < numPlayers; p++)
        {
            CPlayer player = CSession.Global().GetPlayer(p);
            if (player != null && !player.IsLocal())
            {
                CRemoteDriver remoteDriver = player.FindMessageReceiver<CRemoteDriver>();
                if (remoteDriver != null)
                {
                    // Detaches each remote player's driver so that no messages go to drivers of a
                    // race that has ended.
                    player.RemoveMessageReceiver(remoteDriver);
                }
            }
        }
    }

    protected override void UpdateWaitingState(TTime elapsed)
    {
        if (CSession.Global().IsHost())
        {
            // This stays in the waiting state until the check passes. The host then sends
            // START_RACE to clients and moves to countdown itself.
            if (AreAllRemoteDriversReady())
            {
                // Synchronize countdown state.
                CSession.Global().SendMessage(new CMessage((int)EMessage.START_RACE, true, true, false));

                mState = EState.COUNTDOWN;
            }
        }
        else
        {
            mUpdateCount++;
            // The counter runs from 1 to 61 before it is reset, so READY_TO_RACE goes out on every
            // 61st waiting update.
            if (mUpdateCount > 60)
            {
                mUpdateCount = 0;
                CSession.Global().SendMessage(new CMessage((int)EMessage.READY_TO_RACE, true, true, true)); // Send it reliably to the host; other clients will see this too.
            }
        }
    }

    private bool AreAllRemoteDriversReady()
    {
        bool allReady = true;

        int numDrivers = GetNumDrivers();
        // The loop stops at the first remote driver that is not ready. Local and bot drivers are
        // skipped, so a race with no remote drivers counts as ready.
        for (int d = 0; d < numDrivers && allReady; d++)
        {
            CDriver driver = GetDriver(d);
            if (driver.IsRemote())
            {
                allReady = driver.IsReadyToRace();
            }
        }

        return allReady;
    }

    public void OnMessage(CMessage msg, CPlayer player)
    {
        EMessage id = (EMessage)msg.GetCode();
        switch (id)
        {
            // A client enters countdown when the host's START_RACE arrives. All other message
            // codes are ignored.
            case EMessage.START_RACE:
                mState = EState.COUNTDOWN;
                break;
        }
    }
}
