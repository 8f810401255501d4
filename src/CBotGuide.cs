using Framework;
using Framework.Gfx;

/**
 * Calculates which section the car is in and other
 * things related to the track described by the track guide.
 */
public class CBotGuide
{
    /** The <code>CTrackGuide</code> object that this <code>CBotGuide</code>
     * is using to get information about the track. */
    private CTrackGuide mTrackGuide;
    /** The <code>CBezierSpline</code> description of the track. */
    private CBezierSpline mSpline;
    /** The current section the car is in. */
    private int mCurrentSection;
    /** The next section that is on the track. */
    private int mNextSection;
    /** The distance of the current position on the spline. */
    private float mSplineDistance;

    /** The width of the lane in world units. */
    private float mLaneWidth;

    /** In case we are changing lanes, the lane we are changing from,
     * otherwise - the current lane. */
    private float mSourceLane;
    /** The lane we are heading to. */
    private int mDestLane;
    /** The lane we are actually at, interpolated while changing lanes. */
    private float mInterpLane;
    /** True, when we are changing lane. */
    private bool mChangingLane;
    /** The kind of lane the bot wants to drive in. */
    private ELane mLane;
    /** Position on the line currently decided by mCurrentSection, mInterpLane and mSplineDistance. */
    private TVector3 mPosition;

    /** 
     * If inited with <code>InitModel</code>,
     * the model to place where the bot is.
     */
    private CModel mModel;
    /** The time elapsed since the lane change started. */
    private TTime mLaneChangeTime;
    /** The duration of the lane change. */
    private TTime mLaneChangeDuration;

    /**
     * The constructor inits all the values.
     * @param trackGuide The <code>CTrackGuide</code> object that describes
     * the track for this bot. The object will hold to a pointer to the object
     * during the course of its existence.
     * @param spline The <code>CBezierSpline</code> object describing the track
     * main guide. The object will hold a pointer to this object during the object's
     * whole existence.
     * @param laneWidth The width in world units of a single lane.
     */
    public CBotGuide(
        CTrackGuide trackGuide,
        CBezierSpline spline,
        int startSection,
        float startDistance,
        float laneWidth,
        int startLane,
        float floorHeight)
    {
        mTrackGuide = trackGuide;
        mSpline = spline;
        mCurrentSection = startSection;
        // Section indices wrap, so after the last section the next one is section 0; for 8
        // sections, section 7 is followed by 0.
        mNextSection = (mCurrentSection + 1) % mSpline.GetSectionCount();
        mSplineDistance = startDistance;
        mLaneWidth = laneWidth;
        mSourceLane = startLane;
        mDestLane = startLane;
        mInterpLane = startLane;
        mChangingLane = false;
        mLaneChangeTime = new TTime();
        // Every lane change is spread over this duration, so the blend factor goes from 0 to 1
        // across it.
        mLaneChangeDuration = new TTime(1000);
        mLane = ELane.CURRENT;

        // A zero elapsed time places the bot at its start point without moving a lane change on.
        UpdatePosition(new TTime(), floorHeight);
    }

    public void Release()
    {
        if (mModel != null)
        {
            // The model belongs to the main scene, so it must be destroyed through that scene.
            CEngine.GetScene((int)ESceneId.MAIN).DestroyModel(ref mModel);
        }
    }

    public bool IsChangingLane()
    {
        return mChangingLane;
    }

    public TTime GetLaneChangeDuration()
    {
        return mLaneChangeDuration;
    }

    /** 
     * Setting lane to <code>ELANE_GOOD</code> makes sense only,
     * when the current lane is already <code>ELANE_GOOD</code>.
     */
    public void SetLane(ELane lane)
    {
        if (lane != mLane)
        {
            if (lane == ELane.CURRENT)
            {
                // Set the source of our change to where we'll start:
                mSourceLane = mInterpLane;
                // Calculate the destination:
                mDestLane = CMathUtils.Round(mSourceLane);
            }
            else
            {
                // We are changing from the current position:
                mSourceLane = mInterpLane;
                UpdateDestLane(lane);
            }

            // The flag is set even when the destination lane is unchanged; the change then runs
            // its full duration toward the same lane.
            mChangingLane = true;
            mLane = lane;
        }
    }

    public void ChangeLane()
    {
        switch (mLane)
        {
            case ELane.BEST:
                mLane = ELane.OVERTAKING;
                mChangingLane = true;
                UpdateDestLane(mLane);
                break;
            case ELane.OVERTAKING:
                mLane = ELane.BEST;
                mChangingLane = true;
                UpdateDestLane(mLane);
                break;
            case ELane.CURRENT:
                // Change to the opposite lane that we are actually in.
                if (CMathUtils.Round(mSourceLane) ==
                    mTrackGuide.GetSection(mCurrentSection).mBestLane)
                {
                    mLane = ELane.OVERTAKING;
                }
                else
                {
                    mLane = ELane.BEST;
                }
                mChangingLane = true;
                UpdateDestLane(mLane);
                break;

            default:
                break;
        }
    }

    private bool UpdateDestLane(ELane lane)
    {
        // The return value reports whether the target lane differs, which UpdatePosition uses to
        // decide when to start a new change.
        int oldLane = mDestLane;
        // CURRENT leaves the destination untouched, so it only ever returns false.
        switch (lane)
        {
            case ELane.BEST:
                mDestLane = mTrackGuide.GetSection(mCurrentSection).mBestLane;
                break;

            case ELane.OVERTAKING:
                mDestLane = mTrackGuide.GetSection(mCurrentSection).mOvertakingLane;
                break;
        }

        return (oldLane != mDestLane);
    }

    /*
     * Update the position as it was already incremented.
     */
    private void UpdatePosition(TTime elapsed, float floorHeight)
    {
        TVector3 normal;
        TVector3 lateralVector = new TVector3();

        // Get position on the spline.
        mSpline.GetPoint(
            ref mCurrentSection,
            ref mSplineDistance,
            out mPosition,
            out normal,
            out lateralVector);

        mNextSection = (mCurrentSection + 1) % mSpline.GetSectionCount();
        // When no change is running the bot sits exactly on the destination lane; the blend below
        // overrides this only during a change.
        mInterpLane = mDestLane;

        /*
            If we are changing lanes, interpolate the lane position
            by lane change time and lane change duration,
            otherwise check if the lane needs to be changed and
            if so, start the lane change.
         */
        if (mChangingLane)
        {
            mLaneChangeTime += elapsed;
            if (mLaneChangeTime < mLaneChangeDuration)
            {
                // The blend factor is the fraction of the duration used; 250 ms into a 1000 ms
                // change gives 0.25, a quarter of the way across.
                float blend = mLaneChangeTime.ToFloatSeconds() /
                    mLaneChangeDuration.ToFloatSeconds();
                mInterpLane = CMathUtils.Lerp(
                    mSourceLane, mDestLane, blend);
            }
            else
            {
                // The change is done.
                mSourceLane = mDestLane;
                mChangingLane = false;
                mLaneChangeTime.Clear();
            }
        }
        else if (UpdateDestLane(mLane))
        {
            // Start changing the lane.
            mChangingLane = true;
            mSourceLane = mInterpLane;
        }



        // Add to lateral position the offset of the lane that we are now driving in.
        mPosition += lateralVector * mInterpLane * mLaneWidth;
    }

    /**
     * Get the position after update.
     */
    public TVector3 GetPosition()
    {
        return mPosition;
    }

    /**
        Advance by the given distance in the section that we are currently in.
        Advance in the track path accordingly.
     */
    public void Advance(TTime elapsed, float distance,
        float floorHeight)
    {
        // The distance may run past the section's length; UpdatePosition hands the carry-over to
        // the spline call.
        mSplineDistance += distance;

        UpdatePosition(elapsed, floorHeight);
    }

    public int GetCurrentSection()
    {
        return mCurrentSection;
    }

    /** 
     * Retrieve the speed that the car should drive along with
     * in the section that the car is now.
     */
    public float GetRecommendedSpeed()
    {
        return mTrackGuide.GetSection(mCurrentSection).mMaxSpeed;
    }

    public int GetRecommendedGear()
    {
        return mTrackGuide.GetSection(mCurrentSection).mRecommendedGear;
    }

    /** 
     * Get the normalized version of the current distance
     * in the section, that is, a [0, 1] value representing
     * how far we proceeded in this section.
     * @return Value between 0 and 1 inclusively (if we are nearly at some section, something like 0.9999).
     */
    public float GetRelativeSectionDistance()
    {
        // The distance is kept relative to the start of the current section, so dividing by that
        // section's length gives the fraction covered.
        return mSplineDistance / mSpline.GetSectionLength(mCurrentSection);
    }

    public bool CurrentSectionIsStraight()
    {
        return mTrackGuide.GetSection(mCurrentSection).mType ==
            CTrackGuide.ESectionType.STRAIGHT;
    }

    public enum ELane
    {
        BEST,
        OVERTAKING,
        CURRENT
    }

    /// <summary>
    /// Holds enough to restore a bot's progress, but not the track, spline, model or lane change
    /// duration.
    /// </summary>
    public struct TStateData
    {
        public int mCurrentSection;
        public int mNextSection;
        public float mSplineDistance;
        public float mLaneWidth;
        public float mSourceLane;
        public int mDestLane;
        public float mInterpLane;
        public bool mChangingLane;
        public CBotGuide.ELane mLane;
        public TVector3 mPosition;
        public TTime mLaneChangeTime;
    }

    /// <summary>
    /// Replaces the whole guide state, so a state saved from another track or spline gives section
    /// indices that do not match.
    /// </summary>
    public TStateData GetState()
    {
        TStateData statedata = new TStateData();
        statedata.mCurrentSection = mCurrentSection;
        statedata.mNextSection = mNextSection;
        statedata.mSplineDistance = mSplineDistance;
        statedata.mLaneWidth = mLaneWidth;
        statedata.mSourceLane = mSourceLane;
        statedata.mDestLane = mDestLane;
        statedata.mInterpLane = mInterpLane;
        statedata.mChangingLane = mChangingLane;
        statedata.mLane = mLane;
        statedata.mPosition = mPosition;
        statedata.mLaneChangeTime = mLaneChangeTime;
        return statedata;
    }

    public void SetState(TStateData data)
    {
        mCurrentSection = data.mCurrentSection;
        mNextSection = data.mNextSection;
        mSplineDistance = data.mSplineDistance;
        mLaneWidth = data.mLaneWidth;
        mSourceLane = data.mSourceLane;
        mDestLane = data.mDestLane;
        mInterpLane = data.mInterpLane;
        mChangingLane = data.mChangingLane;
        mLane = data.mLane;
        mPosition = data.mPosition;
        mLaneChangeTime = data.mLaneChangeTime;
    }
}
