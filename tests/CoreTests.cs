/*
 * Checks the shipped data tables, the checkpoint ring and the track guide on real track splines,
 * then spline loading, scaling, point lookup and reversal, and the wrap rules of angles. Near
 * compares floats within 0.05.
 */
using Framework;
using Xunit;

/// <summary>Data tables, checkpoints and track guide on the shipped data; the root spline and angle rules.</summary>
public class CoreTests
{
    /// <summary>
    /// Takes the first path of the track's SVG and scales it to the record's terrain size, so
    /// lengths and positions are in terrain units.
    /// </summary>
    static CBezierSpline LoadTrack(string key)
    {
        CTrackDatabase db = new CTrackDatabase("Content\\tracks\\tracks.xml");
        db.Read();
        CTrackDatabase.TRecord rec = db.GetRecord(key);
        CBezierSpline spline = CBezierSplineLoader.LoadSVG(rec.mSplineFileName).Get(0);
        spline.ScaleTo(rec.mTerrainLengthX, rec.mTerrainLengthZ);
        return spline;
    }

    static void Near(float expected, float actual) { Assert.InRange(actual, expected - 0.05f, expected + 0.05f); }

    [Fact]
    public void TrackNamesPutDemoTracksFirst()
    {
        CTrackDatabase db = new CTrackDatabase("Content\\tracks\\tracks.xml");
        db.Read();
        // The flag reverses the order: false gives 00 then 11, and true gives 11 then 00.
        Assert.Equal(new[] { "00", "11" }, db.GetTrackNames(false).ToArray());
        Assert.Equal(new[] { "11", "00" }, db.GetTrackNames(true).ToArray());
        Assert.Null(db.GetRecord("nope").mSplineFileName);
    }

    [Fact]
    public void DriversAndCategoriesLookups()
    {
        CDriverDatabase drivers = new CDriverDatabase("Content/drivers.xml");
        drivers.Read();
        Assert.Equal(7, drivers.GetDriverCount(0));
        Assert.Equal(2, drivers.GetDriverCount(1));
        Assert.Equal("Hugo", drivers.GetRecord(1, 0).mName);
        Assert.Equal("Ines", drivers.GetRecord(1, 1).mName);
        // An index past the category's count, like the null name below, gives a record that is not
        // valid.
        Assert.False(drivers.GetRecord(1, 2).IsValid());
        Assert.False(drivers.GetRecord(null).IsValid());

        CCategoryDatabase categories = new CCategoryDatabase("Content\\categories.xml");
        categories.Read();
        Assert.Equal(new[] { "00", "01", "02" }, categories.GetAvailableCars("0").ToArray());
        Assert.Equal(0, categories.GetAvailableCars("unknown").Size());
    }

    [Fact]
    public void CheckPointsRingAndCrossings()
    {
        // Track 00: clockwise; section 0 runs from (200,100) along +X; checkpoints every 20 m.
        CCheckPointList list = new CCheckPointList(LoadTrack("00"), 20, 28);
        Assert.Equal(46, list.GetListSize());
        CCheckPoint first = list.GetCheckPoint(0), last = list.GetCheckPoint(45);
        // The list is a ring: the last checkpoint links forward to the first, and the first links
        // back to the last.
        Assert.Same(first, last.GetNext());
        Assert.Same(last, first.GetPrev());
        Assert.Null(list.GetCheckPoint(46));

        Assert.True(first.Intersects(new TVector3(195, 3, 100), new TVector3(205, 0, 101)));
        Assert.True(first.Intersects(new TVector3(205, 0, 100), new TVector3(195, 0, 100)));
        // Checkpoint 0 is at x = 200 and checkpoint 1 is at x = 220, so the segment from 215 to
        // 225 crosses only the second.
        Assert.False(first.Intersects(new TVector3(215, 0, 100), new TVector3(225, 0, 100)));
        Assert.True(first.GetNext().Intersects(new TVector3(215, 0, 100), new TVector3(225, 0, 100)));
        Near(102, first.GetPos(2).mZ);      // right of travel along +X is +Z

        // With checkpoints at x = 200, 220, 240 and 260, the point at 245 has index 3 as the
        // nearest ahead, and the point at 210 has index 1.
        Assert.Equal(3, list.FindNearestCheckPointAhead(new TVector3(245, 0, 100)));
        Assert.Equal(1, list.FindNearestCheckPointAhead(new TVector3(210, 0, 100)));
        Assert.Equal(45, list.FindNearestCheckPointBehind(new TVector3(165, 0, 100)));
        Assert.Equal(44, list.FindNearestCheckPointBehind(new TVector3(155, 0, 100)));
        Assert.Equal(0, list.FindNearestCheckPointBehind(new TVector3(190, 0, 100)));
        // Release unlinks the checkpoints, so a checkpoint kept from before now returns null for
        // its neighbour.
        list.Release();
        Assert.Null(first.GetNext());
    }

    [Fact]
    public void TrackGuideSectionTypes()
    {
        CTrackGuide right = new CTrackGuide(LoadTrack("00"), 5, 0);
        Assert.Equal(CTrackGuide.ESectionType.STRAIGHT, right.GetSection(0).mType);
        Assert.Equal(CTrackGuide.ESectionType.CURVE_RIGHT_90, right.GetSection(1).mType);
        Assert.Equal(-1, right.GetSection(0).mBestLane);        // set up on the left before a right turn

        CTrackGuide left = new CTrackGuide(LoadTrack("11"), 5, 0);
        Assert.Equal(CTrackGuide.ESectionType.CURVE_LEFT_90, left.GetSection(1).mType);
        Assert.Equal(CTrackGuide.ESectionType.CURVE_LEFT_WIDE, left.GetSection(5).mType);
        Assert.Equal(CTrackGuide.ESectionType.STRAIGHT, left.GetSection(6).mType);
        // This mirrors track 00: before a left turn the best lane is +1.
        Assert.Equal(1, left.GetSection(0).mBestLane);
    }

    [Fact]
    public void SplineLoadScaleAndLabels()
    {
        CArray<CBezierSpline> splines = CBezierSplineLoader.LoadSVG("Content/tracks/11.svg");   // relative commands
        CBezierSpline line = splines.Get(0);
        Assert.Equal(11, line.GetSectionCount());
        Near(150, line.GetSectionLength(0));
        Near(140, line.GetSectionLength(2));
        Near(78.54f, line.GetSectionLength(1));
        // The second path in both files carries the label podium, while the track is path 0.
        Assert.Equal("podium", splines.Get(1).GetLabel());
        Assert.Equal("podium", CBezierSplineLoader.LoadSVG("Content\\tracks\\00.svg").Get(1).GetLabel());

        float total = line.GetTotalLength();
        line.ScaleTo(1000, 400);                    // canvas 500 x 400: X doubles, Z stays
        // Section 0 runs along X, so its 150 doubles to 300. Section 2 keeps 140, so it runs along
        // Z.
        Near(300, line.GetSectionLength(0));
        Near(140, line.GetSectionLength(2));
        Assert.True(line.GetTotalLength() > total);
        Assert.False(line.SectionIsCurve(0));
        Assert.True(line.SectionIsCurve(1));
    }

    [Fact]
    public void GetPointNormalisesAndWraps()
    {
        CBezierSpline s = LoadTrack("00");
        // Going 10 past the end of section 8 wraps into section 0, and the lookup rewrites both
        // section and distance. 10 along +X from (200,100) gives (210,100).
        int section = 8;
        float distance = s.GetSectionLength(8) + 10;
        TVector3 pos, tangent, right;
        s.GetPoint(ref section, ref distance, out pos, out tangent, out right);
        Assert.Equal(0, section);
        Near(10, distance);
        Near(210, pos.mX);
        Near(100, pos.mZ);
        Near(1, tangent.mX);
        Near(1, right.mZ);

        section = 0;
        // A distance over the whole length wraps by the total length: total + 5 becomes 5 on
        // section 0.
        distance = s.GetTotalLength() + 5;
        s.GetPoint(ref section, ref distance, out pos, out tangent, out right);
        Assert.Equal(0, section);
        Near(5, distance);

        // The lengths are taken before Reverse. The old last section becomes section 0, and the
        // total length is kept.
        float[] ends = { s.GetSectionLength(8), s.GetTotalLength() };
        s.Reverse();
        Near(ends[0], s.GetSectionLength(0));
        Near(ends[1], s.GetTotalLength());
        section = 0;
        distance = 10;
        s.GetPoint(ref section, ref distance, out pos, out tangent, out right);
        Near(190, pos.mX);                          // same start line, now driven along -X
        Near(-1, tangent.mX);
        Near(-1, right.mZ);
    }

    [Fact]
    public void AnglesWrapAndShortestDistance()
    {
        TAngle a = new TAngle(170, true), b = new TAngle(-170, true);
        // 170 and -170 are 20 degrees apart across ±180. Swapping the arguments flips the sign.
        Near(20, TAngle.GetShortestDistance(a, b).ToDegrees(false));
        Near(-20, TAngle.GetShortestDistance(b, a).ToDegrees());
        TAngle sum = a + new TAngle(20, true);
        // 170 + 20 = 190 reads as -170 with false and as 190 with true, so the flag picks the
        // output range.
        Near(-170, sum.ToDegrees(false));
        Near(190, sum.ToDegrees(true));
        // The halfway angle is ±180, which is the short way round, not 0.
        Near(180, System.Math.Abs(TAngle.Lerp(a, b, 0.5f).ToDegrees()));
        Near(30, new TAngle(30, true).GetDirectionXZ().GetAngleXZ().ToDegrees());
    }
}
