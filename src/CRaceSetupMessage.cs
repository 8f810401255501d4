using Framework.Online;

/// <summary>
/// Carries a race's track name, direction and lap count as one online message. The parameterless
/// constructor gives an empty message for the receiving side, which Unpack then fills in.
/// </summary>
public class CRaceSetupMessage : CMessage {
    public CRaceSetupMessage() : base((int)EMessage.RACE_SETUP, true, true, false) {
        mTrackName = null;
        mReverse = false;
        mNumLaps = 0;
    }
    public CRaceSetupMessage(string trackName, bool reverse, int numLaps) : base((int)EMessage.RACE_SETUP, true, true, false) {
        mTrackName = trackName;
        mReverse = reverse;
        mNumLaps = numLaps;
    }

    public override void Pack() {
        base.Pack();

        // These three fields are packed after the base fields, in this order; Unpack must read
        // them in the same order.
        PackString(mTrackName);
        PackBool(mReverse);
        PackInt(mNumLaps);
    }
    public override void Unpack() {
        base.Unpack();

        mTrackName = UnpackString();
        mReverse = UnpackBool();
        mNumLaps = UnpackInt();
    }

    public string GetTrackName() {
        return mTrackName;
    }
    public bool GetReverse() {
        return mReverse;
    }
    public int GetNumLaps() {
        return mNumLaps;
    }


    private string mTrackName;
    private bool mReverse;
    private int mNumLaps;
};
