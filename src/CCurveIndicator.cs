/*
 * Shows a translucent curve sign for the next track section and hides it again after a fixed time.
 * The constructor loads six sprites, sizes and places them, and hides them all. Update is called
 * each frame. Once the car has covered most of the current sector and the next section is a curve,
 * Update enables one sprite. It then counts elapsed time until that sprite can be hidden. Release
 * destroys the sprites.
 */
using Framework;
using Framework.Gfx;
using Framework.Gui;

public class CCurveIndicator
{
    // constructor
    public CCurveIndicator( float offsY )
    {
        mSprites = new CSprite[ 6 ];
        mCurrentSprite = null;
        // Display limit for one sign, compared against the accumulated mCurrentTime.
        mMaxTime = new TTime( 1500 );
        // -1 matches no section, so the first curve qualifies.
        mLastSectionIndex = -1;

        CScene scene = CEngine.GetScene( (int)ESceneId.MAIN );
        mSprites[0] = scene.CreateSprite( "gui\\textures\\CurveWideRight", null );
        mSprites[1] = scene.CreateSprite( "gui\\textures\\Curve90Right", null );
        mSprites[2] = scene.CreateSprite( "gui\\textures\\CurveClosedRight", null );
        mSprites[3] = scene.CreateSprite( "gui\\textures\\CurveWideRight", null );
        mSprites[4] = scene.CreateSprite( "gui\\textures\\Curve90Right", null );
        mSprites[5] = scene.CreateSprite( "gui\\textures\\CurveClosedRight", null );

        int screenW = CEngine.GetScreenWidth();
        int screenH = CEngine.GetScreenHeight();

        for ( int i = 0; i < mSprites.Length; ++i )
        {
            // The sign is drawn at half the texture size, scaled by the window scale.
            int destW = CMathUtils.Round( (float)mSprites[i].GetTextureWidth() * CWindowManager.GetScaleX() / 2.0f );
            int destH = CMathUtils.Round( (float)mSprites[i].GetTextureHeight() * CWindowManager.GetScaleY() / 2.0f );
            // The subtraction and halving happen in int before conversion. For example, 1280 wide
            // and destW 200 gives 540, which centres the sign. posY puts it a third of the way
            // down, and offsY then shifts it.
            float offsX = ( screenW - destW ) / 2;
            float posY = ( screenH - destH ) / 3;

            mSprites[i].SetPosition( offsX, posY + offsY, 0.0f );
            mSprites[i].Enable( false );
            // Slots 0..2 are mirrored and slots 3..5 are not, so each texture appears once in each
            // orientation.
            mSprites[i].SetFlipHorizontal( i < mSprites.Length / 2 );
            mSprites[i].SetDestWidth( destW );
            mSprites[i].SetDestHeight( destH );
            mSprites[i].SetColor( new TColor( 1.0f, 1.0f, 1.0f, 0.60f ) );
        }
    }

    // updates the indicator
    public void Update( TTime elapsed, float sectorDistance, float sectorLength, int nextSectionIndex, CTrackGuide.ESectionType nextSectionType )
    {
        // While a sign is showing, no other sign can start.
        if ( mCurrentSprite != null )
        {
            mCurrentTime += elapsed;
            if ( mCurrentTime > mMaxTime )
            {
                mCurrentSprite.Enable( false );
                mCurrentSprite = null;
            }
        }
        else
        if ( nextSectionIndex != mLastSectionIndex &&
             nextSectionType != CTrackGuide.ESectionType.STRAIGHT &&
             sectorDistance > sectorLength * 0.65f )
        {
            // get next type of curve
            mCurrentSprite = mSprites[ (int)nextSectionType - 1 ];
            // enable curve
            mCurrentSprite.Enable( true );
            // reset time counter
            mCurrentTime = new TTime();
            // update last section index
            mLastSectionIndex = nextSectionIndex;
        }
    }

    // releases the indicator
    public void Release()
    {
        mCurrentSprite = null;
        for ( int i = 0; i < mSprites.Length; ++i )
        {
            if ( mSprites[i] != null )
                CEngine.GetScene( (int)ESceneId.MAIN ).DestroySprite( ref mSprites[i] );
        }
    }

    private CSprite[] mSprites;
    private CSprite mCurrentSprite;
    private TTime mCurrentTime;
    private TTime mMaxTime;
    private int mLastSectionIndex;

};
