/*
 * Builds per-section driving hints for a spline track: corner type, preferred and overtaking lane
 * (-1, 0 or 1), a speed cap and a recommended gear. The constructor first classifies each section
 * on its own through ComputeSection. It then makes a second, wrapping pass in which
 * OptimizeSection may change the lanes of the section that precedes a sharp corner. GetSection
 * returns a copy of the result by index.
 */
using Framework;

public class CTrackGuide
{
  /// <summary>
  /// Default speed cap for sections with no curvature limit, and upper bound of every computed cap.
  /// </summary>
  private const float mUnlimitedSpeed = 1000.0f;

  public enum ESectionType
  {
    STRAIGHT,
    CURVE_LEFT_WIDE,
    CURVE_LEFT_90,
    CURVE_LEFT_CLOSED,
    CURVE_RIGHT_WIDE,
    CURVE_RIGHT_90,
    CURVE_RIGHT_CLOSED
  }

  /// <summary>
  /// Because this is a struct, a section has to be copied out, changed and written back, as the
  /// second phase does.
  /// </summary>
  public struct TSection
  {
    public int        mIndex;
    public ESectionType mType;
    public int        mBestLane;                 
    public int        mOvertakingLane;
    public TAngle     mAngleInc;
    public float      mMaxSpeed;
    public int        mRecommendedGear;
  }

  private TSection [] mSections;
  private int         mNumGears;

  public CTrackGuide (CBezierSpline spline, int numGears, int category)
  {
    mSections = new TSection [spline.GetSectionCount ()];
    mNumGears = numGears;

    // First phase: compute for basic sections
    for (int idx = 0; idx < mSections.Length; ++idx)
    {
      // Initialize section
      mSections [idx].mIndex = idx;
      mSections [idx].mMaxSpeed = mUnlimitedSpeed;
      // Straights and wide curves keep this top gear; only 90-degree and closed curves lower it.
      mSections [idx].mRecommendedGear = numGears; // Max 

      // Compute guide for this section
      ComputeSection (spline, ref mSections [idx], category); 
    }

    // Second phase: compute complex paths that involve more than 1 section
    for (int idx = 0; idx < mSections.Length; ++idx)
    {
      // Section 0's predecessor is the last section, so the track is treated as a loop.
      int prevIdx = (idx == 0)?mSections.Length - 1:idx - 1;
      // OptimizeSection reads only the section types and rewrites only lane fields, so the order
      // of this pass does not change the outcome.
      TSection section = mSections [prevIdx];

      if (OptimizeSection (spline, mSections [idx], ref section))
        mSections [prevIdx] = section;
    }
  }

  private void ComputeSection (CBezierSpline spline, ref TSection section, int category)
  {
    if (spline.SectionIsCurve (section.mIndex))
    {
      TAngle a, b;
      bool shortSection, advanced;
      int medium, medium2, high;
      float curvature;

      // Tangents at parameters 0 and 1 give the heading at the start and end of the section in the
      // XZ plane; their difference is the turn.
      TVector3 tang = spline.GetSectionTangent (section.mIndex, 0); 
      a = tang.GetAngleXZ ();
      tang = spline.GetSectionTangent (section.mIndex, 1); 
      b = tang.GetAngleXZ ();
      
      // Sections under 150 units count as short and get one gear lower, and a category above 1
      // lowers every corner gear by one more.
      shortSection = spline.GetSectionLength (section.mIndex) < 150;
      advanced = (category > 1);
      
      // With 5 gears and category 1 this gives medium 3, medium2 4 and high 5; with category 2
      // they become 2, 3 and 4.
      medium = mNumGears - ((advanced)?3:2);
      medium2 = mNumGears - ((advanced)?2:1);
      high = mNumGears - ((advanced)?1:0);
      
      section.mAngleInc = b - a;

      int angle = CMathUtils.Round (section.mAngleInc.ToDegrees (false));
      // Positive turns get LEFT types, while zero and negative turns get RIGHT types. A rounded 90
      // becomes CURVE_LEFT_90 and -130 becomes CURVE_RIGHT_CLOSED; 50 and 120 themselves fall in
      // the 90 band.
      if (angle > 0)
      {
        section.mBestLane = -1;
        section.mOvertakingLane = 1;

        if (angle < 50)
        {
          section.mType = ESectionType.CURVE_LEFT_WIDE;
          section.mBestLane = 0;
        }
        else if (angle > 120)
        {
          section.mType = ESectionType.CURVE_LEFT_CLOSED;
          section.mRecommendedGear = (shortSection)?medium:medium2;
        }
        else
        {
          section.mType = ESectionType.CURVE_LEFT_90;
          section.mRecommendedGear = (shortSection)?medium2:high;
        }
      }
      else
      {
        section.mBestLane = 1;
        section.mOvertakingLane = -1;

        if (angle > -50)
        {
          section.mType = ESectionType.CURVE_RIGHT_WIDE;
          section.mBestLane = 0;
        }
        else if (angle < -120)
        {
          section.mType = ESectionType.CURVE_RIGHT_CLOSED;
          section.mRecommendedGear = (shortSection)?medium:medium2;
        }
        else
        {
          section.mType = ESectionType.CURVE_RIGHT_90;
          section.mRecommendedGear = (shortSection)?medium2:high;
        }
      }

      // Curvature is degrees turned per unit length: a 90-degree turn over 100 units gives 0.9 and
      // a cap of 50 / 0.9 ≈ 55.6.
      curvature = CMathUtils.Abs (section.mAngleInc.ToDegrees (false) /
                                  spline.GetSectionLength (section.mIndex));
      // Skipped for zero curvature to avoid dividing by zero, which leaves the cap unlimited.
      if (!CMathUtils.FloatEquals (curvature, 0))
        section.mMaxSpeed = CMathUtils.Clamp (50 / curvature, 0, mUnlimitedSpeed);

    }
    else
    {
      // Straight
      section.mType = ESectionType.STRAIGHT;
      section.mBestLane = 0;
      section.mOvertakingLane = 1;
    }
  }

  private bool OptimizeSection (CBezierSpline spline, TSection current, ref TSection prev)
  {
    bool modified = false;

    // Before a sharp left, a straight predecessor moves to best lane 1 and a sharp-right
    // predecessor is centred. The sharp-right case mirrors this with lane -1, and wide curves
    // change nothing.
    if ((current.mType == ESectionType.CURVE_LEFT_90) ||
        (current.mType == ESectionType.CURVE_LEFT_CLOSED))
    {
      if (prev.mType == ESectionType.STRAIGHT)
      {
        prev.mBestLane = 1;
        prev.mOvertakingLane = -1;
        modified = true;
      }
      else if ((prev.mType == ESectionType.CURVE_RIGHT_90) ||
               (prev.mType == ESectionType.CURVE_RIGHT_CLOSED))
      {
        prev.mBestLane = 0;
        prev.mOvertakingLane = 1;
        modified = true;
      }
    }
    else if ((current.mType == ESectionType.CURVE_RIGHT_90) ||
             (current.mType == ESectionType.CURVE_RIGHT_CLOSED))
    {
      if (prev.mType == ESectionType.STRAIGHT)
      {
        prev.mBestLane = -1;
        prev.mOvertakingLane = 1;
        modified = true;
      }
      else if ((prev.mType == ESectionType.CURVE_LEFT_90) ||
               (prev.mType == ESectionType.CURVE_LEFT_CLOSED))
      {
        prev.mBestLane = 0;
        prev.mOvertakingLane = -1;
        modified = true;
      }
    }

    return modified;
  }

  public TSection GetSection (int section)
  {
    return (mSections [section]);
  }
}
