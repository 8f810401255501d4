/*
 * Tests drive car-shaped sphere bodies through the physics engine's frame cycle. They check steady
 * speed under drag, which way a body turns, stopping against a static strip, a two-body collision,
 * and restoring saved state. The engine is static and shared, and each test's constructor
 * re-initialises it with a 16 ms step, so the collection turns off parallel runs. Frame ends the
 * pending update, applies the force, then begins the next 16 ms step.
 */
using System.Collections.Generic;
using Framework;
using Framework.Phys;
using Xunit;

[CollectionDefinition("PhysEngine", DisableParallelization = true)]
public class PhysEngineCollection { }

/// <summary>Framework.Phys: the rules the race's car bodies rest on.</summary>
[Collection("PhysEngine")]
public class PhysTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this list starts empty and holds only the hits
    /// reported in that test.
    /// </summary>
    private readonly List<CBody.TCollisionInfo> mHits = new List<CBody.TCollisionInfo>();

    public PhysTests()
    {
        CEngine.Init(new TTime(16), 1);
    }

    /// <summary>
    /// Every body built here has mass 1, so a force F applied for one 16 ms frame gives a speed
    /// change of F × 0.016. For example, 10 / 0.016 gives 10 m/s.
    /// </summary>
    private static CBody Car(float drag, float restitution, TVector3 pos, TAngle yaw)
    {
        CBody.TParams p;
        p.mShape = CBody.EShape.Sphere;
        p.mSize = new TVector3(2.0f, 1.2f, 4.0f); // radius 1.5
        p.mPivotOffset = 0.0f;
        p.mMass = 1.0f;
        p.mLinearDrag = drag;
        p.mAngularDrag = 1.0f;
        p.mRestitution = restitution;
        p.mFriction = 0.2f;
        return CEngine.CreateBody(p, pos, yaw);
    }

    /// <summary>One frame as CRaceWindow runs it (EndUpdate, world update, BeginUpdate).</summary>
    private static void Frame(CBody b, TVector3 force)
    {
        CEngine.EndUpdate();
        b.ApplyForce(force);
        CEngine.BeginUpdate(new TTime(16));
    }

    [Fact]
    public void ForceAlongHeadingReachesForceOverDragAlongHeading()
    {
        // Thirty degrees off the default heading, so the test also checks that the velocity keeps
        // an off-axis direction.
        TAngle yaw = new TAngle(30.0f, true);
        CBody b = Car(0.5f, 0.0f, new TVector3(), yaw);
        // 2500 frames is 40 s of simulated time, long enough for the speed to settle at force over
        // drag: 10 / 0.5 = 20.
        for (int i = 0; i < 2500; i++) {
            Frame(b, yaw.GetDirectionXZ() * 10.0f);
        }
        Assert.Equal(20.0f, b.GetLinearVelocity(), 1);
        TVector3 dir = b.GetLinearVelocityVector().GetNormalized();
        Assert.True(dir.Dot(yaw.GetDirectionXZ()) > 0.9999f);
    }

    [Fact]
    public void PositiveAngularImpulseTurnsBodyAndPathRight()
    {
        TAngle yaw = new TAngle();
        // Rotates the heading a quarter turn in the XZ plane, giving (-z, 0, x), the side a
        // positive spin should turn toward.
        TVector3 right = new TVector3(-yaw.GetDirectionXZ().mZ, 0.0f, yaw.GetDirectionXZ().mX);
        CBody b = Car(0.0f, 0.0f, new TVector3(), yaw);
        // A single frame of 10 / 0.016 gives the body 10 m/s forward before the spin starts.
        Frame(b, yaw.GetDirectionXZ() * (10.0f / 0.016f));
        b.ApplyAngularImpulse(0.5f);
        Assert.True(b.GetAngularVelocity() > 0.0f);
        for (int i = 0; i < 30; i++) {
            Frame(b, new TVector3());
        }
        Assert.True(b.GetRotation().mYaw.GetDirectionXZ().Dot(right) > 0.1f);
        Assert.True(b.GetLinearVelocityVector().GetNormalized().Dot(right) > 0.1f);
        Assert.True(b.GetPosition().Dot(right) > 0.1f);
    }

    [Fact]
    public void BodyDrivenIntoWallStopsThereAndReportsImpactSpeed()
    {
        // A wall strip across the way at z = -20 .. -25, outlined like CTrack's segments.
        CEngine.CreateStaticBody(new TVector3[] { new TVector3(-50, 0, -20), new TVector3(50, 0, -20),
            new TVector3(50, 0, -25), new TVector3(-50, 0, -25) }, 0.0f, 0.0f, 0.2f);
        // The body starts at z = 0 and is pushed at 15 m/s toward the strip. With a 1.5 radius, it
        // should rest with its centre near z = -20 + 1.5 = -18.5.
        CBody b = Car(0.0f, 0.0f, new TVector3(), new TAngle());
        b.SetCollisionCallback(mHits.Add);
        Frame(b, new TVector3(0, 0, -15.0f / 0.016f));
        for (int i = 0; i < 200; i++) {
            Frame(b, new TVector3());
        }
        Assert.True(mHits[0].mStatic);
        // The impact speed equals the full 15 m/s, because the strip is static and has no speed of
        // its own.
        Assert.Equal(15.0f, mHits[0].mVelocityDifference, 2);
        Assert.True(b.GetLinearVelocity() < 0.01f);
        Assert.InRange(b.GetPosition().mZ, -18.6f, -18.4f);
    }

    [Fact]
    public void BodiesCollideExchangeSpeedAndSeparate()
    {
        TAngle east = new TVector3(1, 0, 0).GetAngleXZ();
        // Restitution 1 and equal masses: a hits b at 10 m/s, a stops and b carries 10 m/s on
        // along x.
        CBody a = Car(0.0f, 1.0f, new TVector3(0, 0, 0), east);
        CBody b = Car(0.0f, 1.0f, new TVector3(10, 0, 0), east);
        a.SetCollisionCallback(mHits.Add);
        b.SetCollisionCallback(mHits.Add);
        Frame(a, new TVector3(10.0f / 0.016f, 0, 0));
        for (int i = 0; i < 100; i++) {
            Frame(a, new TVector3());
        }
        // Both bodies register the same callback, so the single contact is reported once for each
        // of them.
        Assert.Equal(2, mHits.Count);
        Assert.False(mHits[0].mStatic);
        Assert.Equal(10.0f, mHits[0].mVelocityDifference, 2);
        Assert.True(a.GetLinearVelocity() < 0.01f);
        Assert.Equal(10.0f, b.GetLinearVelocityVector().mX, 2);
        Assert.True(b.GetPosition().mX - a.GetPosition().mX > 10.0f);
    }

    [Fact]
    public void SetStateRestoresBodyExactly()
    {
        CBody b = Car(0.3f, 0.0f, new TVector3(5, 1, 5), new TAngle(1.0f));
        for (int i = 0; i < 20; i++) {
            b.ApplyAngularImpulse(0.05f);
            Frame(b, new TVector3(3, 0, -4));
        }
        // Completes the pending step first, so the saved state and the values read below come from
        // the same finished frame.
        CEngine.EndUpdate();
        CBody.TStateData saved = b.GetState();
        TVector3 pos = b.GetPosition(), vel = b.GetLinearVelocityVector();
        float yaw = b.GetRotation().mYaw.mRadians, spin = b.GetAngularVelocity();
        for (int i = 0; i < 50; i++) {
            Frame(b, new TVector3(-8, 0, 1));
        }
        b.SetState(saved);
        Assert.Equal(pos, b.GetPosition());
        Assert.Equal(vel, b.GetLinearVelocityVector());
        Assert.Equal(yaw, b.GetRotation().mYaw.mRadians);
        Assert.Equal(spin, b.GetAngularVelocity());
    }
}
