/*
 * Builds a race track from a main spline, with an optional elevation spline and terrain. The
 * constructor creates the track guide and checkpoints. BeginConstruction then builds the road
 * graphics, wall meshes, curve signs, starting flag and road columns in one pass, and prepares the
 * wall physics. ContinueConstruction adds one wall physics segment per call until it returns
 * false. The steps output tells callers how many calls will do work, so physics creation can be
 * spread over several frames. Wall meshes and wall physics share one parameter block, and the
 * physics pass keeps its position along the spline in fields between calls.
 */
using Framework;
using Framework.Gfx;


///////////////////////////////////////////////////////////////////////////////
///
/// <summary>
/// 	Track class.
/// </summary>
///
///////////////////////////////////////////////////////////////////////////////
public class CTrack
{
    /// <summary>
    /// Construction inputs. mElevationSpline and mTerrain may be null; the code checks both before
    /// use. mCategory is only passed to the track guide.
    /// </summary>
    public struct TParams
    {
        public CBezierSpline mSpline;
        public CBezierSpline mElevationSpline;
        public CTerrain mTerrain;
        public CTrackDatabase.TRecord mTrackData;
        public int mCategory;
    };

	private CBezierSpline 	    mSpline;
    /// <summary>
    /// Optional height profile. Its heights are read from the Z component of its points and written
    /// into Y.
    /// </summary>
    private CBezierSpline       mElevationSpline;
	private CTrackGuide		    mTrackGuide;
	private CCheckPointList		mCheckPoints;

	/// <summary>
	/// Filled in BeginConstruction and shared by the wall mesh pass and the incremental wall
	/// physics pass.
	/// </summary>
	private struct TRoadWallParams
	{
		public CBezierSpline mSpline;
		public float mMaxEdgeLength;
		public float mWallDistance;
		public float mRestitution;
		public float mFriction;
	}
	private TRoadWallParams     mWallParam;
	/// <summary>
	/// Physics segments still to build. ContinueCreateRoadWallPhysics decrements it once per call.
	/// </summary>
	private int				    mSegmentCounter;
	/// <summary>
	/// Vertex count of one wall polygon: two per spline sample, that is (mSegmentEdges + 1) * 2.
	/// </summary>
	private int				    mVertexCount;
	private int				    mSegmentEdges;
	/// <summary>
	/// mSplineSection and mSplineDistance are the physics pass's cursor along the spline. They
	/// carry over between ContinueConstruction calls.
	/// </summary>
	private int				    mSplineSection;
	private float			    mSplineDistance;
	private float			    mEdgeLen;
    /// <summary>
    /// Stays null until BeginConstruction has asked CreateRoad to build it.
    /// </summary>
    private CPolyGrid           mPolyGrid;

	///////////////////////////////////////////////////////////////////////////////
	///
	/// <summary>
	/// 	Constructor.
	/// </summary>
	///
	///////////////////////////////////////////////////////////////////////////////
	public CTrack( TParams param )
	{
		// Store parameters
		mSpline = param.mSpline;
        mElevationSpline = param.mElevationSpline;

		// Create track guide
		mTrackGuide = new CTrackGuide( param.mSpline, CGearBox.GetNumGears(), param.mCategory );
		// Create checkpoints
		mCheckPoints = new CCheckPointList( mSpline, param.mTrackData.mCheckPointDistance, param.mTrackData.mRoadWidth * 2.0f );
		mSegmentCounter = 0;
		mVertexCount = 0;
		mSegmentEdges = 0;
		mSplineSection = 0;
		mSplineDistance = 0.0f;
		mEdgeLen = 1.0f;
        mPolyGrid = null;
	}


	///////////////////////////////////////////////////////////////////////////////
	///
	/// <summary>
	/// 	Releases track resources.
	/// </summary>
	///
	///////////////////////////////////////////////////////////////////////////////
	public void Release()
	{
        mCheckPoints.Release();
		// After Release, GetCheckPointList returns null.
		mCheckPoints = null;
	}

	///////////////////////////////////////////////////////////////////////////////
	///
	/// <summary>
	/// 	Incrementally builds track graphics and physics
	/// </summary>
	///
	///////////////////////////////////////////////////////////////////////////////
	public void BeginConstruction( TParams param, out int steps )
	{
		// Get all scenes
		CScene gfxTrackScene = CEngine.GetScene((int)ESceneId.MAIN);

        // CreateRoad takes this struct by ref. Because mCreatePolyGrid is true, the poly grid it
        // builds comes back in road.mPolyGrid and is read out just below.
        TRoadParams road;
        road.mSpline = mSpline;
        road.mElevationSpline = mElevationSpline;
        road.mWidth = param.mTrackData.mRoadWidth;
        road.mThickness = param.mTrackData.mRoadThickness;
        road.mSegmentLen = param.mTrackData.mRoadSegmentLength;
        road.mTerrain = param.mTerrain;
        road.mHeightOffset = param.mTrackData.mRoadHeightOffset;
        road.mDiffuseTexture0 = param.mTrackData.mRoadDiffuseTexture0;
        road.mDiffuseTexture1 = param.mTrackData.mRoadDiffuseTexture1;
        road.mNormalTexture = param.mTrackData.mRoadNormalTexture;
        road.mShadowTexture = param.mTrackData.mRoadShadowTexture;
        road.mShader = param.mTrackData.mRoadShader;
        road.mShadowTechnique = param.mTrackData.mRoadShadowTechnique;
        road.mLightDir = new TVector3(0.0f, 1.0f, 0.0f);
        road.mLightColor = new TColor(1.0f);
        road.mShininess = param.mTrackData.mRoadShininess;
        road.mSpecular = param.mTrackData.mRoadSpecular;
        road.mCreatePolyGrid = true;
        // Grid cells are half the road width, for example 6 for a road 12 wide.
        road.mPolyGridCellSize = param.mTrackData.mRoadWidth * 0.5f;
        road.mPolyGrid = null;
        road.mLayer1Start = 0.94f;
        road.mCreateShadow = true;
        road.mFloorHeight = param.mTrackData.mRoadHeightOffset;

        gfxTrackScene.CreateRoad( ref road );

        mPolyGrid = road.mPolyGrid;

		// Restitution 0 and friction 0.2 are used only by the static wall bodies created later.
		mWallParam.mSpline = mSpline;
		mWallParam.mMaxEdgeLength = param.mTrackData.mRoadWallLength;
		mWallParam.mWallDistance = param.mTrackData.mRoadWallDistance;
		mWallParam.mRestitution = 0.0f;
		mWallParam.mFriction = 0.2f;

		// Wall meshes start 1 unit along the spline rather than at its very start.
		const float initialGap = 1.0f;

		CreateRoadWallMeshes( param, initialGap );

        CreateStartingFlag(gfxTrackScene, param.mTrackData.mStartingFlagModel);
        // Columns go every 80 units or so, offset from the centre by half the road width minus 1.5
        // (4.5 for a width of 12), and lowered by half the road thickness.
        CreateRoadColumns( gfxTrackScene, param.mTrackData.mRoadColumnModel, 
                            80, param.mTrackData.mRoadWidth * 0.5f - 1.5f, param.mTrackData.mRoadThickness * 0.5f );

		// steps is set to the number of physics segments, which is also the number of
		// ContinueConstruction calls that return true.
		BeginCreateRoadWallPhysics( out steps );
	}

	///////////////////////////////////////////////////////////////////////////////
	///
	/// <summary>
	/// 	Continues constructing the track
	/// </summary>
	///
	///////////////////////////////////////////////////////////////////////////////
	public bool ContinueConstruction( )
	{
		// Returns false once every wall segment has been built, and on every call after that.
		return ContinueCreateRoadWallPhysics();
	}

    private void CreateStartingFlag(CScene scene, string modelName )
    {
        CModel startingFlag = scene.CreateModel(modelName);

        int   lineSeg = 0;
        float lineDist = 0.0f;
        TVector3 pos, right, forward;

        // Segment 0 at distance 0 is the start of the spline, so the flag sits on the start line
        // facing along the right vector's XZ angle.
        mSpline.GetPoint( ref lineSeg, ref lineDist, out pos, out right, out forward );

        if (mElevationSpline != null)
        {
            // The elevation spline's start height replaces the main spline's Y.
            pos.mY = mElevationSpline.GetStartPoint().mZ;
        }

        startingFlag.SetPosition(pos);
        startingFlag.SetRotation( new TAngle3( right.GetAngleXZ(), new TAngle(0), new TAngle(0) ) );


        CMesh mesh = startingFlag.GetFirstMesh();
        while( mesh != null )
        {
            // Every mesh of the model gets the same Stadium shader setup: ambient 0.2 and three
            // fixed directional lights, the same values used for walls and columns.
            mesh.SetShader( "shaders\\Stadium", "Stadium" );
            mesh.GetShader( 0 ).SetAmbientColor( new TColor( 0.2f ) );
            mesh.GetShader( 0 ).SetLight( 0, new TVector3( 0.0f, 1.0f, 0.0f ), new TColor( 1.0f ) );
            mesh.GetShader( 0 ).SetLight( 1, new TVector3( 1.0f, 0.0f, -0.5f ), new TColor( 0.6f ) );
            mesh.GetShader( 0 ).SetLight( 2, new TVector3( -0.5f, 0.0f, 1.0f ), new TColor( 0.4f ) );

            mesh = startingFlag.GetNextMesh();
        }
    }

	///////////////////////////////////////////////////////////////////////////////
	///
	/// <summary>
	/// 	Creates graphical road wall meshes
	/// </summary>
	///
	///////////////////////////////////////////////////////////////////////////////
	private void CreateRoadWallMeshes( TParams trackParam, float initialGap )
    {
        const float deltaLenDiff = 0.05f;

        int   splineSection = 0;
        float splineDistance = initialGap;

        int   lineSeg = 0;
        float lineDist = initialGap;

		// The spline is sampled very finely: segments = ceil(totalLen / 0.02). For a spline 1001
		// long, totalLen is 1000, which gives 50000 samples 0.02 apart.
		float totalLen = mWallParam.mSpline.GetTotalLength() - initialGap;

		int segments = CMathUtils.Ceiling( totalLen / 0.02f );

		float deltaLen = totalLen / segments;

		// Offset from the spline to the centre line of a wall piece. For example, a wall distance
		// of 6 and a wall width of 1 give 6.5.
		float wallGap = mWallParam.mWallDistance + trackParam.mTrackData.mRoadWallWidth * 0.5f;

		TVector3 prevLeftMeshPos = new TVector3();
		TVector3 prevRightMeshPos = new TVector3();

		bool prevLeftMeshPosValid = false;
		bool prevRightMeshPosValid = false;

		// A wall piece is placed only once the wall point has moved more than the wall length
		// plus 0.05, so pieces never overlap.
		float minMeshPosLen = mWallParam.mMaxEdgeLength + deltaLenDiff;

		// Create arrays for mesh instancing
		CArray<TVector3> meshPos = new CArray<TVector3>();
		CArray<TAngle3> meshRot = new CArray<TAngle3>();
		// meshPos, meshRot and curveOutside stay parallel. Each placed piece adds one entry to all
		// three, with left and right pieces interleaved in the order they occur.
		CArray<int> curveOutside = new CArray<int>(); // 0 = no curve, 1 = left side, 2 = right side

		while( segments > 0 )
		{
			segments--;

			TVector3 normal;
			TVector3 pos;
			TVector3 right;
            TVector3 up;

			// The main spline cursor and the elevation cursor both start at initialGap and advance
			// by deltaLen each sample, so they stay at the same distance.
			mWallParam.mSpline.GetPoint( ref splineSection, ref splineDistance, out pos, out right, out normal );
            
            splineDistance += deltaLen;

            TVector3 elevationPos = new TVector3();

			if (trackParam.mElevationSpline != null)
			{
				// The elevation spline stores height in Z, and its sample is read further down
				// through elevationPos.mZ. Without an elevation spline elevationPos stays a zero
				// vector, but it is only read when the spline exists.
				trackParam.mElevationSpline.GetPoint( ref lineSeg, ref lineDist, out elevationPos, out up, out right );
			}
            lineDist += deltaLen;


            bool validMeshPos;

			// Calculate smoothed position of left mesh
			{
				// The left wall is on the minus-normal side and the right wall on the plus-normal
				// side. Terrain height takes precedence over the elevation spline when both exist.
				TVector3 leftMeshPos = pos - normal * wallGap;
				
				if ( trackParam.mTerrain != null )
					leftMeshPos.mY = trackParam.mTerrain.GetHeightAtPoint( leftMeshPos );
                else if (trackParam.mElevationSpline != null)
                {
                    leftMeshPos.mY = elevationPos.mZ;
                }
				// Check edge length from previous position
				validMeshPos = false;
				// The first sample of each side only records a starting point and places nothing.
				if( prevLeftMeshPosValid )
				{
					TVector3 meshDir = leftMeshPos - prevLeftMeshPos;
					// The point must move more than the wall length plus 0.05 from the last placed
					// end before a piece is placed. With a wall length of 4 and 0.02 steps, that
					// is a piece about every 4.06 units.
					validMeshPos = ( meshDir.Length() > minMeshPosLen );

					if( validMeshPos )
					{
						// Add this edge to mesh
						meshPos.Add( prevLeftMeshPos.Lerp( leftMeshPos, 0.5f ) );

						TAngle3 rot = new TAngle3();

						rot.mYaw = meshDir.GetAngleXZ();
						rot.mPitch = TAngle.GetSlope( leftMeshPos, prevLeftMeshPos );
						meshRot.Add( rot );

						prevLeftMeshPos = leftMeshPos;
						// Find out if curve is outside curve
						curveOutside.Add( IsCurveOutside( splineSection, true ) );
					}
				}
				else
				{
					prevLeftMeshPos = leftMeshPos;
					prevLeftMeshPosValid = true;
				}
            }

			// Calculate smoothed position of right mesh
			{
				TVector3 rightMeshPos = pos + normal * wallGap;
				if ( trackParam.mTerrain != null )
					rightMeshPos.mY = trackParam.mTerrain.GetHeightAtPoint( rightMeshPos );
                else if (trackParam.mElevationSpline != null)
				{
					rightMeshPos.mY = elevationPos.mZ;
				}

				// Check edge length from previous position
				validMeshPos = false;
				if( prevRightMeshPosValid )
				{
					TVector3 meshDir = rightMeshPos - prevRightMeshPos;
					validMeshPos = ( meshDir.Length() > minMeshPosLen );

					if( validMeshPos )
					{
						// Add this edge to mesh
						meshPos.Add( prevRightMeshPos.Lerp( rightMeshPos, 0.5f ) );

						TAngle3 rot = new TAngle3();

						rot.mYaw = meshDir.GetAngleXZ();
						rot.mPitch = TAngle.GetSlope( rightMeshPos, prevRightMeshPos );
						meshRot.Add( rot );

						prevRightMeshPos = rightMeshPos;
						// Find out if curve is outside curve
						curveOutside.Add( IsCurveOutside( splineSection, false ) );
					}
				}
				else
				{
					prevRightMeshPos = rightMeshPos;
					prevRightMeshPosValid = true;
				}
			}
		}


		// Create the mesh
		CScene gfxTrackScene = CEngine.GetScene((int)ESceneId.MAIN);
		// All wall pieces go into one batched mesh. Unlike the other track meshes here, the walls
		// also get the track's fog settings.
		CEditMesh gfxRoadWallMesh = gfxTrackScene.CreateMeshBatch( trackParam.mTrackData.mRoadWallModel, 
			meshPos, meshRot, null, false, null, 0.0f );

		gfxRoadWallMesh.SetShader( "shaders\\Stadium", "Stadium" );
        gfxRoadWallMesh.GetShader(0).SetAmbientColor(new TColor(0.2f));
        gfxRoadWallMesh.GetShader(0).SetLight(0, new TVector3(0.0f, 1.0f, 0.0f), new TColor(1.0f));
        gfxRoadWallMesh.GetShader(0).SetLight(1, new TVector3(1.0f, 0.0f, -0.5f), new TColor(0.6f));
        gfxRoadWallMesh.GetShader(0).SetLight(2, new TVector3(-0.5f, 0.0f, 1.0f), new TColor(0.4f));

        gfxRoadWallMesh.GetShader(0).SetFogColor(trackParam.mTrackData.mFogColor);
        gfxRoadWallMesh.GetShader(0).SetFogEnabled(trackParam.mTrackData.mFogEnabled);
        gfxRoadWallMesh.GetShader(0).SetFogDistance(trackParam.mTrackData.mFogDistance);

		// Create curve signs
		CreateCurveSigns( meshPos, meshRot, curveOutside, gfxTrackScene );
	}


	///////////////////////////////////////////////////////////////////////////////
	///
	/// <summary>
	/// 	Checks if a road section is inside or outside of a curve
	/// </summary>
	///
	///////////////////////////////////////////////////////////////////////////////
	private int IsCurveOutside( int section, bool leftSide )
	{
		// Returns 0, 1 or 2, the codes stored in curveOutside. A left wall is flagged 1 only on
		// right curves and a right wall is flagged 2 only on left curves, which marks the wall on
		// the outer side of each turn.
		int result = 0;

		CTrackGuide.TSection s = mTrackGuide.GetSection( section );

		if( leftSide )
		{
			if( s.mType == CTrackGuide.ESectionType.CURVE_RIGHT_90 ||
				s.mType == CTrackGuide.ESectionType.CURVE_RIGHT_CLOSED ||
				s.mType == CTrackGuide.ESectionType.CURVE_RIGHT_WIDE )
			{
				result = 1;
			}
		}
		if( !leftSide )
		{
			if( s.mType == CTrackGuide.ESectionType.CURVE_LEFT_90 ||
				s.mType == CTrackGuide.ESectionType.CURVE_LEFT_CLOSED ||
				s.mType == CTrackGuide.ESectionType.CURVE_LEFT_WIDE )
			{
				result = 2;
			}
		}

		return result;
	}

	///////////////////////////////////////////////////////////////////////////////
	///
	/// <summary>
	/// 	Creates meshes of curve signs
	/// </summary>
	///
	///////////////////////////////////////////////////////////////////////////////
	private void CreateCurveSigns( CArray<TVector3> wallPos, CArray<TAngle3> wallRot, CArray<int> curveOutside, CScene scene )
	{
		// Pass 0 collects entries coded 1 and uses the curvesign model. Pass 1 collects entries
		// coded 2 and uses curvesign2. Each sign takes the exact position and rotation of its wall
		// piece.
		for( int side = 0; side < 2; ++side )
		{
			// Create arrays for mesh instancing
			CArray<TVector3> meshPos = new CArray<TVector3>();
			CArray<TAngle3> meshRot = new CArray<TAngle3>();

			for( int i = 0, size = wallPos.Size(); i < size; ++i )
			{
				if( curveOutside.Get( i ) == side + 1 )
				{
					// Add this edge to mesh
					meshPos.Add( wallPos.Get( i ) );
					meshRot.Add( wallRot.Get( i ) );
				}
			}
			// A side with no flagged pieces creates no batch. Signs use ambient 0.4, brighter than
			// the walls' 0.2.
			if( meshPos.Size() > 0 )
			{
                string nr = side == 0 ? "" : "2";
				CEditMesh gfxCurveSignMesh = scene.CreateMeshBatch( "tracks\\stadium\\curvesign" + nr, meshPos, meshRot, null, false, null, 0.0f );

				gfxCurveSignMesh.SetShader( "shaders\\Stadium", "Stadium" );
                gfxCurveSignMesh.GetShader(0).SetAmbientColor(new TColor(0.4f));
                gfxCurveSignMesh.GetShader(0).SetLight(0, new TVector3(0.0f, 1.0f, 0.0f), new TColor(1.0f));
                gfxCurveSignMesh.GetShader(0).SetLight(1, new TVector3(1.0f, 0.0f, -0.5f), new TColor(0.6f));
                gfxCurveSignMesh.GetShader(0).SetLight(2, new TVector3(-0.5f, 0.0f, 1.0f), new TColor(0.4f));

			}
		}
	}

	///////////////////////////////////////////////////////////////////////////////
	///
	/// <summary>
	/// 	Initializes road wall construction
	/// </summary>
	///
	///////////////////////////////////////////////////////////////////////////////
	private void BeginCreateRoadWallPhysics( out int steps )
	{
		float maxSegmentLen = 20.0f;

		// Determine number of segments
		mSegmentCounter = CMathUtils.Ceiling( mWallParam.mSpline.GetTotalLength() / maxSegmentLen );

		maxSegmentLen = mWallParam.mSpline.GetTotalLength() / mSegmentCounter;

		mEdgeLen = 1.0f;
		mSegmentEdges = CMathUtils.Ceiling( maxSegmentLen / mEdgeLen );
		mEdgeLen = maxSegmentLen / mSegmentEdges;

		mVertexCount = (mSegmentEdges + 1) * 2;

		mSplineSection = 0;
		// Unlike the wall meshes, the physics walls start at distance 0.
		mSplineDistance = 0.0f;

		steps = mSegmentCounter;
	}

	///////////////////////////////////////////////////////////////////////////////
	///
	/// <summary>
	/// 	Continues constructing road wall
	/// </summary>
	///
	///////////////////////////////////////////////////////////////////////////////
	private bool ContinueCreateRoadWallPhysics( )
	{
		if( mSegmentCounter > 0 )
		{
			TVector3[] leftVertices = new TVector3[ mVertexCount ];
			TVector3[] rightVertices = new TVector3[ mVertexCount ];

			for( int i = 0; i < mSegmentEdges + 1; ++i )
			{
				TVector3 pos;
				TVector3 right;
				TVector3 normal;

				// GetPoint advances mSplineSection as the distance moves into later sections, so
				// the stored cursor stays valid for the next call.
				mWallParam.mSpline.GetPoint( ref mSplineSection, ref mSplineDistance, out pos, out right, out normal );

				normal *= mWallParam.mWallDistance;

				// The cursor is not advanced after the last sample, so the next segment starts at
				// exactly this segment's end point and neighbouring bodies leave no gap.
				if( i < mSegmentEdges )
				{
					mSplineDistance += mEdgeLen;
				}

				// Each side is one closed outline. The first half walks forward along one edge,
				// and the second half, filled from the end of the array, walks back along the
				// other edge. Each wall spans from mWallDistance to 1.5 times mWallDistance from
				// the centre, for example 6 to 9. Both outlines go forward along their edge on the
				// plus-normal side, so they share one winding order.
				leftVertices[i] = pos - normal;
				leftVertices[ mVertexCount - 1 - i ] = pos - normal * 1.5f;
				rightVertices[i] = pos + normal * 1.5f;
				rightVertices[ mVertexCount - 1 - i ] = pos + normal;
			}

			// Create physics
			Framework.Phys.CEngine.CreateStaticBody( leftVertices, 0.0f, mWallParam.mRestitution, mWallParam.mFriction );
			Framework.Phys.CEngine.CreateStaticBody( rightVertices, 0.0f, mWallParam.mRestitution, mWallParam.mFriction );

			mSegmentCounter--;
			return true;
		}
		return false;
	}


	///////////////////////////////////////////////////////////////////////////////
	///
	/// <summary>
	/// 	Creates road columns
	/// </summary>
	///
	///////////////////////////////////////////////////////////////////////////////
    private void CreateRoadColumns(CScene scene, string modelName, float spacing, float distFromCenter, float verticalOffset)
    {
        int   lineSeg = 0;
        float lineDist = 0;

        int   splineSection = 0;
        float splineDistance = 0;

		// The spacing is stretched so the samples divide the spline evenly. For example, a length
		// of 1000 with spacing 80 gives ceil(12.5) = 13 samples about 76.92 apart.
		int segments = CMathUtils.Ceiling( mSpline.GetTotalLength() / spacing );

		spacing = mSpline.GetTotalLength() / segments;
		CArray<TVector3> positions = new CArray<TVector3>();
		CArray<TAngle3> rot = new CArray<TAngle3>();

		while( segments > 0 )
		{
			segments--;

			TVector3 pos;
			TVector3 normal;
			TVector3 elevationPos;
			TVector3 right;

			mSpline.GetPoint( ref lineSeg, ref lineDist, out pos, out right, out normal );

			normal *= distFromCenter;

			lineDist += spacing;

			elevationPos = new TVector3();

			if (mElevationSpline != null)
			{
				TVector3 up;
				TVector3 dummy2;

				mElevationSpline.GetPoint( ref splineSection, ref splineDistance, out elevationPos, out up, out dummy2 );

				// With an elevation spline, the column height is that spline's height minus
				// verticalOffset. Otherwise the main spline's Y is kept unchanged.
				pos.mY = elevationPos.mZ - verticalOffset;
                splineDistance += spacing;
            }

			// Each sample places a pair of columns, one on each side at distFromCenter, both with
			// the same yaw, which keeps positions and rot the same length.
			positions.Add( pos + normal );
			positions.Add( pos - normal );

			TAngle3 orientation = new TAngle3( right.GetAngleXZ(), new TAngle(0), new TAngle(0) );
			rot.Add( orientation );
			rot.Add( orientation );
		}
		CEditMesh gfxRoadColumnMesh = scene.CreateMeshBatch( modelName, positions, rot, null, false, null, 0.0f );


		gfxRoadColumnMesh.SetShader( "shaders\\Stadium", "Stadium" );
        gfxRoadColumnMesh.GetShader(0).SetAmbientColor(new TColor(0.2f));
        gfxRoadColumnMesh.GetShader(0).SetLight(0, new TVector3(0.0f, 1.0f, 0.0f), new TColor(1.0f));
        gfxRoadColumnMesh.GetShader(0).SetLight(1, new TVector3(1.0f, 0.0f, -0.5f), new TColor(0.6f));
        gfxRoadColumnMesh.GetShader(0).SetLight(2, new TVector3(-0.5f, 0.0f, 1.0f), new TColor(0.4f));

	}


	///////////////////////////////////////////////////////////////////////////////
	///
	/// <summary>
	/// 	Shortcut accessor functions for game objects
	/// </summary>
	///
	///////////////////////////////////////////////////////////////////////////////

	public CBezierSpline GetSpline()
	{
		return mSpline;
	}
	public CTrackGuide GetGuide()
	{
		return mTrackGuide;
	}
	public CCheckPointList GetCheckPointList()
	{
		return mCheckPoints;
	}
  
	


	///////////////////////////////////////////////////////////////////////////////
	///
	/// <summary>
	/// 	GetPolyGrid
	/// </summary>
	///
	///////////////////////////////////////////////////////////////////////////////
	public CPolyGrid GetPolyGrid( )
	{
        // Null until BeginConstruction has run.
        return mPolyGrid;
	}
}
