/*
 * Provides a static Init method with an empty body, so calling it changes nothing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Graphics;
using Framework;
using Framework.Logic;
using Framework.Input;
using Framework.Gfx;
using Framework.Gui;
using Microsoft.Xna.Framework.GamerServices;

public static class CMenuCallbacks
{
    public static void Init()
    {
    }
}
