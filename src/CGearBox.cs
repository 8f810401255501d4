/*
 * Models a five-speed gearbox with reverse, using a normalised rpm in 0..1 that climbs with
 * throttle and falls without it. Update must run every frame: it records the top speed seen in the
 * current gear, advances rpm, recomputes torque and the summed acceleration, refreshes the engine
 * sounds and, in automatic mode, shifts at the rpm limits. Gear 0 is reverse and gears 1 to 5 are
 * forward, each indexing its own slot of the gear array. Each gear change stops the playing loops
 * and starts the new gear's loop, cross-faded with the gear below; GetState and SetState capture
 * gear, rpm and position for rewind.
 */
using System;
using Microsoft.Xna.Framework;
using Framework;
using Framework.Logic;
using Framework.Math;
using Framework.Audio;

//----------------------------------
// class CGearBox
//----------------------------------
public class CGearBox
{
	private const int						mNumGears = 5;
	private const float						mCrossFadeRpmThreshold = 0.1f;
	private const float						mMaxPitch = 0.85f;
	
	private bool							mAuto;
	private float							mEnginePower;
	private int								mCurrentGear;
	private float							mRpm;
	private TGear[]							mGears;
	private float							mCurrentAccel;
	private TVector3						mCarPos;
	
	private CSource							mShiftSound;
	private CSource							mCurrentSound;
	private CSource							mPrevSound;
	
	//----------------------------------
	public CGearBox(bool auto, CCarDatabase.TRecord data, TVector3 carPos, int listenerIndex)
	{
		mAuto = auto;
		mEnginePower = data.mEngineForce;
	
		mCurrentGear = 1;
		mRpm = 0.0f;
		// Six slots indexed by gear number, with slot 0 for reverse.
		mGears = new TGear[mNumGears+1];
		mCurrentAccel = 0.0f;
		mCarPos = carPos;
		
		mShiftSound = null;
		
		// One entry per slot; reverse reuses the first-gear sound.
		string[] gearSoundList = {	data.mGear1Sound,
									data.mGear1Sound,
									data.mGear2Sound,
									data.mGear3Sound,
									data.mGear4Sound,
									data.mGear5Sound };
									
		for (int i=0; i<mGears.Length; i++)
		{
			mGears[i].mSound = CEngine.CreateSoundSource(gearSoundList[i], listenerIndex);
		}
		
		StartSound();
	}
	
	//----------------------------------
	public int GetCurrentGear()
	{
		return mCurrentGear;
	}
	
	//----------------------------------
	public static int GetNumGears()
	{
		return mNumGears;
	}
	
	//----------------------------------
	public float GetRpm()
	{
		return mRpm;
	}
	
	//----------------------------------
	public bool IsAutomatic()
	{
		return mAuto;
	}
	
	//----------------------------------------------------------
	public void Update(TTime elapsed, float throttle, TVector3 carPos, float speed)
	{
		throttle = CMathUtils.Clamp(throttle, 0.0f, 1.0f);
		
		mCarPos = carPos;
		
		// Only ever grows; ReduceGearsToMatchSpeed reads these per-gear top speeds.
		mGears[mCurrentGear].mMaxSpeed = CMathUtils.Max(speed, mGears[mCurrentGear].mMaxSpeed);
		
		UpdateRpm(elapsed, throttle);
		UpdateTorque();
		mCurrentAccel = CalcTotalTorque();
		
		UpdateSound();
		
		if (mAuto)
		{
			UpdateAutoShift(throttle);
		}
	}
	
	//----------------------------------
	private void UpdateRpm(TTime elapsed, float throttle)
	{
		float secs = elapsed.ToFloatSeconds();
		// Higher gears rev more slowly: gear 3 gives t 0.5 and 3 s from rpm 0 to 1, while reverse
		// clamps t to 0 and gets 2 s. Releasing the throttle drops the full range in 1.5 s.
		float t = (mCurrentGear - 1) / (float)(mNumGears-1);
		float upTime = CMathUtils.Lerp(2.0f, 4.0f, CMathUtils.Clamp(t, 0.0f, 1.0f));
		float downTime = 1.5f;
	
		if (throttle > 0.0f)
		{
			mRpm += (throttle * secs / upTime);
		}
		else
		{
			mRpm -= (secs / downTime);
		}
		
		mRpm = CMathUtils.Clamp(mRpm, 0.0f, 1.0f);
	}
	
	//----------------------------------
	private void UpdateTorque()
	{
		float power = mEnginePower * mRpm;
		
		if (mCurrentGear > 0)
		{
			float t = (mCurrentGear - 1) / (float)(mNumGears-1);
			// Gear 1 keeps full power, gear 5 a quarter and gear 3 0.625; reverse skips the ratio
			// and gets power times rpm.
			float ratio = CMathUtils.Lerp(1.0f, 0.25f, t);
			power = power * ratio;
		}
		
		// Only the current gear's slot is updated; lower gears keep the torque from when they were
		// last active.
		mGears[mCurrentGear].mTorque = power;
	}

	//----------------------------------
	private float CalcTotalTorque()
	{
		float accel = 0.0f;
		
		if (mCurrentGear > 0)
		{
			// Sums every gear from 1 up to the current one, each at its last stored torque.
			for (int i=1; i<=mCurrentGear; i++)
			{
				accel += mGears[i].mTorque;
			}
		}
		else
		{
			// reverse
			accel = mGears[0].mTorque;
		}
		
		return accel;
	}

	//----------------------------------
	public float GetCurrentAcceleration()
	{
		return mCurrentAccel;
	}

	//----------------------------------
	public void ShiftGear(bool up)
	{
		if (up)
		{
			// No upshift out of reverse or past gear 5.
			if (mCurrentGear > 0 && mCurrentGear < mNumGears)
			{
				StopSound();
				mCurrentGear++;
				mRpm = 0.0f;
				StartSound();
			}
		}
		else
		{
			// Downshifting stops at gear 1 and never reaches reverse; rpm jumps to the top of the
			// range.
			if (mCurrentGear > 1)
			{
				StopSound();
				mCurrentGear--;
				mRpm = 1.0f;
				StartSound();
			}
		}
	}

	//----------------------------------
	private void UpdateAutoShift(float throttle)
	{
		if (throttle > 0.0f)
		{
			// Shifts up at almost maximum rpm, and down only with the throttle released and rpm
			// almost zero.
			if (mRpm > 0.999f)
			{
				ShiftGear(true);
			}
		}
		else
		{
			if (mRpm < 0.05f && mCurrentGear > 1)
			{
				ShiftGear(false);
			}
		}
	}
	
	//----------------------------------
	public void SetReversing(bool reverse)
	{
		if (reverse)
		{
			if (mCurrentGear > 0)
			{
				StopSound();
				mCurrentGear = 0;
				mRpm = 0.0f;
				StartSound();
			}
		}
		else
		{
			if (mCurrentGear == 0)
			{
				StopSound();
				mCurrentGear = 1;
				mRpm = 0.0f;
				StartSound();
			}
		}
	}

	//----------------------------------
	public void ReduceGearsToMatchSpeed(float speed)
	{
		if (mCurrentGear > 1)
		{
			int lowerGear = mCurrentGear - 1;
			// Example in gear 4: gear 3 top speed 60 and gear 2 top speed 40 give a threshold of
			// 40 + 0.4 × 20 = 48.
			float x0 = mGears[lowerGear].mMaxSpeed;
			float x1 = 0.0f;
			if (lowerGear > 1)
			{
				x1 = mGears[lowerGear-1].mMaxSpeed;
			}
			
			float mid = CMathUtils.Lerp(x1, x0, 0.4f);
			
			if (speed < mid)
			{
				ShiftGear(false);
				// Overrides the rpm of 1.0 set by ShiftGear.
				mRpm = 0.8f;
			}
		}
	}
	//----------------------------------
	
	
	//----------------------------------
	//---- Audio stuff
	//----------------------------------
	
	//----------------------------------
	private float GetGearSoundVolume(int gear, float rpm)
	{
		bool firstGear = (gear <= 1);
		// Example: rpm 0.05 gives the current gear volume 0.5 and the previous gear 0.5; first
		// gear and reverse always play at full volume.
		bool useCrossFade = (rpm / mCrossFadeRpmThreshold < 1.0f);
		
		if (!firstGear && useCrossFade)
		{
			// volume proportional to how close we get to the cross fade
			// threshold in the rpm range
			return rpm / mCrossFadeRpmThreshold;
		}
		else
		{
			return 1.0f;
		}
	}
	
	//----------------------------------
	private void StartSound()
	{
		mCurrentSound = mGears[mCurrentGear].mSound;
		
		mPrevSound = null;
		if (mCurrentGear > 1)
		{
			// The gear below plays at maximum pitch and fades out as rpm rises past the threshold.
			mPrevSound = mGears[mCurrentGear - 1].mSound;
		}
		
		float vol = GetGearSoundVolume(mCurrentGear, mRpm);
		
		if (mCurrentSound != null)
		{
			mCurrentSound.SetPitch(mRpm * mMaxPitch);
			mCurrentSound.SetVolume(vol);
			mCurrentSound.Play3D(mCarPos);
		}
		
		if (mPrevSound != null)
		{
			mPrevSound.SetPitch(mMaxPitch);
			mPrevSound.SetVolume(1.0f - vol);
			mPrevSound.Play3D(mCarPos);
		}
	}
	
	//----------------------------------
	private void StopSound()
	{
		if (mCurrentSound != null)
		{
			mCurrentSound.Pause();
		}
		
		if (mPrevSound != null)
		{	
			mPrevSound.Pause();
		}
	}

	//----------------------------------
	private void UpdateSound()
	{
		float vol = GetGearSoundVolume(mCurrentGear, mRpm);
		
		if (mCurrentSound != null)
		{
			mCurrentSound.SetPitch(mRpm * mMaxPitch);
			mCurrentSound.SetVolume(vol);
			
			mCurrentSound.SetPosition(mCarPos);
		}
		
		if (mPrevSound != null)
		{
			mPrevSound.SetPitch(mMaxPitch);
			mPrevSound.SetVolume(1.0f - vol);
			
			mPrevSound.SetPosition(mCarPos);
		}
	}
	
	//----------------------------------
	public void ReleaseSounds()
	{
		// These alias entries of the gear array, so they are cleared before the sources are
		// destroyed.
		mCurrentSound = null;
		mPrevSound = null;
		
		for (int i=0; i<mGears.Length; i++)
		{
			if (mGears[i].mSound != null)
			{
				CEngine.DestroySoundSource(ref mGears[i].mSound);
			}
		}
		
		if (mShiftSound != null)
		{
			CEngine.DestroySoundSource(ref mShiftSound);
		}
	}
	
	//----------------------------------
	//---- State management stuff
	//----------------------------------
	
	//--------------------------------------------
	public struct TStateData
	{
		public int				mCurrentGear;
		public float			mRpm;
		public TVector3			mCarPos;
	}
	
	//-------------------------------
	public TStateData GetState()
	{	
		TStateData ret;
		
		ret.mCurrentGear = mCurrentGear;
		ret.mRpm = mRpm;
		ret.mCarPos = mCarPos;
		
		return ret;
	}
	
	//---------------------------------
	public void SetState(TStateData data)
	{
		// A restored gear switches the engine sound as a shift does.
		bool gearChanged = (mCurrentGear != data.mCurrentGear);
		if (gearChanged)
		{
			StopSound();
		}
		
		mCurrentGear = data.mCurrentGear;
		mRpm = data.mRpm;
		mCarPos = data.mCarPos;
		
		if (gearChanged)
		{
			StartSound();
		}
		
		// Recomputed so the acceleration matches the restored rpm at once, without waiting for
		// Update; per-gear top speeds are not part of the state.
		UpdateTorque();
		mCurrentAccel = CalcTotalTorque();
	}
	
	//--------------------------------------
	//---- Type definitions 
	//--------------------------------------
	
	//---------------------------
	private struct TGear
	{
		public float			mTorque;
		public CSource			mSound;
		public float			mMaxSpeed;
	}
}
