/*
 * Tracks one racer's progress around a loop of checkpoints and keeps the race bookkeeping for its
 * car. While running, each Update tests the segment from the cached car position to the new one
 * against three checkpoints. The next checkpoint in race order advances the spline section, race
 * distance and laps. The ahead/behind pair brackets the car and defines the road borders used for
 * off-road detection. Callers refill the nearby-car list through ClearNearbyCars and AddNearbyCar,
 * and human drivers turn it into a slip-stream bonus; InitRewindBuffer must run before the state
 * leaves WAITING, since snapshots are recorded every frame after that and RewindOneFrame restores
 * them newest first.
 */
using System;
using Microsoft.Xna.Framework;
using Framework;
using Framework.Logic;
using Framework.Math;
using Framework.Gfx;
using Framework.Gui;

//----------------------------------------
// class CDriver
//----------------------------------------
public class CDriver : CEntity
{
	//-----------------------------
	//  data types
	//-----------------------------
	
	//-----------------------------
	public enum EType
	{	HUMAN,
		BOT,
		REMOTE
	};
	
	//-----------------------------
	public enum EState
	{	
		WAITING = 0,
		RUNNING = 1,
		FINISHED = 2,
	};
	
	//----------------------------
	public struct TCarInfo
	{
		public TVector3			mPos;
		public float			mSpeed;
		public float			mDistance;
		public TAngle			mAngle;
		public float			mSineLen;
	}
	
	//----------------------------
	public struct TParams
	{
		public EType				mType;
		public CDriverDatabase.TRecord	mRecord;
		public CCar					mCar;
		public CCheckPointList		mCheckPointList;
		public int					mFirstCheckPoint;
		public float				mRoadWidth;
		public float				mRoadEdgeDistance;
		public int					mMaxLaps;
		public int					mNumDrivers;
		public int					mStartPos;
		public CTrackGuide			mTrackGuide;
		public string				mTrackMinimapName;
		public Random				mRandGen;
		public float				mTerrainLengthX;
		public float				mTerrainLengthZ;
		public bool					mShowName;
		public bool					mAutoBrakes;
	};
	
	//----------------------------------
	//  Attributes
	//----------------------------------
	private TParams					mParams;
	/// <summary>
	/// Other cars measured relative to this car on the XZ plane, rebuilt by the caller and read
	/// here only by CheckSlipStream.
	/// </summary>
	private CArray<TCarInfo>		mNearbyCars;
	
	/// <summary>
	/// Car position from the previous running Update; with the current position it forms the
	/// movement segment tested against checkpoints.
	/// </summary>
	private TVector3				mCarPos;
	/// <summary>
	/// Only crossing this checkpoint advances race distance and laps, so recrossing earlier
	/// checkpoints while driving backwards counts nothing.
	/// </summary>
	private CCheckPoint				mNextCheckPoint;
	/// <summary>
	/// The ahead/behind pair always brackets the car and shifts forward or back by one whenever the
	/// car crosses either of them, so the road borders follow the car in both directions.
	/// </summary>
	private CCheckPoint				mCheckPointAhead;
	private CCheckPoint				mCheckPointBehind;
	
	private TVector3				mRoadCenter;
	private TLine					mRoadLeftBorder;
	private TLine					mRoadRightBorder;
	
	/// <summary>
	/// Starts at -1 so the first crossing of checkpoint 0, the start line, brings it to 0 without
	/// completing a lap.
	/// </summary>
	private int						mLapCount;
	private TTime					mCurrentLapTime;
	private TTime					mBestLapTime;
	private TTime					mTotalRaceTime;
	
	private EState					mState;
	protected CSprite				mMinimapIcon;
	
	private int						mCurrentSection;
	private int						mNextSection;
	/// <summary>
	/// Distance into the current spline section and distance left to its end, both taken at the
	/// last next-checkpoint crossing rather than updated continuously.
	/// </summary>
	private float					mSplineDistance;
	private float					mSplineDistanceAhead;
	
	/// <summary>
	/// Grows by one checkpoint spacing per next-checkpoint crossing.
	/// </summary>
	private float					mRaceDistance;
	
	private CWindow					mMinimapWindow;

	/// <summary>
	/// Ring buffer of per-frame snapshots; mRewindIndex is the slot written next, so the newest
	/// snapshot sits one slot before it.
	/// </summary>
	private	CArray<TRewindFrame>	mRewindBuffer;
	private int						mRewindIndex;

	//----------------------------------
	protected CDriver(int entityId, TParams param)
			: base(entityId)
	{
		mParams = param;
		mCarPos = param.mCar.GetPosition();
		mNextCheckPoint = param.mCheckPointList.GetCheckPoint(param.mFirstCheckPoint);
		mCheckPointAhead = mNextCheckPoint;
		// The car starts between the first checkpoint and the one before it.
		mCheckPointBehind = mNextCheckPoint.GetPrev();
		mNearbyCars = new CArray<TCarInfo>();
		
		mLapCount = -1;
		mCurrentLapTime = new TTime();
		mBestLapTime = new TTime();
		mTotalRaceTime = new TTime();
		
		mState = EState.WAITING;
		mMinimapIcon = null;
		mMinimapWindow = null;
		
		mRewindBuffer = null;
		
		// extract initial spline data from car params
		CCar.TParams carParams = GetCar().GetParams();
		mCurrentSection = carParams.mStartSection;
		// Wraps around the loop: with 8 sections, start section 7 gives next section 0.
		mNextSection = (mCurrentSection + 1) % carParams.mSpline.GetSectionCount();
		mSplineDistance = carParams.mStartDistance;
		// Example: section length 50 and start distance 20 leave 30 ahead.
		mSplineDistanceAhead = (carParams.mSpline.GetSectionLength(mCurrentSection) - mSplineDistance);
		
		mRaceDistance = 0.0f;
		
		// Borders are computed here so CheckOffRoad has valid lines before the first crossing.
		CalcRoadBorders();
	}
	
	//----------------------------------
	public virtual void Release()
	{
		mMinimapWindow = null;
	
		// clean up references to avoid circular references
		mParams.mCar = null;
		
		if (mMinimapIcon != null)
		{
			CEngine.GetScene((int)ESceneId.MAIN).DestroySprite(ref mMinimapIcon);
		}
	}
	
	//---------------------------------
	public string GetName()
	{
		return mParams.mRecord.mName;
	}
	
	//---------------------------------
	public CCar GetCar()
	{
		return mParams.mCar;
	}
	
	//------------------------------------
	public float GetSkillMin()
	{
		return mParams.mRecord.mSkillMin;
	}

	//------------------------------------
	public float GetSkillMax()
	{
		return mParams.mRecord.mSkillMax;
	}

	//------------------------------------
	public float GetTargetDistanceStart()
	{
		return mParams.mRecord.mTargetDistanceStart;
	}

	//------------------------------------
	public float GetTargetDistanceEnd()
	{
		return mParams.mRecord.mTargetDistanceEnd;
	}

	//------------------------------------
	public EState GetState()
	{
		return mState;
	}
	

	//------------------------------------
	public virtual bool IsHuman()
	{
		return false;
	}

	//------------------------------------
	public virtual bool IsRemote()
	{
		return false;
	}

	//------------------------------------
	protected int GetCurrentSection()
	{
		return mCurrentSection;
	}

	//------------------------------------
	protected int GetNextSection()
	{
		return mNextSection;
	}

	//------------------------------------
	protected float GetSplineDistance()
	{
		return mSplineDistance;
	}

	//------------------------------------
	protected float GetSplineDistanceAhead()
	{
		return mSplineDistanceAhead;
	}

	//------------------------------------
	public float GetRaceDistance()
	{
		return mRaceDistance;
	}

	//------------------------------------
	protected Random GetRandGen()
	{
		return mParams.mRandGen;
	}

	//------------------------------------
	protected bool GetAutoBrakes()
	{
		return mParams.mAutoBrakes;
	}

	
	//-----------------------------------
	// CEntity methods
	//-----------------------------------
	
	//-----------------------------------
	public override void Update(TTime elapsed)
	{
		base.Update(elapsed);
		
		// Snapshots are taken in both RUNNING and FINISHED, so a finished driver can still be
		// rewound.
		if (mState != EState.WAITING)
		{
			UpdateRewindBuffer();
		}
	
		if (mState == EState.RUNNING)
		{
			// mCarPos keeps the previous position until after the crossing and off-road tests, so
			// the tested segment covers exactly this frame's movement.
			TVector3 carPos = mParams.mCar.GetPosition();

			// Update all spline checkpoints that were crossed
			UpdateCheckPoint(mCarPos, carPos);
			
			// Check if our car is off the road
			CheckOffRoad(carPos);

			// Update car position cache
			mCarPos = carPos;
			
			// Slip stream is human only
			if (IsHuman())
			{
				CheckSlipStream();
			}

			// Update lap timing
			mCurrentLapTime += elapsed;
			mTotalRaceTime += elapsed;
			
			// Update auto brakes if needed
			if (mParams.mAutoBrakes && !mParams.mCar.GetReversing())
			{
				// Skipped while reversing, since the speed limits apply to forward driving.
				UpdateAutoBrakes(mParams.mCar.GetLinearVelocity());
			}
		}

		// Update minimap icon position
		UpdateMinimapIcon(mCarPos);
	}
	
	//------------------------
	// Next checkpoint 
	//------------------------
	private void UpdateCheckPoint(TVector3 prevCarPos, TVector3 currCarPos)
	{
		if (mNextCheckPoint.Intersects(prevCarPos, currCarPos))
		{
			OnNextCheckPointCrossed(mNextCheckPoint);
			
			// Checkpoint 0 is the lap line; the lap is counted before mNextCheckPoint moves on.
			if (mNextCheckPoint.GetIndex() == 0)
			{
				UpdateLapCounter();
			}
			
			mNextCheckPoint = mNextCheckPoint.GetNext();
		}
		
		// The else-if moves at most one of the pair per frame; moving forward makes the old ahead
		// checkpoint the new behind one.
		if (mCheckPointAhead.Intersects(prevCarPos, currCarPos))
		{
			mCheckPointBehind = mCheckPointAhead;
			mCheckPointAhead = mCheckPointAhead.GetNext();
			CalcRoadBorders();
			OnCheckPointAheadCrossed(mCheckPointAhead);
		}
		else if (mCheckPointBehind.Intersects(prevCarPos, currCarPos))
		{
			mCheckPointAhead = mCheckPointBehind;
			mCheckPointBehind = mCheckPointBehind.GetPrev();
			CalcRoadBorders();
			OnCheckPointBehindCrossed(mCheckPointBehind);
		}
	}

	//-------------------------------------------
	protected virtual void OnNextCheckPointCrossed(CCheckPoint check)
	{
		// Snaps spline tracking to the values stored on the checkpoint. Race distance grows by the
		// list's single spacing value, so it equals crossings times spacing rather than the path
		// actually driven.
		int splineSection = check.GetSplineSection();
		float splineDistance = check.GetSplineDistance();
		
		mCurrentSection = splineSection;
		mNextSection = (mCurrentSection + 1) % GetCar().GetParams().mSpline.GetSectionCount();
		mSplineDistance = splineDistance;
		mSplineDistanceAhead = check.GetSplineDistanceAhead();
		
		mRaceDistance += GetDistBetweenCheckPoints();
	}

	//-------------------------------------------
	protected virtual void OnCheckPointAheadCrossed(CCheckPoint check)
	{
	}

	//-------------------------------------------
	protected virtual void OnCheckPointBehindCrossed(CCheckPoint check)
	{
	}

	//-------------------------------------------
	protected float GetDistBetweenCheckPoints()
	{
		return mParams.mCheckPointList.GetDistBetweenCheckPoints();
	}

	//-------------------------------------------
	private void UpdateLapCounter()
	{
		// Trace with mMaxLaps 3: crossings take the count -1→0 (start, no lap), 0→1 (best =
		// current), 1→2 and 2→3 (best = minimum), and the last one finishes the race.
		mLapCount++;
		if (mLapCount > 0)
		{
		    if (mLapCount == 1)
		    {
		        mBestLapTime = mCurrentLapTime;
		    }
		    else
		    {
		        mBestLapTime = TTime.Min(mBestLapTime, mCurrentLapTime);
		    }
	
		    OnBestLapTime(mBestLapTime);
	
		    // Cleared only after a completed lap; the -1→0 crossing leaves the timer running, so
		    // time before the start line counts toward lap 1.
		    mCurrentLapTime.Clear();

			if (mLapCount >= mParams.mMaxLaps)
			{
				// State changes before the hook runs, so the hook sees FINISHED and Update stops
				// the timers from the next frame.
				mState = EState.FINISHED;
				OnLastLapCompleted();
			}
		}
	}
	
	//------------------------------------
	public int GetLapCount()
	{
		return mLapCount;
	}

	//------------------------------------
	public TTime GetTotalRaceTime()
	{
		return mTotalRaceTime;
	}

	//------------------------------------
	public TTime GetCurrentLapTime()
	{
		return mCurrentLapTime;
	}

	//------------------------------------
	protected virtual void OnBestLapTime(TTime best)
	{
	}
	
	//------------------------------------
	protected virtual void OnLastLapCompleted()
	{
	}

	//------------------------------------
	// Race progress methods
	//------------------------------------
	public int GetNextCheckPointIndex()
	{
		// Heading to checkpoint 0 means the last stretch of the lap, so it reports the list size
		// instead: with 10 checkpoints it returns 10, keeping progress increasing until the lap
		// completes.
		if (mNextCheckPoint.GetIndex() != 0)
			return mNextCheckPoint.GetIndex();

		return mParams.mCheckPointList.GetListSize();
	}

	//------------------------------------
	// Nearby cars methods
	//------------------------------------
	public void ClearNearbyCars()
	{
		mNearbyCars.Clear();
	}
	
	//------------------------------------
	public void AddNearbyCar(CCar car)
	{
		if (car != null)
		{
			// Both positions are flattened onto the XZ plane so height differences do not affect
			// distance or angle.
			TVector3 myPosXZ = GetCar().GetPosition();
			myPosXZ.mY = 0.0f;
			
			TAngle myYaw = GetCar().GetRotation().mYaw;
			TVector3 direction = myYaw.GetDirectionXZ();
			
			TCarInfo info = new TCarInfo();
			info.mPos = car.GetPosition();
			info.mPos.mY = 0.0f;
			info.mSpeed = car.GetLinearVelocity();
			TVector3 diff = info.mPos - myPosXZ;
			info.mDistance = diff.Length();
			// Unsigned angle between this car's heading and the direction to the other car: 0° is
			// dead ahead and 180° directly behind.
			info.mAngle = CMathUtils.Acos(direction.Dot(diff.GetNormalized()));
			// Sideways offset of the other car from this car's heading line; for example, distance
			// 20 at 30° gives 10.
			info.mSineLen = CMathUtils.Abs(info.mDistance * CMathUtils.Sin(info.mAngle.ToRadians()));
			mNearbyCars.Add(info);
		}
	}
	
	//----------------------------
	protected int GetNearbyCarsCount()
	{
		return mNearbyCars.Size();
	}
	
	//---------------------------
	protected void GetNearbyCar(int index, out TCarInfo car)
	{
		car = mNearbyCars.Get(index);
	}
	
	//------------------------
	// Race control methods
	//------------------------
	public void OnStartRace()
	{
		mState = EState.RUNNING;
	}
	
	//----------------------------------
	public virtual void OnFinishRace()
	{
		// Only a driver still running gets an estimate; drivers that already finished keep their
		// measured times.
		if (mState == EState.RUNNING)
		{
          mState = EState.FINISHED;

          // Estimate current lap time based on the percent of the lap completed
          float pct = GetCurrentLapPercentCompleted();
          // The lower bound prevents division by zero. Trace: pct 0.5, lap time 40, total 100,
          // mMaxLaps 3, mLapCount 1 gives total 60, estimated lap 80, laps left 2, and total 60 +
          // 160 = 220.
          pct = CMathUtils.Clamp(pct, 0.001f, 1.0f);
          mTotalRaceTime -= mCurrentLapTime;
          mCurrentLapTime = mCurrentLapTime / pct;
          int lapsLeft = mParams.mMaxLaps - mLapCount;
          mTotalRaceTime += mCurrentLapTime * lapsLeft;
		}
	}
	
	//----------------------------------
	public void OnRacePaused()
	{
		// Zeroes throttle and brake so the car holds no input while paused.
		GetCar().Accelerate(0.0f);
		GetCar().Brake(0.0f);
	}
	
	//-------------------------------------------------
	private float GetCurrentLapPercentCompleted()
	{
		// Example: 10 checkpoints, next index 4 and the car one spacing away give checkPct 0.667
		// and pct (3 + 0.667) / 10 ≈ 0.37.
		float totalCheckPoints = mParams.mCheckPointList.GetListSize();
		float pct = 0.0f;
		
		// Calculate intra-check point completion percent
		float dist = (mNextCheckPoint.GetPos(0.0f) - mCarPos).Length();
		// Distance covered towards the next checkpoint: the remaining distance as a fraction of the
		// checkpoint spacing, clamped to 0..3 and scaled to 0..1, taken from 1.
		float checkPct = 1.0f - CMathUtils.Clamp(dist / GetDistBetweenCheckPoints(), 0.0f, 3.0f) / 3.0f;
		
		if (mNextCheckPoint.GetIndex() == 0)
		{
			// Checkpoint 0 closes the lap, so it is treated as index totalCheckPoints.
			pct = ((totalCheckPoints - 1) + checkPct) / totalCheckPoints;
		}
		else
		{
			pct = ((mNextCheckPoint.GetIndex() - 1) + checkPct) / totalCheckPoints;
		}
		
		return pct;
	}

	//------------------------------------------
	// Off road detection methods
	//------------------------------------------
	private void CalcRoadBorders()
	{
		// The centre is the midpoint between the bracketing checkpoints, and each border joins the
		// points at the same signed offset on the two of them.
		mRoadCenter = mCheckPointAhead.GetPos(0.0f).Lerp(mCheckPointBehind.GetPos(0.0f), 0.5f);
		
		float roadEdgeDist = mParams.mRoadEdgeDistance;

		mRoadLeftBorder.SetStart(mCheckPointAhead.GetPos(-roadEdgeDist));
		mRoadLeftBorder.SetEnd(mCheckPointBehind.GetPos(-roadEdgeDist));
		
		mRoadRightBorder.SetStart(mCheckPointAhead.GetPos(roadEdgeDist));
		mRoadRightBorder.SetEnd(mCheckPointBehind.GetPos(roadEdgeDist));
	}

	//-------------------------------------------
	private void CheckOffRoad(TVector3 carPos)
	{
		// The car counts as off road when the segment from the car to the road centre crosses
		// either border, meaning the car lies outside the strip between them.
		TLine carToCenter = new TLine(carPos, mRoadCenter);
		GetCar().SetOffRoad(	carToCenter.Intersects(mRoadLeftBorder) ||
								carToCenter.Intersects(mRoadRightBorder));
	}
	
	//----------------------------
	public virtual void SetCurrentPosition(int pos)
	{
	}

	//----------------------------
	// Minimap methods
	//----------------------------
	private void UpdateMinimapIcon(TVector3 carPos)
	{
		if (mMinimapIcon != null)
		{
			// The window is looked up lazily and cached once found; while it is missing, the
			// lookup is retried every frame.
			if (mMinimapWindow == null)
			{
				mMinimapWindow = GetMinimapWindow();
			}
			
			if (mMinimapWindow != null)
			{
				float xLen = mParams.mTerrainLengthX;
				float zLen = mParams.mTerrainLengthZ;
				
				// use the terrain size and car position to determine a position
				// on the minimap window
				float xPct = 1.0f - CMathUtils.Clamp(carPos.mX / xLen, 0.0f, 1.0f);
				float yPct = 1.0f - CMathUtils.Clamp(carPos.mZ / zLen, 0.0f, 1.0f);
				
				int posX = mMinimapWindow.GetX() + CMathUtils.Round(xPct * mMinimapWindow.GetWidth());
				int posY = mMinimapWindow.GetY()+ CMathUtils.Round(yPct * mMinimapWindow.GetHeight());
				
				int texw = CMathUtils.Round(mMinimapIcon.GetTextureWidth() * CWindowManager.GetScaleX());
				int texh = CMathUtils.Round(mMinimapIcon.GetTextureHeight() * CWindowManager.GetScaleY());
				
				mMinimapIcon.SetDestWidth(texw);
				mMinimapIcon.SetDestHeight(texh);
				
				// Shifts by half the scaled icon size so the icon is centred on the computed
				// point.
				posX -= texw / 2;
				posY -= texh / 2;
				
				mMinimapIcon.SetPosition(posX, posY, 0.0f);
			}
		}
	}
	
	//------------------------------
	protected virtual CWindow GetMinimapWindow()
	{
		return CWindowManager.GetChildWindow("RaceWindow", "Minimap");
	}
	
	//--------------------------------
	private void CheckSlipStream()
	{
		// A bonus of 1 means no effect; it stays 1 unless this car is faster than minSpeed and
		// some car qualifies.
		float bonus = 1.0f;
		float minSpeed = 30.0f;
		int nearbyCount = GetNearbyCarsCount();
		
		if (nearbyCount > 0 && GetCar().GetLinearVelocity() > minSpeed)
		{
			float closestDist = CMathUtils.LargeFloat();
			float maxRange = 40.0f;
			
			for (int i=0; i<nearbyCount; ++i)
			{
				TCarInfo info;
				GetNearbyCar(i, out info);
				
				float degrees = info.mAngle.ToDegrees();
				
				// A qualifying car is faster than 30, within 7° of this car's heading and closer
				// than 40; the closest one sets the bonus.
				if (info.mSpeed > minSpeed && degrees < 7.0f && info.mDistance < closestDist && info.mDistance < maxRange)
				{
					closestDist = info.mDistance;
					
					// Example: distance 10 gives t 0.75 and a bonus of 1.075; at 40 or farther it
					// falls back to 1.0.
					float t = 1.0f - CMathUtils.Clamp(info.mDistance / maxRange, 0.0f, 1.0f);
					bonus = CMathUtils.Lerp(1.0f, 1.1f, t);
				}
			}
		}
		
		// Set every frame, so the bonus drops back to 1 as soon as no car qualifies.
		GetCar().SetSlipStream(bonus);
	}
	
	//------------------------------------
	//  Rewind methods
	//------------------------------------
	protected struct TRewindFrame
	{	
		public int					mLapCount;
		public float				mRaceDistance;
		public TTime				mCurrentLapTime;
		public TTime				mBestLapTime;
		public TTime				mTotalRaceTime;
	
		/// <summary>
		/// Checkpoints are stored by index and looked up in the list again when restored.
		/// </summary>
		public int					mNextCheckPointIndex;
		public int					mCheckPointAheadIndex;
		public int					mCheckPointBehindIndex;
		
		public EState				mDriverState;
		public CCar.TStateData		mCarState;
		public CBotGuide.TStateData	mBotGuideState;
		
		//--------------------------
		public TRewindFrame(CDriver driver)
		{
			mLapCount = driver.mLapCount;
			mRaceDistance = driver.mRaceDistance;
			mCurrentLapTime = driver.mCurrentLapTime;
			mBestLapTime = driver.mBestLapTime;
			mTotalRaceTime = driver.mTotalRaceTime;
			
			mNextCheckPointIndex = driver.mNextCheckPoint.GetIndex();
			mCheckPointAheadIndex = driver.mCheckPointAhead.GetIndex();
			mCheckPointBehindIndex = driver.mCheckPointBehind.GetIndex();
			
			mDriverState = driver.mState;
			mCarState = driver.GetCar().GetState();
			// Taken through the virtual hook; the base version returns a default value.
			mBotGuideState = driver.GetBotGuideState();
		}
	};

	//--------------------------
	public void InitRewindBuffer(int capacity)
	{
		// Every slot is filled with the current snapshot, so RewindOneFrame always reads a real
		// frame even before the buffer has wrapped.
		mRewindBuffer = new CArray<TRewindFrame>(capacity);
		mRewindIndex = 0;
		
		TRewindFrame frame = new TRewindFrame(this);

		for (int i=0; i<capacity; ++i)
		{
			mRewindBuffer.Add(frame);
		}
	}

	//--------------------------
	private void UpdateRewindBuffer()
	{
		TRewindFrame frame = new TRewindFrame(this);
		mRewindBuffer.Set(mRewindIndex, frame);
		// Overwrites the oldest slot: with capacity 3 the writes go to slots 0, 1, 2, 0, …
		mRewindIndex = (mRewindIndex + 1) % mRewindBuffer.Size();
	}

	//---------------------------
	public bool RewindOneFrame()
	{
		bool ok = true;
		
		// Slot before the write index, wrapping: with capacity 4 and index 0 it reads slot 3.
		int index = (mRewindIndex + mRewindBuffer.Size() - 1) % mRewindBuffer.Size();
		TRewindFrame state = mRewindBuffer.Get(index);
		
		// Check that the current TotalRaceTime is after the rewind state time,
		// so we don't rewind back to the beginning of the race
		int ms = mTotalRaceTime.ToMilliseconds();
		// Refuses when no race time has passed yet, or when the frame holds a later time than now;
		// that also stops the walk after it has gone back through every slot and reached the
		// newest frames again. Equal times are accepted so frames recorded while time stood still
		// can be restored.
		if (ms > 0 && state.mTotalRaceTime.ToMilliseconds() <= ms)
		{
			// Moving the index back makes the restored slot the next one overwritten.
			mRewindIndex = index;
			UpdateFromPreviousState(state);
		}
		else
		{
			ok = false;
		}
		
		return ok;
	}

	//---------------------------
	protected virtual void UpdateFromPreviousState(TRewindFrame frame)
	{
		mLapCount = frame.mLapCount;
		mRaceDistance = frame.mRaceDistance;
		mCurrentLapTime = frame.mCurrentLapTime;
		mBestLapTime = frame.mBestLapTime;
		mTotalRaceTime = frame.mTotalRaceTime;
		
		mNextCheckPoint = mParams.mCheckPointList.GetCheckPoint(frame.mNextCheckPointIndex);
		mCheckPointAhead = mParams.mCheckPointList.GetCheckPoint(frame.mCheckPointAheadIndex);
		mCheckPointBehind = mParams.mCheckPointList.GetCheckPoint(frame.mCheckPointBehindIndex);
		// Recomputed because the ahead/behind pair may have changed.
		CalcRoadBorders();
		
		mState = frame.mDriverState;
		GetCar().SetState(frame.mCarState);
		// Refreshed after the car state is restored, so the next crossing test starts from the
		// restored position instead of the pre-rewind one.
		mCarPos = GetCar().GetPosition();
		SetBotGuideState(frame.mBotGuideState);
	}
	
	//---------------------
	protected virtual CBotGuide.TStateData GetBotGuideState()
	{
		return new CBotGuide.TStateData();
	}
	
	//---------------------------
	protected virtual void SetBotGuideState(CBotGuide.TStateData data)
	{
	}
	
	//---------------------------
	public virtual void OnBeginRewinding()
	{
	}
	
	//---------------------------
	public virtual void OnEndRewinding()
	{
	}
	
	//---------------------------
	public virtual bool IsReadyToRace()
	{
		return true;
	}
	
	//---------------------------
	public virtual void HideHUD()
	{
		if (mMinimapIcon != null)
		{
			mMinimapIcon.Enable(false);
		}
	}

	//---------------------------
	private void UpdateAutoBrakes(float carSpeed)
	{
		CCar car = mParams.mCar;
		float brakeVal = 0.0f;
		// Speed limit the track guide gives for the current spline section.
		float trackGuideSpeed = mParams.mTrackGuide.GetSection(GetCurrentSection()).mMaxSpeed;
		float overSpeed = carSpeed - trackGuideSpeed;
		
		// Brakes for the current section only while the car is in its first half, judged from the
		// distances recorded at the last next-checkpoint crossing.
		if (overSpeed > 0.0f &&
			GetSplineDistance() < GetSplineDistanceAhead())
		{
			// One unit of brake per 15 units of excess speed, not clamped here: 30 over gives 2.0
			// before the factor.
			brakeVal = overSpeed / 15.0f;
		}
		else
		{
			overSpeed = carSpeed - mParams.mTrackGuide.GetSection(GetNextSection()).mMaxSpeed;
			
			if (overSpeed > 0.0f)
			{
				float distanceToEndOfSection = GetSplineDistanceAhead(); 
				// Time to close the remaining distance at the excess speed; for example, 12 left
				// and 10 over give 1.2 s, which is under 1.5, so the brake is 10 / 15 ≈ 0.67.
				float time = distanceToEndOfSection / overSpeed;

				if (time < 1.5f)
				{
					brakeVal = overSpeed / 15.0f;
				}
			}
		}
		
		// Applied every frame, so a value of 0 releases the brake.
		car.Brake(brakeVal * GetAutoBrakeFactor());

	}
	
	//---------------------------
	protected virtual float GetAutoBrakeFactor()
	{
		return 1.0f;
	}
}
