/*
 * Shows the race-start lights as three sprites in a row. They slide down from above the screen
 * while fading in, turn red one at a time with a sound, turn green together, then slide back up
 * while fading out and are destroyed. Start must run before Update does anything, because Update
 * returns at once while the first sprite is null. One accumulated time value is split into four
 * phases: scroll in, light up, green and scroll out. Only the first sprite is moved directly.
 * AdjustPositions lays the other two out to its right at one light-width steps.
 */
using System;
using Microsoft.Xna.Framework;
using Framework;
using Framework.Gfx;
using Framework.Gui;

/// <summary>
/// Type definitions
/// </summary>

/// <summary>
/// Declarations
/// </summary>
public class CGridLights
{
    /// <summary>
    /// Constants
    /// </summary>
    const string mBlackTexture = @"textures\GridLight_black";
    const string mGreenTexture = @"textures\GridLight_green";
    const string mRedTexture = @"textures\GridLight_red";

    /// <summary>
    /// Attributes
    /// </summary>
    private CSprite mLight1;
    private CSprite mLight2;
    private CSprite mLight3;
    private int mWidth;
    private TVector3 mStartPos;
    private TVector3 mEndPos;
    /// <summary>
    /// Used for both the scroll-in and the scroll-out phase.
    /// </summary>
    private TTime mScrollTime;
    private TTime mLightUpTime;
    private TTime mGreenLightTime;
    private TTime mCurrentTime;
    /// <summary>
    /// Index of the last red light switched on, so each light's texture and sound are applied once.
    /// It is -1 before any light is lit.
    /// </summary>
    private int mLastIndex;

    /// <summary>
    /// Methods
    /// </summary>
    public CGridLights(TTime scrollTime, TTime lightUpTime, TTime greenLightTime)
    {
        mLight1 = null;
        mLight2 = null;
        mLight3 = null;
        mWidth = 0;
        mStartPos = new TVector3();
        mEndPos = new TVector3();
        mScrollTime = scrollTime;
        mLightUpTime = lightUpTime;
        mGreenLightTime = greenLightTime;
        mCurrentTime = new TTime();
        mLastIndex = -1;
    }
    public void Start()
    {
        int screenWidth = CEngine.GetScreenWidth();
        int screenHeight = CEngine.GetScreenHeight();

        // Create sprites
        mLight1 = CEngine.GetScene((int)ESceneId.MAIN).CreateSprite(mBlackTexture, null);
        mLight2 = CEngine.GetScene((int)ESceneId.MAIN).CreateSprite(mBlackTexture, null);
        mLight3 = CEngine.GetScene((int)ESceneId.MAIN).CreateSprite(mBlackTexture, null);
        mLight1.SetRenderOrder(190);
        mLight2.SetRenderOrder(190);
        mLight3.SetRenderOrder(190);
        // The sprites start fully transparent, so nothing shows before ScrollIn raises alpha.
        mLight1.SetColor(new TColor(0.0f, 0.0f, 0.0f, 0.0f));
        mLight2.SetColor(new TColor(0.0f, 0.0f, 0.0f, 0.0f));
        mLight3.SetColor(new TColor(0.0f, 0.0f, 0.0f, 0.0f));
        // The light size follows the texture size scaled by the window scale factors.
        mWidth = CMathUtils.Round(mLight1.GetTextureWidth() * CWindowManager.GetScaleX());
        int height = CMathUtils.Round(mLight1.GetTextureHeight() * CWindowManager.GetScaleY());

        // Set location
        mStartPos.mX = screenWidth / 2 - mWidth * 1.5f;
        // Starting one light-height above the top edge keeps the sprites off-screen at alpha 0.
        mStartPos.mY = -1.0f * height;
        mEndPos.mX = mStartPos.mX;
        mEndPos.mY = screenHeight / 3;
        mLight1.SetPosition(mStartPos);

        // Set width and height
        mLight1.SetDestWidth(mWidth);
        mLight2.SetDestWidth(mWidth);
        mLight3.SetDestWidth(mWidth);
        mLight1.SetDestHeight(height);
        mLight2.SetDestHeight(height);
        mLight3.SetDestHeight(height);

        // Adjust other lights
        AdjustPositions();

        // Clearing the timer and index lets Start restart the sequence from the beginning.
        mCurrentTime.Clear();
        mLastIndex = -1;
    }
    public void Stop()
    {
        // Each sprite is checked on its own, so Stop can run before Start or more than once.
        if (mLight1 != null)
        {
            CEngine.GetScene((int)ESceneId.MAIN).DestroySprite(ref mLight1);
        }
        if (mLight2 != null)
        {
            CEngine.GetScene((int)ESceneId.MAIN).DestroySprite(ref mLight2);
        }
        if (mLight3 != null)
        {
            CEngine.GetScene((int)ESceneId.MAIN).DestroySprite(ref mLight3);
        }
    }
    public void Update(TTime elapsed)
    {
        if (mLight1 == null)
        {
            return;
        }

        mCurrentTime += elapsed;
        // Each phase subtracts the durations before it. For example, with 500 ms scroll and 3000
        // ms light-up, a total of 2000 ms is 1500 ms into light-up, which gives alpha 0.5.
        if (mCurrentTime <= mScrollTime)
        {
            ScrollIn((float)mCurrentTime.ToMilliseconds() / (float)mScrollTime.ToMilliseconds());
            return;
        }

        TTime time = mCurrentTime - mScrollTime;
        if (time <= mLightUpTime)
        {
            SwitchOnRedLights((float)time.ToMilliseconds() / (float)mLightUpTime.ToMilliseconds());
            return;
        }

        time -= mLightUpTime;
        if (time <= mGreenLightTime)
        {
            // The green texture is set again on every frame of this phase.
            mLight1.SetTexture(mGreenTexture);
            mLight2.SetTexture(mGreenTexture);
            mLight3.SetTexture(mGreenTexture);
            return;
        }

        time -= mGreenLightTime;
        if (time <= mScrollTime)
        {
            ScrollOut((float)time.ToMilliseconds() / (float)mScrollTime.ToMilliseconds());
            return;
        }

        // Once every phase has passed, the sprites are destroyed.
        Stop();
    }
    private void AdjustPositions()
    {
        TVector3 pos = mLight1.GetPosition();
        pos.mX += mWidth;
        mLight2.SetPosition(pos);
        pos.mX += mWidth;
        mLight3.SetPosition(pos);
    }
    private void ScrollIn(float alpha)
    {
        // Alpha drives both the slide and the fade. At 0.5 the row is halfway down and half
        // opaque.
        TVector3 pos = mStartPos.Lerp(mEndPos, alpha);
        TColor col = new TColor(1.0f, 1.0f, 1.0f, alpha);
        mLight1.SetPosition(pos);
        mLight1.SetColor(col);
        mLight2.SetColor(col);
        mLight3.SetColor(col);
        // The other two lights are moved after the first one so the row stays together.
        AdjustPositions();
    }
    private void ScrollOut(float alpha)
    {
        // Runs the scroll-in path backwards: position goes from end to start and opacity from 1 to
        // 0.
        TVector3 pos = mEndPos.Lerp(mStartPos, alpha);
        TColor col = new TColor(1.0f, 1.0f, 1.0f, 1.0f - alpha);
        mLight1.SetPosition(pos);
        mLight1.SetColor(col);
        mLight2.SetColor(col);
        mLight3.SetColor(col);
        AdjustPositions();
    }
    private void SwitchOnRedLights(float alpha)
    {
        // The phase is split into thirds. For example, alpha 0.5 gives index 1, which is the
        // second light. Alpha exactly 1 gives 3, which lights nothing.
        int index = CMathUtils.Floor(alpha * 3.0f);
        if (index != mLastIndex)
        {
            mLastIndex = index;
            switch (index)
            {
                case 0:
                    mLight1.SetTexture(mRedTexture);
                    Framework.Audio.CEngine.PlaySound("ready");
                    break;
                case 1:
                    mLight2.SetTexture(mRedTexture);
                    Framework.Audio.CEngine.PlaySound("ready");
                    break;
                case 2:
                    mLight3.SetTexture(mRedTexture);
                    Framework.Audio.CEngine.PlaySound("ready");
                    break;
                default:
                    break;
            }
        }
    }
}
