using System;
using Microsoft.Xna.Framework.GamerServices;
using Framework;

/// <summary>
/// The bots' avatars, by the Avatar name in drivers.xml. Each name gets its avatar the first time
/// it is asked for and keeps it for the rest of the run; an empty name has no avatar.
/// </summary>
public static class CPredefinedAvatars
{
    private static CDictionary<string, AvatarDescription> mAvatars = new CDictionary<string, AvatarDescription>();

    public static AvatarDescription GetByName(string name)
    {
        if (String.IsNullOrEmpty(name)) {
            return null;
        }
        AvatarDescription avatar;
        if (!mAvatars.Get(name, out avatar)) {
            avatar = AvatarDescription.CreateRandom();
            mAvatars.Add(name, avatar);
        }
        return avatar;
    }
}
