/// <summary>
/// Car setups; the index is stored in the race parameters as mCarSetup.
/// </summary>
public static class CCarSetup
{
    public enum EIndex { BALANCED }
}
