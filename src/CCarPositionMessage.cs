using Framework;
using Framework.Online;

/// <summary>
/// Network message carrying a car's position and yaw with its linear and angular velocity, sent
/// every few frames; unreliable and in order, since a newer one replaces it.
/// </summary>
public class CCarPositionMessage : CMessage
{
    private TVector2 mPosition;
    private TAngle mRotation;
    private TVector2 mLinearVelocity;
    private TAngle mAngularVelocity;

    public CCarPositionMessage()
        : base((int)EMessage.CAR_POSITION, false, true, false)
    {
    }

    public CCarPositionMessage(TVector2 position, TAngle rotation, TVector2 linearVelocity, TAngle angularVelocity)
        : base((int)EMessage.CAR_POSITION, false, true, false)
    {
        mPosition = position;
        mRotation = rotation;
        mLinearVelocity = linearVelocity;
        mAngularVelocity = angularVelocity;
    }

    /// <summary>
    /// Pack and Unpack keep the same order: position, yaw, linear velocity, angular velocity.
    /// </summary>
    public override void Pack()
    {
        base.Pack();

        PackFloat(mPosition.mX);
        PackFloat(mPosition.mY);
        PackFloat(mRotation.mRadians);
        PackFloat(mLinearVelocity.mX);
        PackFloat(mLinearVelocity.mY);
        PackFloat(mAngularVelocity.mRadians);
    }

    public override void Unpack()
    {
        base.Unpack();

        mPosition = new TVector2(UnpackFloat(), UnpackFloat());
        mRotation = new TAngle(UnpackFloat());
        mLinearVelocity = new TVector2(UnpackFloat(), UnpackFloat());
        mAngularVelocity = new TAngle(UnpackFloat());
    }

    public TVector2 GetPosition()
    {
        return mPosition;
    }

    public TAngle GetRotation()
    {
        return mRotation;
    }

    public TVector2 GetLinearVelocity()
    {
        return mLinearVelocity;
    }

    public TAngle GetAngularVelocity()
    {
        return mAngularVelocity;
    }
}
