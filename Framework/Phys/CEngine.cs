using System.Collections.Generic;

namespace Framework.Phys
{
    /// <summary>
    /// The 2D physics world in the XZ plane: dynamic bodies (circles) and static wall polygons.
    /// BeginUpdate adds frame time; EndUpdate runs the whole fixed steps it covers. Forces applied
    /// between the two calls act during those steps.
    /// </summary>
    public static class CEngine
    {
        /// <summary>A closed wall outline with its bounding circle.</summary>
        private class CWall
        {
            public float[] mX, mZ;
            public float mCX, mCZ, mBound, mRestitution, mFriction;
        }

        private static readonly List<CBody> sBodies = new List<CBody>();
        private static readonly List<CWall> sWalls = new List<CWall>();
        private static float sStep = 0.016f;
        private static int sIterations = 1;
        private static float sTime;

        /// <summary>Step length, and how many times each step resolves its contacts.</summary>
        public static void Init(TTime step, int iterations)
        {
            sStep = step.ToFloatSeconds();
            sIterations = iterations;
            Reset();
        }

        public static void End()
        {
            Reset();
        }

        /// <summary>Removes every body, walls included.</summary>
        public static void Reset()
        {
            sBodies.Clear();
            sWalls.Clear();
            sTime = 0.0f;
        }

        public static void BeginUpdate(TTime elapsed)
        {
            sTime += elapsed.ToFloatSeconds();
        }

        /// <summary>Runs the fixed steps the time given to BeginUpdate covers, then clears the forces.</summary>
        public static void EndUpdate()
        {
            if (sTime < sStep) {
                return;
            }
            for (; sTime >= sStep; sTime -= sStep) {
                foreach (CBody b in sBodies) {
                    b.Integrate(sStep);
                }
                for (int n = 0; n < sIterations; n++) {
                    Collide();
                }
            }
            foreach (CBody b in sBodies) {
                b.mForceX = b.mForceZ = b.mTorque = 0.0f;
            }
        }

        public static CBody CreateBody(CBody.TParams param, TVector3 pos, TAngle yaw)
        {
            CBody b = new CBody(param, pos, yaw);
            sBodies.Add(b);
            return b;
        }

        public static void DestroyBody(ref CBody body)
        {
            sBodies.Remove(body);
            body = null;
        }

        /// <summary>A wall: the closed outline's X and Z (mass is ignored; walls never move).</summary>
        public static void CreateStaticBody(TVector3[] polygon, float mass, float restitution, float friction)
        {
            CWall w = new CWall();
            int n = polygon.Length;
            w.mX = new float[n];
            w.mZ = new float[n];
            for (int i = 0; i < n; i++) {
                w.mX[i] = polygon[i].mX;
                w.mZ[i] = polygon[i].mZ;
                w.mCX += polygon[i].mX / n;
                w.mCZ += polygon[i].mZ / n;
            }
            for (int i = 0; i < n; i++) {
                w.mBound = System.Math.Max(w.mBound, Length(w.mX[i] - w.mCX, w.mZ[i] - w.mCZ));
            }
            w.mRestitution = restitution;
            w.mFriction = friction;
            sWalls.Add(w);
        }

        private static float Length(float x, float z)
        {
            return (float)System.Math.Sqrt(x * x + z * z);
        }

        private static void Collide()
        {
            for (int i = 0; i < sBodies.Count; i++) {
                CBody a = sBodies[i];
                float ax, az;
                a.GetCentre(out ax, out az);
                for (int j = i + 1; j < sBodies.Count; j++) {
                    CBody b = sBodies[j];
                    float bx, bz;
                    b.GetCentre(out bx, out bz);
                    float d = Length(ax - bx, az - bz);
                    if (d < a.mRadius + b.mRadius && d > 0.0f) {
                        float nx = (ax - bx) / d, nz = (az - bz) / d;
                        Resolve(a, b, nx, nz, a.mRadius + b.mRadius - d,
                            System.Math.Max(a.mParams.mRestitution, b.mParams.mRestitution),
                            (float)System.Math.Sqrt(a.mParams.mFriction * b.mParams.mFriction));
                        a.GetCentre(out ax, out az);
                    }
                }
                foreach (CWall w in sWalls) {
                    if (Length(ax - w.mCX, az - w.mCZ) < w.mBound + a.mRadius) {
                        CollideWall(a, ax, az, w);
                        a.GetCentre(out ax, out az);
                    }
                }
            }
        }

        /// <summary>Pushes a circle out of a wall outline it overlaps or has its centre inside.</summary>
        private static void CollideWall(CBody a, float cx, float cz, CWall w)
        {
            int n = w.mX.Length;
            float best = float.MaxValue, qx = 0.0f, qz = 0.0f;
            bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++) {
                float x0 = w.mX[j], z0 = w.mZ[j], ex = w.mX[i] - x0, ez = w.mZ[i] - z0;
                float len2 = ex * ex + ez * ez;
                float t = len2 > 0.0f ? System.Math.Clamp(((cx - x0) * ex + (cz - z0) * ez) / len2, 0.0f, 1.0f) : 0.0f;
                float px = x0 + ex * t, pz = z0 + ez * t;
                float d = Length(cx - px, cz - pz);
                if (d < best) {
                    best = d;
                    qx = px;
                    qz = pz;
                }
                // even-odd rule
                if ((w.mZ[i] > cz) != (z0 > cz) && cx < x0 + ex * (cz - z0) / ez) {
                    inside = !inside;
                }
            }
            if (best <= 0.0f || (!inside && best >= a.mRadius)) {
                return;
            }
            // Outside: the normal points from the wall to the centre; inside: from the centre out of the wall.
            float s = inside ? -1.0f : 1.0f;
            float nx = s * (cx - qx) / best, nz = s * (cz - qz) / best;
            Resolve(a, null, nx, nz, inside ? a.mRadius + best : a.mRadius - best,
                System.Math.Max(a.mParams.mRestitution, w.mRestitution),
                (float)System.Math.Sqrt(a.mParams.mFriction * w.mFriction));
        }

        /// <summary>
        /// Contact with normal n from b (null: a wall) to a: separates the bodies by the penetration
        /// and, if they close in, applies the normal and friction impulses through the centres (a
        /// contact changes velocities, never the spin) and reports the impact to both.
        /// </summary>
        private static void Resolve(CBody a, CBody b, float nx, float nz, float depth, float restitution, float friction)
        {
            float invB = b != null ? b.mInvMass : 0.0f;
            float invSum = a.mInvMass + invB;
            a.mX += nx * depth * a.mInvMass / invSum;
            a.mZ += nz * depth * a.mInvMass / invSum;
            float vx = a.mVX, vz = a.mVZ;
            if (b != null) {
                b.mX -= nx * depth * invB / invSum;
                b.mZ -= nz * depth * invB / invSum;
                vx -= b.mVX;
                vz -= b.mVZ;
            }
            float vn = vx * nx + vz * nz;
            if (vn >= 0.0f) {
                return;
            }
            // Normal impulse, then friction against the sliding, at most friction * normal impulse.
            float jn = -(1.0f + restitution) * vn / invSum;
            float tx = vx - vn * nx, tz = vz - vn * nz, vt = Length(tx, tz);
            float jt = vt > 0.0f ? System.Math.Min(vt / invSum, friction * jn) / vt : 0.0f;
            float jx = nx * jn - tx * jt, jz = nz * jn - tz * jt;
            a.mVX += jx * a.mInvMass;
            a.mVZ += jz * a.mInvMass;
            if (b != null) {
                b.mVX -= jx * invB;
                b.mVZ -= jz * invB;
            }

            CBody.TCollisionInfo info;
            info.mStatic = b == null;
            info.mVelocityDifference = -vn;
            if (a.mCallback != null) {
                a.mCallback(info);
            }
            if (b != null && b.mCallback != null) {
                b.mCallback(info);
            }
        }
    }
}
