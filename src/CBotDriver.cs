/*
 * Drives a computer-controlled car by steering toward a target point that a CBotGuide moves along
 * the track spline ahead of the car. Each running frame follows a fixed order: work out skill from
 * race distance against a reference driver, choose a lane or brake from nearby cars, push the
 * target further ahead, steer toward it, then apply throttle. Flags and distances set by one step
 * are read by later steps in the same frame or in the next one. A random number drawn once per new
 * track section, compared with the current skill, decides when the bot drifts into the overtaking
 * lane.
 */
using System;
using Framework;
using Framework.Gfx;

/// <summary>
/// Type definitions
/// </summary>

/// <summary>
/// Declarations
/// </summary>
public class CBotDriver: CDriver
{
    /// <summary>
    /// Attributes
    /// </summary>
    private CBotGuide mGuide;
    /// <summary>
    /// The guide target is kept between this look-ahead distance and mMinTargetDistance.
    /// AdvanceTarget picks a point in that range from the car's speed.
    /// </summary>
    private float mMaxTargetDistance;
    private float mMinTargetDistance;
    /// <summary>
    /// Horizontal distance from the car to the guide target. TurnWheelsToTarget measures it and the
    /// next frame's AdvanceTarget reads it.
    /// </summary>
    private float mCurrentTargetDistance;
    private float mLinearVelocity;
    /// <summary>
    /// How far ahead, in seconds of closing time, EvaluateDanger counts a slower car as a threat.
    /// </summary>
    private float mCollisionAnticipationSeconds;
    /// <summary>
    /// Cleared at the start of every Update, set only by AvoidCollisions, and read by Accelerate
    /// later in the same frame.
    /// </summary>
    private bool mEmergencyBrake;
    private int mOldSection;
    /// <summary>
    /// Starts at 1.0, so TimeToMakeMistake stays false until the first new section redraws it, for
    /// any skill of zero or more.
    /// </summary>
    private float mRandomNumber;
    private float mCurrentSkill;
    private CDriver mReferenceDriver;
    private float mTotalRaceDistance;
    /// <summary>
    /// Returned through GetAutoBrakeFactor. It is lowered below 1 only when the bot is behind its
    /// target gap to the reference driver.
    /// </summary>
    private float mAutobrakeFactor;

    /// <summary>
    /// Types
    /// </summary>
    private struct TDanger
    {
        public bool mSlowCarAhead;
        public bool mCarInParallel;
    }

    /// <summary>
    /// Methods
    /// </summary>
    public CBotDriver(int entityId, TParams param)
        : base(entityId, param)
    {
        CCar.TParams carParams = GetCar().GetParams();
        // The guide starts at the car's own spline section and distance and uses a fifth of the
        // road width as its lane parameter.
        mGuide = new CBotGuide(param.mTrackGuide, carParams.mSpline, carParams.mStartSection,
            carParams.mStartDistance, param.mRoadWidth * 0.2f, 0,
            GetCar().GetPosition().mY);
        // The target is kept between two and four checkpoint spacings ahead of the car.
        mMaxTargetDistance = GetDistBetweenCheckPoints() * 4.0f;
        mMinTargetDistance = GetDistBetweenCheckPoints() * 2.0f;
        mCurrentTargetDistance = mMinTargetDistance;
        mLinearVelocity = 0.0f;
        // Twice the guide's lane-change time, so a slower car is flagged early enough for a lane
        // change to finish first.
        mCollisionAnticipationSeconds = 2.0f * mGuide.GetLaneChangeDuration().ToFloatSeconds();
        mEmergencyBrake = false;
        mOldSection = carParams.mStartSection;
        mRandomNumber = 1.0f;
        mCurrentSkill = 1.0f;
        mReferenceDriver = null;
        mTotalRaceDistance = carParams.mSpline.GetTotalLength();
        mAutobrakeFactor = 1.0f;

        // Advance target so that it looks ahead
        mGuide.Advance(new TTime(), mMinTargetDistance, GetCar().GetPosition().mY);

        // Set minimap icon
        CScene scene = CEngine.GetScene((int)ESceneId.MAIN);
        // mMinimapIcon is inherited from CDriver. Render order 115 decides where the icon is drawn
        // among the other scene sprites.
        mMinimapIcon = scene.CreateSprite(@"gui\textures\MinimapBot", null);
        mMinimapIcon.SetRenderOrder(115);
    }
    public override void Release()
    {
        // The base class is released first, then the guide this class owns. The reference driver
        // is only dropped, not released.
        base.Release();
        mGuide.Release();
        mReferenceDriver = null;
    }
    public void SetReferenceDriver(CDriver driver)
    {
        mReferenceDriver = driver;
    }
    public override void Update(TTime elapsed)
    {
        base.Update(elapsed);
        // Reset so that a brake request from an earlier frame does not carry over.
        mEmergencyBrake = false;
        mLinearVelocity = GetCar().GetLinearVelocity();

        // Skill is computed before AvoidCollisions because TimeToMakeMistake reads mCurrentSkill.
        // Wheels are turned after the target moves, so steering aims at this frame's target.
        switch (GetState())
        {
            case EState.RUNNING:
                ComputeCurrentSkill();
                AvoidCollisions();
                AdvanceTarget(elapsed);
                TurnWheelsToTarget();
                Accelerate();
                break;
            case EState.FINISHED:
                AvoidCollisions();
                AdvanceTarget(elapsed);
                TurnWheelsToTarget();
                // After finishing, the bot only keeps steering and avoiding cars. It gets half
                // throttle while the guide is in section 0 and none otherwise.
                GetCar().Accelerate((mGuide.GetCurrentSection() > 0) ? 0.0f : 0.5f);
                break;
        }
    }
    private void AvoidCollisions()
    {
        // No new lane decision is made until a lane change in progress has finished.
        if (mGuide.IsChangingLane() == true)
        {
            return;
        }

        // A slower car ahead with a car alongside means brake, since the lane cannot change. A car
        // ahead only means change lane. A car alongside only means stay in the current lane.
        TDanger danger = EvaluateDanger(mCollisionAnticipationSeconds);

        if (danger.mSlowCarAhead == true)
        {
            if (danger.mCarInParallel == true)
            {
                mEmergencyBrake = true;
            }
            else
            {
                mGuide.ChangeLane();
            }
        }
        else if (danger.mCarInParallel == true)
        {
            mGuide.SetLane(CBotGuide.ELane.CURRENT);
        }
        else
        {
            // With no danger the bot sometimes moves to the overtaking lane; lower skill makes this
            // more likely, see TimeToMakeMistake.
            mGuide.SetLane((TimeToMakeMistake() == true ? CBotGuide.ELane.OVERTAKING : CBotGuide.ELane.CURRENT));
        }
    }
    private void AdvanceTarget(TTime elapsed)
    {
        // Adjust how much further we advance the target (depends on speed)
        float speedFactor = CMathUtils.Clamp(mLinearVelocity / 40.0f, 0.0f, 1.0f);
        // Example: at speed 20 the factor is 0.5, so with checkpoints 10 apart the desired
        // look-ahead is halfway between 20 and 40, which is 30.
        float targetAdvance = CMathUtils.Lerp(mMinTargetDistance, mMaxTargetDistance, speedFactor);

        // Advance target
        if (mCurrentTargetDistance < targetAdvance)
        {
            // The guide is only moved forward, by the shortfall between the desired look-ahead and
            // the last measured distance. If the target is already far enough ahead, nothing is
            // done.
            float distance = targetAdvance - mCurrentTargetDistance;
            mGuide.Advance(elapsed, distance, GetCar().GetPosition().mY);
        }
    }
    private void TurnWheelsToTarget()
    {
        TVector3 toTarget = mGuide.GetPosition() - GetCar().GetPosition();
        // Height is dropped so the distance and angle are measured in the XZ plane only.
        toTarget.mY = 0.0f;
        mCurrentTargetDistance = toTarget.Length();
        TAngle targetAngle = toTarget.GetAngleXZ();
        TAngle distAngle = TAngle.GetShortestDistance(GetCar().GetRotation().mYaw, targetAngle);
        float distAngleDeg = distAngle.ToDegrees(false);

        const float turnFactor = 0.5f;

        float maxSteeringAngle = GetCar().GetMaxSteeringAngle().ToDegrees(true);

        // The angle error is halved and scaled by the maximum steering angle. For example, a 20
        // degree error with a 40 degree maximum gives steering -0.25.
        GetCar().SetSteering(-distAngleDeg * turnFactor / maxSteeringAngle);
    }
    private TDanger EvaluateDanger(float anticipationSec)
    {
        TDanger answer = new TDanger();
        int count = GetNearbyCarsCount();
        if (count > 0)
        {
            for (int i = 0; (i < count); i++)
            {
                CDriver.TCarInfo carInfo;
                GetNearbyCar(i, out carInfo);
                // A car within 15 degrees with mSineLen under 4 counts as ahead in our lane. A car
                // from 25 to 135 degrees counts as parallel. Cars at any other angle are ignored.
                float ang = carInfo.mAngle.ToDegrees(false);

                //Close and in our lane?
                if (ang < 15.0f && carInfo.mSineLen < 4f)
                {
                    // Is the car in front going slowly and is it close
                    if (carInfo.mSpeed < this.mLinearVelocity)
                    {
                        // Time to contact is distance over closing speed. For example, 30 units
                        // apart, at 25 against 15, gives 3 seconds, compared with the anticipation
                        // time.
                        float timeToContact = (carInfo.mDistance) / (this.mLinearVelocity - carInfo.mSpeed);
                        if (timeToContact < anticipationSec)
                        {
                            answer.mSlowCarAhead = true;
                        }
                    }
                    else if (carInfo.mDistance < 8.0f)
                    {
                        // A car ahead that is not slower only counts as a danger when it is closer
                        // than 8 units.
                        answer.mSlowCarAhead = true;
                    }
                }
                else if (ang > 25.0f && ang < 135)
                {
                    // Is the car in a parallel track?
                    answer.mCarInParallel = true;
                }
            }
        }
        return answer;
    }
    private void Accelerate()
    {
        // Throttle is scaled from 0.4 at skill 0 to 1.0 at skill 1. For example, skill 0.5 gives
        // 0.7.
        float throttle = CMathUtils.Lerp(0.4f, 1.0f, mCurrentSkill);
        GetCar().Accelerate((mEmergencyBrake == true ? 0.0f : throttle));
    }
    private void ComputeCurrentSkill()
    {
        // Assume maximum skill as default
        mCurrentSkill = GetSkillMax();
        mAutobrakeFactor = 1.0f;

        // Adjust skill depending on current distance
        const int timeMs = 15000;
        // For the first 15000 ms of race time the bot keeps maximum skill and no extra braking.
        bool firstLap = (GetTotalRaceTime().ToMilliseconds() < timeMs);
        if ((mReferenceDriver != null) && (firstLap == false) && (mReferenceDriver.GetState() == EState.RUNNING))
        {
            float raceDistance = GetRaceDistance();
            float factor = CMathUtils.Clamp(raceDistance / mTotalRaceDistance, 0.0f, 1.0f);
            float targetDistance = CMathUtils.Lerp(GetTargetDistanceStart(), GetTargetDistanceEnd(), factor);
            float referenceDistance = mReferenceDriver.GetRaceDistance();
            // Positive means the bot is further ahead of the reference driver than the target gap.
            // The target gap moves from the start value to the end value as the race goes on.
            float distance = raceDistance - (targetDistance + referenceDistance);
            if (distance >= 0.0f)
            {
                const float maxExcessDistance = 200.0f;
                // Being ahead lowers skill, up to the minimum at 200 units of excess. For example,
                // 100 units ahead gives the skill halfway between maximum and minimum.
                float param = CMathUtils.Clamp(distance / maxExcessDistance, 0.0f, 1.0f);
                mCurrentSkill = CMathUtils.Lerp(GetSkillMax(), GetSkillMin(), param);
            }
            else
            {
                const float maxLessDistance = 100.0f;
                float param = CMathUtils.Clamp((-distance) / maxLessDistance, 0.0f, 1.0f);
                // Being behind keeps maximum skill and lowers the autobrake factor, down to 0.3 at
                // 100 units or more behind. For example, 50 units behind gives 0.65.
                mAutobrakeFactor = CMathUtils.Lerp(0.3f, 1.0f, 1.0f - param);
            }
        }
    }
    override protected float GetAutoBrakeFactor()
    {
        return mAutobrakeFactor;
    }
    private bool TimeToMakeMistake()
    {
        // Randomly generate a boolean response, depending on the current skill
        float randomLimit = 1.0f - mCurrentSkill;
        // For example, skill 0.8 gives a 20% chance per drawn number. The result stays the same
        // until the next section redraw.
        return (mRandomNumber < randomLimit);
    }
    override protected void OnNextCheckPointCrossed(CCheckPoint check)
    {
        base.OnNextCheckPointCrossed(check);

        // Randomly set a new number, so that it triggers behaviours based on the calculated skill
        // This random number is set only once, for each time the bot crosses a check point
        int section = mGuide.GetCurrentSection();
        // A new number is drawn only when the guide's section has changed since the last draw.
        if (section != mOldSection)
        {
            mRandomNumber = (float)GetRandGen().NextDouble();
            mOldSection = section;
        }
    }
    /// <summary>
    /// These two methods let the base class read and restore the guide's internal state.
    /// </summary>
    override protected CBotGuide.TStateData GetBotGuideState()
    {
        return mGuide.GetState();
    }
    override protected void SetBotGuideState(CBotGuide.TStateData data)
    {
        mGuide.SetState(data);
    }
}
