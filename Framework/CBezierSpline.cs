using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;

namespace Framework
{
    /// <summary>A flat (XZ, Y = 0) chain of cubic Bézier sections in world units. Section i runs through
    /// control points 3i..3i+3 of one shared point list; lengths are arc lengths.</summary>
    public class CBezierSpline
    {
        private const int SAMPLES = 32;

        private List<TVector3> mPoints = new List<TVector3>();
        private List<bool> mStraight = new List<bool>();
        private float[][] mArc;     // per section: arc length at t = k / SAMPLES
        private float mTotalLength;
        private float mCanvasWidth, mCanvasHeight;
        private string mLabel;

        public CBezierSpline(float canvasWidth, float canvasHeight, string label)
        {
            mCanvasWidth = canvasWidth;
            mCanvasHeight = canvasHeight;
            mLabel = label ?? "";
        }

        /// <summary>Starts the chain (loader use).</summary>
        public void AddStart(TVector3 p) { mPoints.Add(p); }
        /// <summary>Appends a cubic section from the current end (loader use).</summary>
        public void AddCubic(TVector3 c1, TVector3 c2, TVector3 end)
        {
            mPoints.Add(c1); mPoints.Add(c2); mPoints.Add(end);
            mStraight.Add(false);
        }
        /// <summary>Appends a straight section from the current end (loader use).</summary>
        public void AddLine(TVector3 end)
        {
            TVector3 start = mPoints[mPoints.Count - 1];
            mPoints.Add(start.Lerp(end, 1.0f / 3)); mPoints.Add(start.Lerp(end, 2.0f / 3)); mPoints.Add(end);
            mStraight.Add(true);
        }

        /// <summary>Rebuilds the arc length tables.</summary>
        public void ComputeLengths()
        {
            int count = GetSectionCount();
            mArc = new float[count][];
            mTotalLength = 0;
            for (int s = 0; s < count; s++) {
                mArc[s] = new float[SAMPLES + 1];
                TVector3 prev = Eval(s, 0);
                for (int k = 1; k <= SAMPLES; k++) {
                    TVector3 p = Eval(s, (float)k / SAMPLES);
                    mArc[s][k] = mArc[s][k - 1] + (p - prev).Length();
                    prev = p;
                }
                mTotalLength += mArc[s][SAMPLES];
            }
        }

        private TVector3 Eval(int s, float t)
        {
            float u = 1 - t;
            int i = 3 * s;
            return mPoints[i] * (u * u * u) + mPoints[i + 1] * (3 * u * u * t) + mPoints[i + 2] * (3 * u * t * t) + mPoints[i + 3] * (t * t * t);
        }

        private TVector3 Derivative(int s, float t)
        {
            float u = 1 - t;
            int i = 3 * s;
            TVector3 d = (mPoints[i + 1] - mPoints[i]) * (3 * u * u) + (mPoints[i + 2] - mPoints[i + 1]) * (6 * u * t) + (mPoints[i + 3] - mPoints[i + 2]) * (3 * t * t);
            if (d.Length() < 1e-6f) {
                d = mPoints[i + 3] - mPoints[i];     // control point on an end point: use the chord
            }
            return d.GetNormalized();
        }

        /// <summary>Bézier parameter at an arc distance inside a section.</summary>
        private float ParamAt(int s, float distance)
        {
            float[] arc = mArc[s];
            int k = Array.BinarySearch(arc, distance);
            if (k >= 0) {
                return (float)k / SAMPLES;
            }
            k = ~k;
            if (k > SAMPLES) {
                return 1;
            }
            float span = arc[k] - arc[k - 1];
            return (k - 1 + (span > 0 ? (distance - arc[k - 1]) / span : 0)) / SAMPLES;
        }

        private static TVector3 Right(TVector3 tangent) { return new TVector3(-tangent.mZ, 0, tangent.mX); }

        public int GetSectionCount() { return mStraight.Count; }
        public float GetSectionLength(int section) { return mArc[section][SAMPLES]; }
        public float GetTotalLength() { return mTotalLength; }
        public TVector3 GetStartPoint() { return mPoints[0]; }
        public float GetCanvasHeight() { return mCanvasHeight; }
        public string GetLabel() { return mLabel; }

        /// <summary>Point at a distance from the start of a section. Both refs are normalised: while the
        /// distance passes the section's length it moves on to the next section, wrapping to 0 after the last.</summary>
        public void GetPoint(ref int section, ref float distance, out TVector3 pos, out TVector3 tangent, out TVector3 right)
        {
            int count = GetSectionCount();
            section %= count;
            while (distance > GetSectionLength(section) && mTotalLength > 0) {
                distance -= GetSectionLength(section);
                section = (section + 1) % count;
            }
            float t = ParamAt(section, distance);
            pos = Eval(section, t);
            tangent = Derivative(section, t);
            right = Right(tangent);
        }

        /// <summary>Points evenly spaced by arc length over a section, both ends included, step at most spacing.</summary>
        public void GetSectionPoints(int section, float spacing, out TVector3[] points, out TVector3[] tangents, out TVector3[] rights)
        {
            float length = GetSectionLength(section);
            int n = System.Math.Max(1, (int)System.Math.Ceiling(length / spacing - 1e-4f));
            points = new TVector3[n + 1];
            tangents = new TVector3[n + 1];
            rights = new TVector3[n + 1];
            for (int k = 0; k <= n; k++) {
                float t = ParamAt(section, length * k / n);
                points[k] = Eval(section, t);
                tangents[k] = Derivative(section, t);
                rights[k] = Right(tangents[k]);
            }
        }

        /// <summary>Unit tangent at Bézier parameter t (0 = section start, 1 = end).</summary>
        public TVector3 GetSectionTangent(int section, float t) { return Derivative(section, t); }

        /// <summary>False for a straight section: a line, or a cubic whose control points lie on the chord.</summary>
        public bool SectionIsCurve(int section)
        {
            if (mStraight[section]) {
                return false;
            }
            int i = 3 * section;
            TVector3 chord = mPoints[i + 3] - mPoints[i];
            float tol = 1e-3f * chord.Dot(chord);
            for (int k = 1; k <= 2; k++) {
                TVector3 d = mPoints[i + k] - mPoints[i];
                if (System.Math.Abs(d.mX * chord.mZ - d.mZ * chord.mX) > tol) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Maps the canvas onto width x height (x scaled into X, canvas y into Z) and recomputes the lengths.</summary>
        public void ScaleTo(float width, float height)
        {
            float sx = width / mCanvasWidth, sz = height / mCanvasHeight;
            for (int i = 0; i < mPoints.Count; i++) {
                mPoints[i] = new TVector3(mPoints[i].mX * sx, 0, mPoints[i].mZ * sz);
            }
            mCanvasWidth = width;
            mCanvasHeight = height;
            ComputeLengths();
        }

        /// <summary>Reverses the direction of travel: the old end becomes distance 0.</summary>
        public void Reverse()
        {
            mPoints.Reverse();
            mStraight.Reverse();
            ComputeLengths();
        }
    }

    /// <summary>Reads Bézier splines from an SVG file.</summary>
    public static class CBezierSplineLoader
    {
        private static readonly Regex sTokens = new Regex(@"[MmLlCcZz]|[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?");

        /// <summary>One spline per path, in document order. SVG x maps to world X and SVG y to world Z.
        /// Path commands M, L, C, Z (absolute and relative); the label is inkscape:label, else id.</summary>
        public static CArray<CBezierSpline> LoadSVG(string path)
        {
            CArray<CBezierSpline> splines = new CArray<CBezierSpline>();
            XmlDocument doc = new XmlDocument();
            doc.Load(CXmlFile.ResolvePath(path));
            XmlElement root = doc.DocumentElement;
            float width = ParseLength(root.GetAttribute("width"));
            float height = ParseLength(root.GetAttribute("height"));
            foreach (XmlElement node in doc.GetElementsByTagName("path")) {
                string label = node.GetAttribute("label", "http://www.inkscape.org/namespaces/inkscape");
                if (label == "") {
                    label = node.GetAttribute("id");
                }
                CBezierSpline spline = new CBezierSpline(width, height, label);
                ParsePath(spline, node.GetAttribute("d"));
                spline.ComputeLengths();
                splines.Add(spline);
            }
            return splines;
        }

        private static float ParseLength(string s)
        {
            Match m = Regex.Match(s, @"[-+]?(?:\d+\.?\d*|\.\d+)");
            return float.Parse(m.Value, CultureInfo.InvariantCulture);
        }

        private static void ParsePath(CBezierSpline spline, string d)
        {
            List<string> tokens = new List<string>();
            foreach (Match m in sTokens.Matches(d)) {
                tokens.Add(m.Value);
            }
            TVector3 cur = new TVector3(), start = new TVector3();
            bool started = false;
            char cmd = 'M';
            int i = 0;
            Func<bool, TVector3> point = (rel) => {
                float x = float.Parse(tokens[i++], CultureInfo.InvariantCulture);
                float y = float.Parse(tokens[i++], CultureInfo.InvariantCulture);
                return rel ? new TVector3(cur.mX + x, 0, cur.mZ + y) : new TVector3(x, 0, y);
            };
            while (i < tokens.Count) {
                if (char.IsLetter(tokens[i][0])) {
                    cmd = tokens[i++][0];
                }
                bool rel = char.IsLower(cmd);
                switch (char.ToUpper(cmd)) {
                    case 'M':
                        cur = point(rel);
                        if (!started) {
                            spline.AddStart(cur);
                            start = cur;
                            started = true;
                        } else {
                            spline.AddLine(cur);
                        }
                        cmd = rel ? 'l' : 'L';      // further pairs are implicit line-tos
                        break;
                    case 'L':
                        cur = point(rel);
                        spline.AddLine(cur);
                        break;
                    case 'C':
                        TVector3 c1 = point(rel), c2 = point(rel), end = point(rel);
                        spline.AddCubic(c1, c2, end);
                        cur = end;
                        break;
                    case 'Z':
                        if ((cur - start).Length() > 1e-4f) {
                            spline.AddLine(start);
                        }
                        cur = start;
                        break;
                }
            }
        }
    }
}
