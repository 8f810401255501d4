/*
 * Game component that copies the back buffer into a CPU-side colour array for screen capture.
 * Initialize sizes a resolve texture and pixel buffer to the back buffer. Capture resolves the
 * current back buffer into the texture and reads its pixels into the buffer. Global returns the
 * most recently constructed instance.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Framework.Gfx;

/// <summary>
/// Type definitions
/// </summary>

/// <summary>
/// Declarations
/// </summary>
public class CScreenRecorder : GameComponent
{
    /// <summary>
    /// Constants
    /// </summary>

    /// <summary>
    /// Attributes
    /// </summary>
    private static CScreenRecorder mInstance;
    private ResolveTexture2D mResolveTexture;
    private int mScreenWidth;
    private int mScreenHeight;
    private Color[] mPixelBuffer;

    /// <summary>
    /// Methods
    /// </summary>
    public CScreenRecorder(Game game)
        : base(game)
    {
        // Each new instance replaces the one Global returns.
        mInstance = this;

        mResolveTexture = null;
        mPixelBuffer = null;
    }
    public override void Initialize()
    {
        base.Initialize();
        mScreenWidth = Game.GraphicsDevice.PresentationParameters.BackBufferWidth;
        mScreenHeight = Game.GraphicsDevice.PresentationParameters.BackBufferHeight;
        mResolveTexture = new ResolveTexture2D(Game.GraphicsDevice,
            mScreenWidth, mScreenHeight, 1,
            Game.GraphicsDevice.PresentationParameters.BackBufferFormat);
        // One Color per back-buffer pixel, matching the size GetData fills.
        mPixelBuffer = new Color[mScreenWidth * mScreenHeight];
    }
    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
    }
    public static CScreenRecorder Global()
    {
        return mInstance;
    }
    public void Capture()
    {
        // Before Initialize runs, the texture is null and Capture does nothing.
        if (mResolveTexture != null)
        {
            Game.GraphicsDevice.ResolveBackBuffer(mResolveTexture);
            mResolveTexture.GetData<Color>(mPixelBuffer);
        }
    }
    private void SaveFrameToDisk(Object stateInfo)
    {
    }
}
