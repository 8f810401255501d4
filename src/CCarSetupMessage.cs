/*
 * Carries one player's car name, color, flag and avatar across the network as a CAR_SETUP message.
 * The sender fills it through the four-argument constructor and calls Pack. The receiver builds it
 * with the parameterless constructor, calls Unpack, then reads the values through the getters.
 * Pack and Unpack must handle the fields in the same order.
 */
using Microsoft.Xna.Framework.GamerServices;
using Framework;
using Framework.Online;

/*****

Class:			CCarSetupMessage

Description:	Message that contains the setup of a remote local player.

*****/

public class CCarSetupMessage : CMessage
{
    private string mCarName;
    private TColor mColor;
    private string mFlag;
    private AvatarDescription mAvatarDesc;

    public CCarSetupMessage()
        : base((int)EMessage.CAR_SETUP, true, true, true)
    {
    }

    public CCarSetupMessage(string carName, TColor color, string flag, AvatarDescription avatar)
        : base((int)EMessage.CAR_SETUP, true, true, true)
    {
        mCarName = carName;
        mColor = color;
        mFlag = flag;
        mAvatarDesc = avatar;
    }

    public override void Pack()
    {
        base.Pack();

        PackString(mCarName);
        PackColor(mColor);
        PackString(mFlag);
        // The byte count goes ahead of the avatar bytes so that Unpack knows how many bytes to
        // read back.
        PackInt(mAvatarDesc.Description.Length);
        PackByteArray(mAvatarDesc.Description);
    }

    public override void Unpack()
    {
        base.Unpack();

        mCarName = UnpackString();
        mColor = UnpackColor();
        mFlag = UnpackString();
        int descLength = UnpackInt();
        mAvatarDesc = new AvatarDescription(UnpackByteArray(descLength));
    }

    public string GetCarName()
    {
        return mCarName;
    }

    public TColor GetColor()
    {
        return mColor;
    }

    public string GetFlag()
    {
        return mFlag;
    }

    public AvatarDescription GetAvatarDescription()
    {
        return mAvatarDesc;
    }
}
