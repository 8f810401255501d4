using System;

using Framework;

/// <summary>
/// Track settings read from XML, with one record per "Track" node stored under its Name attribute.
/// </summary>
public class CTrackDatabase : CXmlFile
{

/**
  * Track record
*/
   public struct TRecord
   {
        /**
          * Spline file name
        */
        public string mSplineFileName;

        /**
          * Elevation file name
        */
        public string mElevationFileName;

        /**
          * Width of the road
        */
        public float mRoadWidth;

        /**
          * Distance between the end of the surface and the wall in the road
        */
        public float mRoadEdgeDistance;

        /**
          * Thickness of the road
        */
        public float mRoadThickness;

        /**
          * Optional height offset in case there are layers of geometry in the road model
        */
        public float mRoadHeightOffset;

        /**
          * Road segment length
        */
        public float mRoadSegmentLength;

        /**
          * Road diffuse texture file name 0
        */
        public string mRoadDiffuseTexture0;

        /**
          * Road diffuse texture file name 1
        */
        public string mRoadDiffuseTexture1;

        /**
          * Road normal texture file name
        */
        public string mRoadNormalTexture;

        /**
          * Road shadow texture file name
        */
        public string mRoadShadowTexture;

        /**
          * Road shader name
        */
        public string mRoadShader;

        /**
          * Road's shadow technique name
        */
        public string mRoadShadowTechnique;

        /**
          * Road shininess value
        */
        public float mRoadShininess;

        /**
          * Road specular value
        */
        public float mRoadSpecular;
        
        /**
          * Road column model filename
        */
        public string mRoadColumnModel;
        
        /**
          * Distance between checkpoints
        */
        public float mCheckPointDistance;

        /**
          * Road wall model
        */
        public string mRoadWallModel;
        
        /**
          * Distance of the wall to the central axis of the road
        */
        public float mRoadWallDistance;
        
        /**
          * With of the wall
        */
        public float mRoadWallWidth;

        /**
          * Length of the wall
        */
        public float mRoadWallLength;
        
        /**
          * Terrain height map file
        */
        public string mTerrainHeightmap;
        
        /**
          * Terrain light map file
        */
        public string mTerrainLightmap;
        
        /**
          * Terrain blend map file name
        */
        public string mTerrainBlendmap;
        
        /**
          * Length of the terrain in the X axis
        */
        public float mTerrainLengthX;

        /**
          * Length of the terrain in the Z axis
        */
        public float mTerrainLengthZ;

        /**
          * Maximum height of the terrain
        */
        public float mTerrainMaxHeight;

        /**
          * First terrain texture
        */
        public string mTerrainTexture0;
        
        /**
          * Second terrain texture
        */
        public string mTerrainTexture1;
        
        /**
          * Third terrain texture
        */
        public string mTerrainTexture2;
        
        /**
          * Fourth terrain texture
        */
        public string mTerrainTexture3;
                
        /**
          * Terrain texture repeat value
        */
        public float mTerrainTextureRepeat;
        
        /**
          * Terrain detail repeat value
        */
        public float mTerrainDetailRepeat;

        /**
          * Terrain quality value
        */
        public int mTerrainQuality;

        /**
          * Terrain shader
        */
        public string mTerrainShader;
        
        /**
          * Terrain shininess
        */
        public float mTerrainShininess;
        
        /**
          * Terrain specular
        */
        public float mTerrainSpecular;
        
        /**
          * Color of the fog
        */
        public TColor mFogColor;
        
        /**
          * Becomes TRUE when fog is enabled
        */
        public bool mFogEnabled;
        
        /**
          * Distance of the fog
        */
        public float mFogDistance;

        /**
          * Height of the water plane
        */
        public float mWaterHeight;

        /**
          * Water mask file name
        */
        public string mWaterMask;

        /**
          * Skydome model filename
        */
        public string mSkyModel;
        
        /**
          * Skydome texture file name
        */
        public string mSkyTexture;
        
        /**
          * Skydome color
        */
        public TColor mSkyColor;

        /**
          * Model filename of the starting flag
        */
        public string mStartingFlagModel;

        /**
          * Model filename of the stadium 
        */
        public string mStadiumModel;

        /**
          * Path to the preview image
        */
        public string mPreviewImage;

        /**
          * Path to the minimap image
        */
        public string mMinimap;

        /**
          * TRUE when the track is available in demo version
        */
        public bool mAvailableInDemo;

    };

    // constructor
    public CTrackDatabase( string fileName ) : base( fileName )
    {
        mDB = new CDictionary<string,TRecord>();
    }
    // reads the database
    public void Read()
    {
        Read( "Track" );
    }

    // called when reading a node
    protected override void OnReadNode()
    {
        // A fresh value struct each time, so no field from the previous node carries over.
        TRecord params_;
        params_ = new TRecord();

        string track = GetStringAttrib( "Name" );

        params_.mSplineFileName = GetStringAttrib( "SplineFile" );
        params_.mElevationFileName = GetStringAttrib( "ElevationFile" );
        params_.mRoadWidth = GetFloatAttrib( "RoadWidth" );
        params_.mRoadEdgeDistance = GetFloatAttrib( "RoadEdgeDistance" );
        params_.mRoadThickness = GetFloatAttrib( "RoadThickness" );
        params_.mRoadHeightOffset = GetFloatAttrib( "RoadHeightOffset" );
        params_.mRoadSegmentLength = GetFloatAttrib( "RoadSegmentLength" );
        params_.mRoadDiffuseTexture0 = GetStringAttrib( "RoadDiffuseTexture0" );
        params_.mRoadDiffuseTexture1 = GetStringAttrib( "RoadDiffuseTexture1" );
        params_.mRoadNormalTexture = GetStringAttrib( "RoadNormalTexture" );
        params_.mRoadShadowTexture = GetStringAttrib( "RoadShadowTexture" );
        params_.mRoadShader = GetStringAttrib( "RoadShader" );
        params_.mRoadShadowTechnique = GetStringAttrib( "RoadShadowTechnique" );
        params_.mRoadShininess = GetFloatAttrib( "RoadShininess" );
        params_.mRoadSpecular = GetFloatAttrib( "RoadSpecular" );
        params_.mRoadColumnModel = GetStringAttrib( "RoadColumnModel" );
        params_.mCheckPointDistance = GetFloatAttrib( "CheckPointDistance" );
        params_.mRoadWallModel = GetStringAttrib( "RoadWallModel" );
        params_.mRoadWallDistance = GetFloatAttrib( "RoadWallDistance" );
        params_.mRoadWallWidth = GetFloatAttrib( "RoadWallWidth" );
        params_.mRoadWallLength = GetFloatAttrib( "RoadWallLength" );
        params_.mTerrainHeightmap = GetStringAttrib( "TerrainHeightmap" );
        params_.mTerrainLightmap = GetStringAttrib( "TerrainLightmap" );
        params_.mTerrainBlendmap = GetStringAttrib( "TerrainBlendmap" );
        params_.mTerrainLengthX = GetFloatAttrib( "TerrainLengthX" );
        params_.mTerrainLengthZ = GetFloatAttrib( "TerrainLengthZ" );
        params_.mTerrainMaxHeight = GetFloatAttrib( "TerrainMaxHeight" );
        params_.mTerrainTexture0 = GetStringAttrib( "TerrainTexture0" );
        params_.mTerrainTexture1 = GetStringAttrib( "TerrainTexture1" );
        params_.mTerrainTexture2 = GetStringAttrib( "TerrainTexture2" );
        params_.mTerrainTexture3 = GetStringAttrib( "TerrainTexture3" );
        params_.mTerrainTextureRepeat = GetFloatAttrib( "TerrainTextureRepeat" );
        params_.mTerrainDetailRepeat = GetFloatAttrib( "TerrainDetailRepeat" );
        params_.mTerrainQuality = GetIntAttrib( "TerrainQuality" );
        params_.mTerrainShader = GetStringAttrib( "TerrainShader" );
        params_.mTerrainShininess = GetFloatAttrib( "TerrainShininess" );
        params_.mTerrainSpecular = GetFloatAttrib( "TerrainSpecular" );
        params_.mFogColor = GetColorAttrib( "FogColor" );
        // Fog is off unless the node says otherwise, while a track counts as in the demo unless
        // the node says otherwise.
        params_.mFogEnabled = GetBoolAttrib( "FogEnabled", false );
        params_.mFogDistance = GetFloatAttrib( "FogDistance" );
        params_.mWaterHeight = GetFloatAttrib( "WaterHeight" );
        params_.mWaterMask = GetStringAttrib( "WaterMask" );
        params_.mSkyModel = GetStringAttrib( "SkyModel" );
        params_.mSkyTexture = GetStringAttrib( "SkyTexture" );
        params_.mSkyColor = GetColorAttrib( "SkyColor" );
        params_.mStartingFlagModel = GetStringAttrib( "StartingFlagModel" );
        params_.mStadiumModel = GetStringAttrib( "StadiumModel" );
        params_.mPreviewImage = GetStringAttrib( "PreviewImage" );
        params_.mMinimap = GetStringAttrib( "Minimap" );
        params_.mAvailableInDemo = GetBoolAttrib( "AvailableInDemo", true);

        // The name is used as the key; what happens with two tracks of the same name depends on
        // CDictionary.Add.
        mDB.Add( track, params_ );
    }
    // returns a record
    public TRecord GetRecord( string key )
    {
        TRecord record;
        // The return value of Get is not checked, so an unknown name returns a default record with
        // null strings, zero numbers and false flags.
        mDB.Get( key, out record );
        return record;
    }

    // returns a list with the available track names
    public CArray<string> GetTrackNames( bool sortByAvailability )
    {
        // The list order is only defined when sorted; demo tracks come first, then names are
        // ordered with string.Compare.
        CArray<string> keys = mDB.GetKeys();
        if ( sortByAvailability )
        {
          // Each comparison looks up both records, so sorting costs two dictionary lookups per
          // comparison.
          keys.Sort( CompareTracks );
        }
        return keys;
    }

    // compares tracks by availability and names
    private int CompareTracks( string track1, string track2 )
    {
      TRecord data1 = GetRecord( track1 );
      TRecord data2 = GetRecord( track2 );

      if ( data1.mAvailableInDemo && !data2.mAvailableInDemo ) return -1;
      if ( data2.mAvailableInDemo && !data1.mAvailableInDemo ) return 1;

      return string.Compare( track1, track2 );
    }

    private CDictionary<string,TRecord> mDB;    /**< Dictionary containing all tracks */

};
