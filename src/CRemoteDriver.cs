/*
 * Drives a networked opponent's car from received messages instead of local input. OnMessage
 * handles the ready, car-position and left-race codes. A position message moves the car halfway
 * toward the reported position and yaw and stores the reported velocities, and frames without a
 * fresh packet extrapolate from them. The base class still does checkpoint, lap and rewind
 * bookkeeping each frame. A minimap icon is always created and a floating name tag only when names
 * are shown.
 */
using Microsoft.Xna.Framework;
using Framework;
using Framework.Logic;
using Framework.Math;
using Framework.Online;
using Framework.Gfx;
using Framework.Gui;

//----------------------------------------
// class CRemoteDriver
//----------------------------------------
public class CRemoteDriver : CDriver, IMessageReceiver
{
	//------------------------------------
	//  Attributes
	//------------------------------------
	private bool							mReadyToRace;
	private TVector3						mLinearVelocity;
	private TAngle							mAngularVelocity;
	private CSprite							mNameSprite;
	/// <summary>
	/// Last screen position of the name tag, used for smoothing.
	/// </summary>
	private TVector2						mNamePos;
	/// <summary>
	/// Set by a position message and consumed by the next Update so that frame skips extrapolation.
	/// </summary>
	private bool							mPacketReceived;
	
	//------------------------------------
	public CRemoteDriver(int entityId, TParams param)
		: base(entityId, param)
	{
		mReadyToRace = false;
		mPacketReceived = false;
		
		// Created here so the base class has an icon to move on the minimap and to destroy in
		// Release.
		mMinimapIcon = CEngine.GetScene((int)ESceneId.MAIN).CreateSprite("gui\\textures\\MinimapBot", null);
		mMinimapIcon.SetRenderOrder(115);
		
		if (param.mShowName)
		{
			mNameSprite = CEngine.GetScene((int)ESceneId.MAIN).CreateTextSprite("fonts\\PlayerNames", param.mRecord.mName, true);
			mNameSprite.SetRenderOrder(116);
			mNameSprite.SetBorder(true);
			mNameSprite.SetColor(new TColor(0.0f, 1.0f, 0.0f, 0.7f));
			
			// Places the tag directly on its first positioning, with no smoothing.
			UpdateNameSpritePosition(true);
		}
	}

	//------------------------------------
	public override void Release()
	{
		base.Release();
		
		if (mNameSprite != null)
		{
			CEngine.GetScene((int)ESceneId.MAIN).DestroySprite(ref mNameSprite);
		}
	}
	
	//-----------------------------------
	// CEntity methods
	//-----------------------------------
	
	//------------------------------------
	public override void Update(TTime elapsed)
	{
		base.Update(elapsed);

		// The base Update runs first, so the state may have just become FINISHED this frame.
		switch (GetState())
		{
			case EState.WAITING:
			{
				UpdateNameSpritePosition(false);
				break;
			}
			case EState.RUNNING:
			{
				InterpolateCarPosition(elapsed);
				UpdateNameSpritePosition(false);
				break;
			}
			case EState.FINISHED:
			{
				InterpolateCarPosition(elapsed);
				HideNameSprite();
				break;
			}
		}
	}

	//-------------------------------------------
	protected override void OnNextCheckPointCrossed(CCheckPoint check)
	{
		base.OnNextCheckPointCrossed(check);
	}
	
	//-------------------------------------
	// IMessageReceiver methods
	//-------------------------------------
	public void OnMessage(CMessage msg, CPlayer player)
	{
		switch (msg.GetCode())
		{
			case (int)EMessage.READY_TO_RACE:
			{
				mReadyToRace = true;
				break;
			}
			case (int)EMessage.CAR_POSITION:
			{
				OnCarPositionMsg(msg as CCarPositionMessage);
				break;
			}
			case (int)EMessage.PLAYER_LEFT_RACE:
			{
				// The player can be null; the driver is removed from the race either way.
				if (player != null)
				{
					player.RemoveMessageReceiver(this);
					CSessionEventHandler.Global().ShowMessage(player.GetName() + " has left the race");
				}
				
				CRaceWindow.RemoveRaceDriver(this);
				
				break;
			}
		}
	}
	
	//----------------------------
	public override bool IsReadyToRace()
	{
		return mReadyToRace;
	}

	//----------------------------
	public override bool IsRemote()
	{
		return true;
	}
	
	//---------------------------------
	private void OnCarPositionMsg(CCarPositionMessage msg)
	{
		if (msg != null)
		{
			TVector3 currPos = GetCar().GetPosition();
			TVector3 nextPos = msg.GetPosition().ToVector3XZ();
			
			TAngle currYaw = GetCar().GetRotation().mYaw;
			TAngle nextYaw = msg.GetRotation();
			
			// interpolate the remote car's exact position and rotation
			GetCar().Teleport(currPos.Lerp(nextPos, 0.5f), TAngle.Lerp(currYaw, nextYaw, 0.5f));
			
			// remote driver does its own extrapolation using this
			// velocity data
			mLinearVelocity = msg.GetLinearVelocity().ToVector3XZ();
			// These velocities drive the extrapolation on frames without a packet.
			mAngularVelocity = msg.GetAngularVelocity();
			mPacketReceived = true;
		}
	}
	
	//---------------------------------------
	private void InterpolateCarPosition(TTime elapsed)
	{
		if (mPacketReceived == true)
		{
			// latest packet already processed, skip extrapolation
			mPacketReceived = false;
		}
		else
		{
			float seconds = elapsed.ToFloatSeconds();
			
			// extrapolate car position based on latest data packet
			TVector3 currPos = GetCar().GetPosition();
			// Example: velocity 20 over 0.05 s moves the car 1 unit.
			TVector3 nextPos = currPos + mLinearVelocity * seconds;
			
			TAngle currYaw = GetCar().GetRotation().mYaw;
			TAngle nextYaw = currYaw + mAngularVelocity.GetScaled(seconds);
			
			// teleport car based on extrapolated position and rotation
			GetCar().Teleport(nextPos, nextYaw);
		}
	}

	//------------------------------------
	private void UpdateNameSpritePosition(bool firstTime)
	{
		CCamera camera = CEngine.GetScene((int)ESceneId.MAIN).GetFirstCamera();
		
		if (camera != null && mNameSprite != null)
		{
			TVector3 pos = GetCar().GetPosition();
			// The tag anchors 1.5 above the car and is disabled whenever that point is outside the
			// camera frustum.
			pos.mY = pos.mY + 1.5f;
			BoundingSphere sphere = new BoundingSphere(pos.ToXnaVector3(), 0.1f);
			
			mNameSprite.Enable(camera.BoundingSphereInFrustum(sphere));

			TVector2 newPos = camera.Project3dTo2d(pos);
		
			// A jump of more than 100 pixels (squared length 10000) snaps the tag to the new
			// position.
			if (firstTime || (newPos - mNamePos).LengthSq() > 10000.0f)
			{
				// Possible world reset, set current position to avoid
				// name tag "flying" across the screen
				mNamePos = newPos;
			}
			
			// Otherwise the tag moves halfway toward its target each frame.
			newPos = mNamePos.Lerp(newPos, 0.5f);
			mNameSprite.SetPosition(newPos.ToVector3XY());
			mNamePos = newPos;
		}
	}
	
	//----------------------------
	private void HideNameSprite()
	{
		if (mNameSprite != null)
		{
			mNameSprite.Enable(false);
		}
	}
}
