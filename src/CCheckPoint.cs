using Framework;

/// <summary>
/// A line across the road at one point of the racing line; a node of the ring CCheckPointList builds.
/// </summary>
public class CCheckPoint
{
    private TLine mLine;        // from the left edge to the right edge
    private TAngle mAngle;
    private int mIndex;
    private int mSection;
    private float mDistance;
    private float mDistanceAhead;
    private CCheckPoint mNext;
    private CCheckPoint mPrev;

    public CCheckPoint(TLine line, TAngle angle, int index, int section, float distance, float distanceAhead)
    {
        mLine = line;
        mAngle = angle;
        mIndex = index;
        mSection = section;
        mDistance = distance;
        mDistanceAhead = distanceAhead;
    }

    public void SetNext(CCheckPoint next) { mNext = next; }
    public void SetPrev(CCheckPoint prev) { mPrev = prev; }
    public CCheckPoint GetNext() { return mNext; }
    public CCheckPoint GetPrev() { return mPrev; }

    /// <summary>Unlinks this checkpoint; with all, every checkpoint after it up to the ring's start too.</summary>
    public void Release(bool all)
    {
        CCheckPoint cp = this;
        do {
            CCheckPoint next = cp.mNext;
            cp.mNext = null;
            cp.mPrev = null;
            cp = next;
        } while (all && cp != null && cp != this);
    }

    public int GetIndex() { return mIndex; }

    /// <summary>Whether the segment from-to crosses this checkpoint's line (XZ plane, either direction).</summary>
    public bool Intersects(TVector3 from, TVector3 to) { return mLine.Intersects(new TLine(from, to)); }

    public TVector3 GetPos() { return mLine.mStart.Lerp(mLine.mEnd, 0.5f); }

    /// <summary>Centre moved by lateralOffset to the right (negative: to the left).</summary>
    public TVector3 GetPos(float lateralOffset)
    {
        return GetPos() + (mLine.mEnd - mLine.mStart).GetNormalized() * lateralOffset;
    }

    public TAngle GetAngle() { return mAngle; }
    public int GetSplineSection() { return mSection; }
    public float GetSplineDistance() { return mDistance; }
    public float GetSplineDistanceAhead() { return mDistanceAhead; }
}
