/*
 * Keeps one racer's on-screen race display up to date. The constructor looks up labels, a progress
 * bar and the minimap as children of a named GUI window, with suffix picking which set of
 * children, and creates three sprites in the main scene; any of these may be missing, and every
 * later call skips a null one. Most setters ignore unchanged values and rewrite preallocated
 * StringBuilders in place before pushing their text to a label. Release destroys the sprites, and
 * Hide hides the labels, the minimap and two of the sprites.
 */
using Framework;
using Framework.Gui;
using Framework.Gfx;
using System.Text;

//
//	CHUD
//
public class CHUD
{
	private int mNumLaps;
	private int mNumDrivers;

	private CLabel mLapLabel;
	private CLabel mPosLabel;
	private CLabel mTimeLabel;
	private CLabel mBestTimeLabel;
	private CLabel mGearLabel;
	private CLabel mSpeedLabel;
	private CLabel mSpeedFormatLabel;

	private StringBuilder mLapString;
	private StringBuilder mPosString;
	private StringBuilder mTimeString;
	private StringBuilder mBestTimeString;
	private StringBuilder mGearString;
	private StringBuilder mSpeedString;

	private int mCurrentLap;
	private int mCurrentPos;
	private int mGear;
	private int mSpeed;
	
	/// <summary>
	/// Accumulates elapsed time for SetCurrentTime; delayed time updates reach the label only once
	/// it exceeds 4000 ms, and SetCurrentLap clears it on each lap after the first.
	/// </summary>
	private TTime mTimeUpdateDelay;
	
	private CProgressBar mRevoMeter;
	private CCurveIndicator mCurveIndicator;
	private CSprite mWrongWaySprite;
	private CSprite mCheckeredFlag;
	private CSprite mRewindSprite;
	private CWindow mMinimap;

	public CHUD(int numLaps, int numDrivers, int initialPos, string windowName, string minimapName, string suffix, float curveSignOffsY) {
		// LAP
		mNumLaps = numLaps;
		mLapLabel = CWindowManager.GetChildWindow(windowName, "Lap" + suffix) as CLabel;

		if (mLapLabel != null) {
			mLapLabel.Hide(false);
		}
		
		mLapString = new StringBuilder(" LAP  00/00");
		// -1 never equals a real lap, so the next call always writes the string and the label.
		mCurrentLap = -1;
		SetCurrentLap(1);

		// POSITION
		mNumDrivers = numDrivers;
		mPosLabel = CWindowManager.GetChildWindow(windowName, "Position" + suffix) as CLabel;
		
		if (mPosLabel != null) {
			mPosLabel.Hide(false);
		}
		
		mPosString = new StringBuilder(" POS  1/1");
		// Same trick as the lap: -1 forces the initial position to be written.
		mCurrentPos = -1;
		SetCurrentPos(initialPos);
		
		// TIME
		mTimeString = new StringBuilder(" TIME  __:__.___");
		mTimeUpdateDelay = new TTime(10000);
		mTimeLabel = CWindowManager.GetChildWindow(windowName, "Time" + suffix) as CLabel;
		
		if (mTimeLabel != null) {
			mTimeLabel.Hide(false);
			mTimeLabel.ChangeText(mTimeString.ToString());
		}
		
		// BEST TIME
		mBestTimeString = new StringBuilder(" BEST  __:__.___");
		mBestTimeLabel = CWindowManager.GetChildWindow(windowName, "BestTime" + suffix) as CLabel;
		
		if (mBestTimeLabel != null) {
			mBestTimeLabel.Hide(false);
			mBestTimeLabel.ChangeText(mBestTimeString.ToString());
		}

		// GEAR
		mGearString = new StringBuilder("1");
		mGearLabel = CWindowManager.GetChildWindow(windowName, "Gear" + suffix) as CLabel;
		
		if (mGearLabel != null) {
			// The gear label only gets its text here; unlike the other labels it is not unhidden,
			// and Hide does not hide it either.
			mGearLabel.ChangeText(mGearString.ToString());
		}
		
		mGear = 1;
		
		// SPEED FORMAT
		mSpeedFormatLabel = CWindowManager.GetChildWindow(windowName, "SpeedFormat" + suffix) as CLabel;
		
		if (mSpeedFormatLabel != null) {
			mSpeedFormatLabel.Hide(false);
			mSpeedFormatLabel.ChangeText(COptionsMenu.GetSpeedFormat());
		}
		
		// SPEED
		mSpeedString = new StringBuilder("000");
		mSpeedLabel = CWindowManager.GetChildWindow(windowName, "Speed" + suffix) as CLabel;
		
		if (mSpeedLabel != null) {
			mSpeedLabel.Hide(false);
			mSpeedLabel.ChangeText(mSpeedString.ToString());
		}

		mSpeed = 0;

		// REVOLUTIONS
		mRevoMeter = CWindowManager.GetChildWindow(windowName, "RevoMeter" + suffix) as CProgressBar;
		
		if (mRevoMeter != null) {
			mRevoMeter.SetPercentComplete(0);
		}

		// CURVE SIGN
		mCurveIndicator = null;

		CScene scene = CEngine.GetScene((int)ESceneId.MAIN);

		// WRONG WAY SIGN
		mWrongWaySprite = scene.CreateSprite("gui\\textures\\WrongWay");

		if (mWrongWaySprite != null) {
			// The wrong-way sign sits left of center in the upper part of the screen, shifted down
			// by curveSignOffsY, 60% opaque and disabled until EnableWrongWaySign.
			float x = (CEngine.GetScreenWidth() - mWrongWaySprite.GetTextureWidth()) / 3.5f;
			float y = (CEngine.GetScreenHeight() - mWrongWaySprite.GetTextureHeight()) / 3;
			mWrongWaySprite.SetPosition(x, y + curveSignOffsY, 0);
			mWrongWaySprite.SetColor(new TColor(1, 1, 1, 0.6f));
			mWrongWaySprite.Enable(false);
		}

		// CHECKERED FLAG
		mCheckeredFlag = scene.CreateSprite("gui\\textures\\CheckeredFlag");

		if (mCheckeredFlag != null) {
			// The checkered flag is centered, drawn at render order 125 and starts disabled.
			float x = (CEngine.GetScreenWidth() - mCheckeredFlag.GetTextureWidth()) / 2.0f;
			float y = (CEngine.GetScreenHeight() - mCheckeredFlag.GetTextureHeight()) / 2;
			mCheckeredFlag.SetPosition(x, y, 0);
			mCheckeredFlag.SetColor(new TColor(1, 1, 1, 0.8f));
			mCheckeredFlag.SetRenderOrder(125);
			mCheckeredFlag.Enable(false);
		}
		
		// REWIND MIRROR LEFT ON SCREEN
		mRewindSprite = scene.CreateSprite("gui\\textures\\Rewind");
		
		if (mRewindSprite != null) {
			float x = 0;
			float y = CEngine.GetScreenHeight()/4;
			mRewindSprite.SetPosition(x, y, 0);
			mRewindSprite.SetRenderOrder(115);
			mRewindSprite.Enable(false);
		}
		
		// MINIMAP
		mMinimap = CWindowManager.GetChildWindow(windowName, "Minimap");
		
		if (mMinimap != null) {			
			mMinimap.Hide(false);
			mMinimap.SetBackground(minimapName);
		}
	}

	public void Release() {
		if (mCurveIndicator != null) {
			mCurveIndicator.Release();
		}

		if (mCheckeredFlag != null) {
			CEngine.GetScene((int)ESceneId.MAIN).DestroySprite(ref mCheckeredFlag);
		}

		if (mWrongWaySprite != null) {
			CEngine.GetScene((int)ESceneId.MAIN).DestroySprite(ref mWrongWaySprite);
		}

		if (mRewindSprite != null) {		
			CEngine.GetScene((int)ESceneId.MAIN).DestroySprite(ref mRewindSprite);
		}
	}

	/// <summary>
	/// Only a changed lap no greater than mNumLaps is written. Each number uses one or two digits
	/// from offset 6: for lap 3 of 12 the lap digit goes to 6 and '/' to 7, e becomes 8, the total
	/// fills 8 and 9, and e ends at 10, giving ' LAP  3/12'.
	/// </summary>
	public void SetCurrentLap(int lap) {
		if (lap != mCurrentLap && lap <= mNumLaps) {
			int p = 6;
			int e = 7;

			// Restore the full 11-character buffer so the index writes stay in range after a
			// previous call shortened it.
			mLapString.Length = 11;
			
			if (lap < 10) {
				mLapString[p+0] = (char)('0' + lap);
				mLapString[p+1] = '/';
				e += 1;
			} else {
				mLapString[p+0] = (char)('0' + lap/10);
				mLapString[p+1] = (char)('0' + lap%10);
				mLapString[p+2] = '/';					
				e += 2;
			}

			if (mNumLaps < 10) {
				mLapString[e] = (char)('0' + mNumLaps);
				e += 1;
			}
			else {
				mLapString[e+0] = (char)('0' + mNumLaps/10);
				mLapString[e+1] = (char)('0' + mNumLaps%10);					
				e += 2;
			}
				
			mLapString.Length = e;

			if (mLapLabel != null) {
				mLapLabel.ChangeText(mLapString.ToString());
			}
			
			mCurrentLap = lap;
			
			if (lap > 1) {				// we want to reset this delay at the start/finish line but we don't want to reset it at the beginning of the race
				mTimeUpdateDelay.Clear();
			}
		}
	}

	public void SetCurrentPos(int pos) {
		// Writes single digits only: the position at offset 6 and the driver count at offset 8 of
		// ' POS  1/1'. A driver count lowered by OnDriverLeftRace shows on the next position
		// change.
		if (pos != mCurrentPos) {			
			mPosString[6] = (char)('0' + pos);	
			mPosString[8] = (char)('0' + mNumDrivers);

			if (mPosLabel != null) {
				mPosLabel.ChangeText(mPosString.ToString());
			}
			
			mCurrentPos = pos;
		}
	}
	
	public void OnDriverLeftRace() {
		--mNumDrivers;
	}

	public void SetCurrentTime(TTime time, bool delayUpdate, TTime elapsed) {
		// time
		time.GetAsStopWatch(mTimeString, 7);
		mTimeUpdateDelay += elapsed;

		if (mTimeLabel != null) {
			// A delayed update is shown only once the accumulated delay passes 4000 ms; an
			// undelayed one is shown at once.
			if (mTimeUpdateDelay.ToMilliseconds() > 4000 || !delayUpdate) {
				mTimeLabel.ChangeText(mTimeString.ToString());
			}
		}
	}
	
	public void SetBestTime(TTime time) {
		// time
		time.GetAsStopWatch(mBestTimeString, 7);

		if (mBestTimeLabel != null) {
			mBestTimeLabel.ChangeText(mBestTimeString.ToString());
		}
	}

	public void SetGear(int gear) {
		if (gear != mGear) {
			mGear = gear;

			// Positive gears show their digit; zero or a negative gear shows 'R'.
			if (gear > 0) {
				mGearString[0] = (char)('0' + gear);
			} else {
				mGearString[0] = 'R';
			}
			
			if (mGearLabel != null) {
				mGearLabel.ChangeText(mGearString.ToString());
			}
		}
	}

	public void SetSpeed(int speed) {
		if (speed != mSpeed) {
			// Stores the value clamped to 0..900 and writes hundreds, tens and units into the
			// three-character buffer, e.g. 245 gives '2', '4', '5'.
			mSpeed = CMathUtils.Clamp(speed, 0, 900);
			mSpeedString[0] = (char)('0' + speed/100);
			mSpeedString[1] = (char)('0' + speed/10%10);
			mSpeedString[2] = (char)('0' + speed%10);

			if (mSpeedLabel != null) {
				mSpeedLabel.ChangeText(mSpeedString.ToString());
			}
		}
	}

	public void SetRpm(float rpm) {
		if (mRevoMeter != null) {
			mRevoMeter.SetPercentComplete(rpm);
		}
	}
	
	public void Update(TTime elapsed, float sectorDistance, float sectorLength, int nextSectionIndex, CTrackGuide.ESectionType nextSectionType) {
		if (mCurveIndicator != null) {
			mCurveIndicator.Update(elapsed, sectorDistance, sectorLength, nextSectionIndex, nextSectionType);
		}
	}
	
	public void EnableWrongWaySign(bool enable) {
		if (mWrongWaySprite != null) {
			mWrongWaySprite.Enable(enable);
		}
	}

	public void EnableCheckeredFlag(bool enable) {
		if (mCheckeredFlag != null) {
			mCheckeredFlag.Enable(enable);
		}
	}
	
	public void EnableRewindIndicator(bool enable) {
		if (mRewindSprite != null) {
			mRewindSprite.Enable(enable);
		}
	}
	
	public void RefreshSpeedFormat() {
		if (mSpeedFormatLabel != null) {
			mSpeedFormatLabel.ChangeText(COptionsMenu.GetSpeedFormat());
		}
	}
	
	public void Hide() {
		if (mLapLabel != null) {
			mLapLabel.Hide(true);
		}
		
		if (mPosLabel != null) {
			mPosLabel.Hide(true);
		}
		
		if (mTimeLabel != null) {
			mTimeLabel.Hide(true);
		}
		
		if (mBestTimeLabel != null) {
			mBestTimeLabel.Hide(true);
		}
		
		if (mSpeedLabel != null) {
			mSpeedLabel.Hide(true);
		}
		
		if (mSpeedFormatLabel != null) {
			mSpeedFormatLabel.Hide(true);
		}
		
		if (mMinimap != null) {
			mMinimap.Hide(true);
		}
		
		EnableWrongWaySign(false);
		EnableCheckeredFlag(false);
	}
}
