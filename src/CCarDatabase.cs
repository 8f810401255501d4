/*
 * Loads car definitions from an XML file into a dictionary keyed by each car's Name attribute,
 * then streams their content in one car at a time. Read hands the element name "Car" to the base
 * XML reader, and each node it reads arrives in OnReadNode, which turns the node's attributes into
 * a TRecord. GetRecord looks records up by name afterwards. For preloading, BeginPreLoad must run
 * first to reset the enumeration. PreLoadComplete is then polled until it returns true, and each
 * call loads one car's model plus the sky texture of track record "00".
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Framework;
using Framework.Gfx;

public class CCarDatabase : CXmlFile
{
  /// <summary>
  /// One car's settings exactly as read from its XML attributes. The three steering fields are ints
  /// read with GetIntAttrib, every other number is a float, and the model, normal map and sound
  /// fields are plain strings.
  /// </summary>
  public struct TRecord
  {
    public string mModelName;
    public string mNormalMap;
    public bool   mFlipNormalMapAxis;
    public float  mWidth;
    public float  mHeight;
    public float  mLength;
    public float  mPivotOffset;
    public float  mLinearDrag;
    public float  mAngularDrag;
    public int    mMaxSteeringAngle;
    public int    mMinSteeringAngle;
    public int    mSteeringAngleThresholdKMH;
    public float  mSteeringSensitivity;
    public float  mEngineForce;
    public float  mBrakeForce;
    public float  mWheelAxisDist;
    public float  mWheelRadius;
    public float  mGrip;
    public float  mDrift;
    public string mSkidSound;
    public string mCrashWallSound;
    public string mCrashCarSound;
    public string mGear1Sound;
    public string mGear2Sound;
    public string mGear3Sound;
    public string mGear4Sound;
    public string mGear5Sound;
    public string mShiftSound;
    public bool   mAvailableInDemo;
  }

  /// <summary>
  /// Records keyed by the Name attribute; also the collection the preload enumeration walks.
  /// </summary>
  private CDictionary<string, TRecord> mDB;
  /// <summary>
  /// Content manager used only by PreLoadComplete to load each car's model and the sky texture.
  /// </summary>
  private ContentManager               mContent;

  public CCarDatabase (string fileName, ContentManager content)
    : base (fileName)
  {
    mDB = new CDictionary<string, TRecord> ();
    mContent = content;
  }

  public void Read ()
  {
    Read ("Car");
  }

  protected override void OnReadNode ()
  {
    TRecord record = new TRecord();

    // Read attributes
    string key = GetStringAttrib ("Name");
    record.mModelName                  = GetStringAttrib ("ModelName");
    record.mNormalMap                  = GetStringAttrib ("NormalMap");
    // FlipNormalMapAxis is read with false as its default and AvailableInDemo with true; every
    // other attribute is read with no default argument.
    record.mFlipNormalMapAxis          = GetBoolAttrib ("FlipNormalMapAxis", false);
    record.mWidth                      = GetFloatAttrib ("Width");
    record.mHeight                     = GetFloatAttrib ("Height");
    record.mLength                     = GetFloatAttrib ("Length");
    record.mPivotOffset                = GetFloatAttrib ("PivotOffset");
    record.mLinearDrag                 = GetFloatAttrib ("LinearDrag");
    record.mAngularDrag                = GetFloatAttrib ("AngularDrag");
    record.mMaxSteeringAngle           = GetIntAttrib ("MaxSteeringAngle");
    record.mMinSteeringAngle           = GetIntAttrib ("MinSteeringAngle");
    record.mSteeringAngleThresholdKMH  = GetIntAttrib ("SteeringAngleThresholdKMH");
    record.mSteeringSensitivity        = GetFloatAttrib ("SteeringSensitivity");
    record.mEngineForce                = GetFloatAttrib ("EngineForce");
    record.mBrakeForce                 = GetFloatAttrib ("BrakeForce");
    record.mWheelAxisDist              = GetFloatAttrib ("WheelAxisDist");
    record.mWheelRadius                = GetFloatAttrib ("WheelRadius");
    record.mGrip                       = GetFloatAttrib ("Grip");
    record.mDrift                      = GetFloatAttrib ("Drift");
    record.mSkidSound                  = GetStringAttrib ("SkidSound");
    record.mCrashCarSound              = GetStringAttrib ("CrashCarSound"); 
    record.mCrashWallSound             = GetStringAttrib ("CrashWallSound"); 
    record.mGear1Sound                 = GetStringAttrib ("Gear1Sound");
    record.mGear2Sound                 = GetStringAttrib ("Gear2Sound");
    record.mGear3Sound                 = GetStringAttrib ("Gear3Sound");
    record.mGear4Sound                 = GetStringAttrib ("Gear4Sound");
    record.mGear5Sound                 = GetStringAttrib ("Gear5Sound");
    record.mShiftSound                 = GetStringAttrib ("ShiftSound"); 
    record.mAvailableInDemo            = GetBoolAttrib ("AvailableInDemo", true);

    // Add to db
    mDB.Add (key, record);
  }

  public TRecord GetRecord (String key)
  {
    TRecord record;

    // The record comes back through an out parameter, and CDictionary.Get decides what it holds
    // for a name that was never read.
    mDB.Get (key, out record);

    return record;
  }

  public void BeginPreLoad ()
  {
    mDB.BeginEnumeration ();
  }

  /// <summary>
  /// Advances the enumeration by one record per call so loading spreads over several calls: with
  /// three cars the calls return false, false, false and then true once Enumerate finds no more
  /// records.
  /// </summary>
  public bool PreLoadComplete ()
  {
    bool complete = true;
    TRecord record = new TRecord ();

    if (mDB.Enumerate (ref record))
    {
      // car model
      mContent.Load<Model> (record.mModelName);

      // skybox
      mContent.Load<TextureCube> (CDatabaseManager.GetTrackDB ().GetRecord ("00").mSkyTexture);

      // Returning false tells the caller to call again for the next record.
      complete = false;
    }

    return complete;
  }
}
