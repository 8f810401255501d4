/*
 * Checks Framework.Gfx geometry with plain numbers and no graphics device. It covers a perspective
 * camera's projection and sphere culling, the height grid CScene.CreateRoad builds from a flat
 * line and a rising elevation spline, and a terrain's height lookup from a 2x2 heightmap. Results
 * are compared with Near, which allows 0.01 either way.
 */
using Framework;
using Framework.Gfx;
using Microsoft.Xna.Framework;
using Xunit;

/// <summary>Framework.Gfx logic that needs no GraphicsDevice: camera projection, road and terrain heights.</summary>
public class GfxTests
{
    static void Near(float expected, float actual) { Assert.InRange(actual, expected - 0.01f, expected + 0.01f); }

    [Fact]
    public void CameraProjectsAheadToCentreAndCullsBehind()
    {
        CCamera cam = new CCamera(0, CCamera.EMode.PERSPECTIVE, 0.1f, 100.0f, 45.0f);
        cam.SetViewport(0, 0, 1280, 720);
        cam.SetAspectRatio(16.0f / 9.0f);
        cam.SetPosition(new TVector3(0, 2, 0));
        cam.SetTarget(new TVector3(0, 2, 10));
        // The point lies on the camera's line of sight, 28 ahead, so it lands at the viewport
        // centre: 1280 / 2 = 640 and 720 / 2 = 360.
        TVector2 p = cam.Project3dTo2d(new TVector3(0, 2, 30));
        Near(640, p.mX);
        Near(360, p.mY);
        Assert.True(cam.BoundingSphereInFrustum(new BoundingSphere(new Vector3(0, 2, 30), 0.1f)));
        // The camera at z = 0 looks toward +Z, so a sphere at z = -5 is behind it and outside the
        // frustum.
        Assert.False(cam.BoundingSphereInFrustum(new BoundingSphere(new Vector3(0, 2, -5), 0.1f)));
        // A positive yaw turns left: looking down +Z, left is +X.
        cam.IncRotation(new TAngle3(90, 0, 0, true));
        // After the 90 yaw the view runs along +X, so (20, 2, 0) at eye height is again dead ahead
        // at the centre.
        p = cam.Project3dTo2d(new TVector3(20, 2, 0));
        Near(640, p.mX);
        Near(360, p.mY);
    }

    [Fact]
    public void RoadPolyGridFollowsElevationOnRoadAndFloorOffIt()
    {
        CBezierSpline line = new CBezierSpline(100, 100, "road");
        line.AddStart(new TVector3(0, 0, 0));
        line.AddLine(new TVector3(100, 0, 0));
        line.ComputeLengths();
        // Elevation is held in Z: 0.8 m up per metre along the road.
        CBezierSpline elevation = new CBezierSpline(100, 100, "elevation");
        elevation.AddStart(new TVector3(0, 0, 0));
        // The elevation line is 100 long (60 by 80), as long as the road, so its Z gains 80 over
        // 100 metres of road.
        elevation.AddLine(new TVector3(60, 0, 80));
        elevation.ComputeLengths();

        TRoadParams road = new TRoadParams();
        road.mSpline = line;
        road.mElevationSpline = elevation;
        road.mWidth = 10;
        road.mSegmentLen = 5;
        road.mHeightOffset = 0.5f;
        road.mCreatePolyGrid = true;
        road.mPolyGridCellSize = 5;
        road.mFloorHeight = -1;
        // CreateRoad takes the params by ref; the grid is read back from road.mPolyGrid.
        new CScene(null, null).CreateRoad(ref road);

        // At 50 m along the road the height is 0.8 * 50 + 0.5 offset = 40.5; at 52.5 m it is 42 +
        // 0.5 = 42.5, and the -4 sideways stays inside the half width of 5.
        Near(40.5f, road.mPolyGrid.GetHeightAtPoint(new TVector2(50, 0)));
        Near(42.5f, road.mPolyGrid.GetHeightAtPoint(new TVector2(52.5f, -4)));
        // 6 sideways is past the half width of 5, and -50 is before the road starts, so both get
        // mFloorHeight.
        Near(-1, road.mPolyGrid.GetHeightAtPoint(new TVector2(50, 6)));
        Near(-1, road.mPolyGrid.GetHeightAtPoint(new TVector2(-50, 0)));
    }

    [Fact]
    public void TerrainHeightFollowsHeightmap()
    {
        CTerrain.TParams p = new CTerrain.TParams();
        p.mLengthX = 100;
        p.mLengthZ = 200;
        p.mMaxHeight = 20;
        // 2x2 red heights: row 0 (Z = 0) 0, 255; row 1 (Z = 200) 102, 255.
        Color[] map = { new Color(0, 0, 0), new Color(255, 0, 0), new Color(102, 0, 0), new Color(255, 0, 0) };
        // Red 102 gives 102 / 255 * 20 = 8.
        CTerrain terrain = new CTerrain(p, map, 2, 2, null, 0, 0);

        Near(0, terrain.GetHeightAtPoint(new TVector3(0, 0, 0)));
        Near(20, terrain.GetHeightAtPoint(new TVector3(100, 0, 0)));
        Near(8, terrain.GetHeightAtPoint(new TVector3(0, 0, 200)));
        // The centre of the map is the average of the four corners: (0 + 20 + 8 + 20) / 4 = 12.
        Near(12, terrain.GetHeightAtPoint(new TVector3(50, 0, 100)));
        // A point outside the map takes the nearest edge height: (500, -50) gets the x = 100, z =
        // 0 corner, 20.
        Near(20, terrain.GetHeightAtPoint(new TVector3(500, 0, -50)));
    }
}
