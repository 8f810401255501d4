/*
 * Turns a road spline into a flat triangle list and indexes those triangles in a uniform XZ grid
 * for height lookups. BuildRoad samples the spline at even distances into left and right edge
 * points and stitches neighbouring samples into triangles. CScene.CreateRoad draws that list and,
 * when asked, passes the same list to the CPolyGrid constructor, so GetHeightAtPoint tests only
 * the triangles of one cell.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Framework.Gfx
{
    /// <summary>What CScene.CreateRoad builds the road from; it writes mPolyGrid back.</summary>
    public struct TRoadParams
    {
        public CBezierSpline mSpline, mElevationSpline;
        public float mWidth, mThickness, mSegmentLen;
        public CTerrain mTerrain;
        public float mHeightOffset;
        public string mDiffuseTexture0, mDiffuseTexture1, mNormalTexture, mShadowTexture, mShader, mShadowTechnique;
        public TVector3 mLightDir;
        public TColor mLightColor;
        public float mShininess, mSpecular;
        public bool mCreatePolyGrid;
        public float mPolyGridCellSize;
        /// <summary>
        /// Output only: CreateRoad overwrites it when mCreatePolyGrid is set and leaves it
        /// untouched otherwise.
        /// </summary>
        public CPolyGrid mPolyGrid;
        public float mLayer1Start;
        public bool mCreateShadow;
        public float mFloorHeight;
    }

    /// <summary>
    /// Triangles sorted into a grid of square XZ cells, for height queries: a point over a triangle gets
    /// the triangle's interpolated height (the highest if several), any other point the floor height.
    /// </summary>
    public class CPolyGrid
    {
        private Vector3[] mTris;
        private float mCellSize, mFloorHeight, mMinX, mMinZ;
        private int mCols, mRows;
        /// <summary>
        /// One list per cell, row-major (index z * mCols + x), of triangle start indices into
        /// mTris; a cell no triangle touches stays null.
        /// </summary>
        private List<int>[] mCells;

        /// <summary>tris: 3 vertices per triangle.</summary>
        public CPolyGrid(Vector3[] tris, float cellSize, float floorHeight)
        {
            mTris = tris;
            mCellSize = cellSize;
            mFloorHeight = floorHeight;
            BoundingBox box = BoundingBox.CreateFromPoints(tris);
            mMinX = box.Min.X;
            mMinZ = box.Min.Z;
            // The +1 keeps the far edge inside the grid: a 25-unit span with cellSize 10 gives
            // mCols 3 and Col(max) 2.
            mCols = (int)((box.Max.X - mMinX) / cellSize) + 1;
            mRows = (int)((box.Max.Z - mMinZ) / cellSize) + 1;
            mCells = new List<int>[mCols * mRows];
            // A triangle goes into every cell its XZ bounding box overlaps, so it can sit in
            // several cells; each step reads three vertices, so tris.Length must be a multiple of
            // 3.
            for (int t = 0; t < tris.Length; t += 3) {
                BoundingBox b = BoundingBox.CreateFromPoints(new Vector3[] { tris[t], tris[t + 1], tris[t + 2] });
                for (int z = Row(b.Min.Z); z <= Row(b.Max.Z); z++) {
                    for (int x = Col(b.Min.X); x <= Col(b.Max.X); x++) {
                        List<int> cell = mCells[z * mCols + x] ?? (mCells[z * mCols + x] = new List<int>());
                        cell.Add(t);
                    }
                }
            }
        }

        private int Col(float x) { return (int)((x - mMinX) / mCellSize); }
        private int Row(float z) { return (int)((z - mMinZ) / mCellSize); }

        public float GetHeightAtPoint(TVector2 xz)
        {
            int x = Col(xz.mX), z = Row(xz.mY);
            // The explicit minimum checks are needed because the int cast truncates toward zero:
            // with mMinX 0 and cellSize 10, x = -5 gives Col 0 and would otherwise read cell 0.
            if (xz.mX < mMinX || xz.mY < mMinZ || x >= mCols || z >= mRows || mCells[z * mCols + x] == null) {
                return mFloorHeight;
            }
            float best = float.MinValue;
            foreach (int t in mCells[z * mCols + x]) {
                Vector3 a = mTris[t], b = mTris[t + 1], c = mTris[t + 2];
                // Barycentric weights in the XZ plane: u for a, v for b, 1 - u - v for c. Example:
                // a (0,1,0), b (10,2,0), c (0,3,10) at (5,0) gives det 100, u 0.5, v 0.5, height
                // 1.5.
                float det = (b.Z - c.Z) * (a.X - c.X) + (c.X - b.X) * (a.Z - c.Z);
                float u = ((b.Z - c.Z) * (xz.mX - c.X) + (c.X - b.X) * (xz.mY - c.Z)) / det;
                float v = ((c.Z - a.Z) * (xz.mX - c.X) + (a.X - c.X) * (xz.mY - c.Z)) / det;
                // The tolerance lets a point on an edge shared by two triangles count for both
                // rather than fall to the floor.
                if (u >= -1e-4f && v >= -1e-4f && u + v <= 1.0001f) {
                    best = System.Math.Max(best, u * a.Y + v * b.Y + (1 - u - v) * c.Y);
                }
            }
            return best == float.MinValue ? mFloorHeight : best;
        }

        /// <summary>
        /// The road surface as triangles: quads every mSegmentLen along the spline, mWidth wide, level across,
        /// at the elevation spline's height (its Z, sampled at the same distance), else the terrain's, else the
        /// spline's, plus mHeightOffset.
        /// </summary>
        internal static Vector3[] BuildRoad(ref TRoadParams p)
        {
            float length = p.mSpline.GetTotalLength();
            // Equal segments, at least one and never longer than mSegmentLen: length 105 with
            // mSegmentLen 10 gives n 11 and step about 9.55.
            int n = System.Math.Max(1, (int)System.Math.Ceiling(length / p.mSegmentLen));
            float step = length / n;
            int seg = 0, eSeg = 0;
            float dist = 0, eDist = 0;
            Vector3[] left = new Vector3[n + 1], right = new Vector3[n + 1];
            for (int i = 0; i <= n; i++) {
                TVector3 pos, tangent, side;
                p.mSpline.GetPoint(ref seg, ref dist, out pos, out tangent, out side);
                float y = pos.mY;
                if (p.mElevationSpline != null) {
                    TVector3 e, d1, d2;
                    p.mElevationSpline.GetPoint(ref eSeg, ref eDist, out e, out d1, out d2);
                    y = e.mZ;
                    eDist += step;
                } else if (p.mTerrain != null) {
                    y = p.mTerrain.GetHeightAtPoint(pos);
                }
                dist += step;
                pos.mY = y + p.mHeightOffset;
                left[i] = (pos - side * (p.mWidth * 0.5f)).ToXnaVector3();
                right[i] = (pos + side * (p.mWidth * 0.5f)).ToXnaVector3();
            }
            // Two triangles per segment, (left i, right i, left i+1) and (right i, right i+1, left
            // i+1), the three-vertices-per-triangle layout both the grid and the triangle-list
            // draw read.
            Vector3[] tris = new Vector3[n * 6];
            for (int i = 0; i < n; i++) {
                tris[i * 6] = left[i];
                tris[i * 6 + 1] = right[i];
                tris[i * 6 + 2] = left[i + 1];
                tris[i * 6 + 3] = right[i];
                tris[i * 6 + 4] = right[i + 1];
                tris[i * 6 + 5] = left[i + 1];
            }
            return tris;
        }
    }
}
