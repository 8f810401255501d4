/*
 * Tracks a championship as three pieces of state: an ordered list of events read from an XML
 * config, a driver table with accumulated points and times, and the index of the current event.
 * Create reads the events first, then restores saved progress through the player profile or starts
 * fresh with the human driver followed by the category's bots. After each race,
 * UpdateDriverResults adds the results to the table and reports the human's total to the profile.
 * MoveToNextEvent then advances, and SaveProgress writes the current event index and the driver
 * table back to the same save file.
 */
using System;
using Microsoft.Xna.Framework;
using Framework;
using Framework.Phys;

///<summary>
/// Manages championship progress.
///</summary>
public class CChampionship : CXmlFile
{
    /// <summary>
    /// Serializable so the profile can persist it; mEventsCompleted is filled from mCurrentEvent on
    /// save and becomes mCurrentEvent again on load.
    /// </summary>
    [Serializable()]
    public struct TSaveGameData
    {
        public int mEventsCompleted;
        public TDriverInfo[] mDrivers;
    }

    public enum EMode
    {
        POINTS,
        RALLY
    }

    public struct TDriverInfo
    {
        public string mName;
        public bool mHuman;
        public int mPoints;
        public int mTotalTimeMSec;

        public TDriverInfo(string name, bool human)
        {
            mName = name;
            mHuman = human;
            mPoints = 0;
            mTotalTimeMSec = 0;
        }
    }

    private struct TEvent
    {
        public string mTrack;
        public bool mReverse;
    }

    private CArray<TDriverInfo> mDrivers;

    private CArray<TEvent> mEvents;
    private int mCurrentEvent;
    private EMode mMode;
    private int mCategory;   // car category for bot selection
    string mSaveFileName;

    /// <summary>
    /// Order matters: LoadEvents fills mEvents before Init, because Init compares the saved event
    /// count against mEvents.Size(). A suffix of "X" reads Content\championshipX.xml.
    /// </summary>
    public static CChampionship Create(EMode mode, int category, string suffix)
    {
        string configFile = "Content\\championship" + suffix + ".xml";
        CChampionship championship = new CChampionship(mode, category, configFile);
        championship.LoadEvents();
        championship.Init(CChampionship.GetSaveFileName(mode, category, suffix));
        return championship;
    }

    /// <summary>
    /// The name is built from the suffix alone, so suffix "X" gives "ChampionshipX.sav" for every
    /// mode and category.
    /// </summary>
    private static string GetSaveFileName(EMode mode, int category, string suffix)
    {
        return "Championship" + suffix + ".sav";
    }

    private CChampionship(EMode mode, int category, string eventsFileName) : base(eventsFileName)
    {
        mMode = mode;
        mEvents = new CArray<TEvent>();
        mCategory = category;
    }

    private void Init(string saveFileName)
    {
        mSaveFileName = saveFileName;
        // load progress from file
        TSaveGameData data = new TSaveGameData();
        // A save whose completed count reaches the number of events, for example 5 of 5, counts as
        // finished and restarts the championship rather than pointing past the last event.
        if (LoadProgress(saveFileName, ref data)) {
            if (data.mEventsCompleted >= mEvents.Size()) {
                Reset();
            } else {
            mCurrentEvent = data.mEventsCompleted;
            // The saved driver table replaces the whole list, including the human driver's stored
            // name.
            mDrivers = new CArray<TDriverInfo>(data.mDrivers);
            }
        } else {
            Reset();
        }
    }

    public void Reset()
    {
        // start from fresh
        mCurrentEvent = 0;

        // The human is added first, so before any sort it sits at index 0, followed by the bots in
        // driver-database order.
        mDrivers = new CArray<TDriverInfo>();

        // This name is kept when no profile is available, so a human driver entry exists even
        // without a signed-in player.
        string humanDriverName = "(Unknown)";
        if (CProfileManager.Global().CanGetProfile()) {
            humanDriverName = CProfileManager.Global().GetProfile().GetPlayerName();
        }
        AddDriver(humanDriverName, true);
        AddBotDrivers(mCategory);
    }       

    private void AddDriver(string name, bool human)
    {
        mDrivers.Add(new TDriverInfo(name, human));
    }

    private void AddBotDrivers(int category)
    {
        // get driverlist
        int driverCount = CDatabaseManager.GetDriverDB().GetDriverCount(category);
        for (int i = 0; i < driverCount; i++) {
            CDriverDatabase.TRecord record = CDatabaseManager.GetDriverDB().GetRecord(category, i);
            AddDriver(record.mName, false);
        }
    }

    public int GetNumDrivers()
    {
        return mDrivers.Size();
    }

    public EMode GetMode()
    {
        return mMode;
    }

    public int GetCurrentEvent()
    {
        return mCurrentEvent;
    }

    public int GetTotalEvents()
    {
        return mEvents.Size();
    }

    ///<summary>
    /// Sort driver list and results by points in decreasing order.
    ///</summary>
    public void SortByPoints()
    {
        mDrivers.Sort(CompareDriverPoints);
    }

    private static int CompareDriverPoints(TDriverInfo driver1, TDriverInfo driver2)
    {
        // Subtracting in reverse order sorts in descending order: 10 points against 25 gives 15,
        // which is positive, so the 10-point driver goes after.
        return driver2.mPoints - driver1.mPoints;
    }

    ///<summary> 
    /// Sort driver list and results by time in ascending order.
    ///</summary>
    public void SortByTime()
    {
        mDrivers.Sort(CompareDriverTime);
    }

    private static int CompareDriverTime(TDriverInfo driver1, TDriverInfo driver2)
    {
        // Sorts in ascending order: 90000 ms against 85000 ms gives 5000, so the slower driver
        // goes after.
        return driver1.mTotalTimeMSec - driver2.mTotalTimeMSec;
    }

    public string GetDriverName(int index)
    {
        return mDrivers.Get(index).mName;
    }

    public int GetDriverPoints(int index)
    {
        return mDrivers.Get(index).mPoints;
    }

    public TTime GetDriverTime(int index)
    {
        return new TTime(mDrivers.Get(index).mTotalTimeMSec);
    }

    public bool IsDriverHuman(int index)
    {
        return mDrivers.Get(index).mHuman;
    }

    public string GetDriverName(int index, bool human)
    {
        // Returns the index-th driver, counted from 0, among those whose human flag matches, or
        // null when fewer exist; with human false and index 1, the first bot is skipped and the
        // second bot's name is returned.
        string result = null;
        for (int i = 0; (i < mDrivers.Size()) && (result == null); i++) {
            TDriverInfo driver = mDrivers.Get(i);
            if (driver.mHuman == human) {
                if (index == 0) {
                    result = driver.mName;
                } else {
                    index--;
                }
            }
        }
        return result;
    }

    private int FindDriver(string name)
    {
        // The first match wins; -1 means the name is not in the table.
        int pos = -1;
        for (int i = 0; (i < mDrivers.Size()) && (pos < 0); i++) {
            if (mDrivers.Get(i).mName == name) {
                pos = i;
            }
        }
        return pos;
    }

    public int GetHumanDriverPos()
    {
        // The result is 1-based, so 0 means there is no human; a human at index 2 after a sort
        // yields position 3.
        int result = 0;
        for (int i = 0; (i < mDrivers.Size()) && (result == 0); i++) {
            TDriverInfo driver = mDrivers.Get(i);
            if (driver.mHuman) {
                result = i + 1;
            }
        }
        return result;
    }

    public void UpdateDriverResults(string[] names, int[] points, TTime[] times)
    {
        int humanPoints = 0;
        // names, points and times are parallel arrays, and names not found in the table are
        // skipped.
        for (int i = 0; i < names.Length; i++) {
            int pos = FindDriver(names[i]);
            if (pos >= 0) {
                TDriverInfo driver = mDrivers.Get(pos);
                driver.mPoints += points[i];
                driver.mTotalTimeMSec += times[i].ToMilliseconds();
                // TDriverInfo is a struct, so the modified copy must be written back or the update
                // is lost.
                mDrivers.Set(pos, driver);
                if (driver.mHuman) {
                    // This is the human's running total after the update, not the points from this
                    // race; it stays 0 if the human is absent from names.
                    humanPoints = driver.mPoints;
                }
            }
        }
        // Update player's scores
        if (CProfileManager.Global().CanGetProfile()) {
            // Points mode and rally mode report to separate score tables for the same category.
            if (mMode == EMode.POINTS) {
                CProfileManager.Global().GetProfile().UpdateChampionshipScores(mCategory, humanPoints);
            } else {
                CProfileManager.Global().GetProfile().UpdateRallyScores(mCategory, humanPoints);
            }
        }
    }

    private void LoadEvents()
    {
        Read("Event");
    }

    protected override void OnReadNode()
    {
        TEvent tempEvent = new TEvent();
        tempEvent.mTrack = GetStringAttrib("Track");
        // Events without a Reverse attribute run forward.
        tempEvent.mReverse = GetBoolAttrib("Reverse", false);
        mEvents.Add(tempEvent);
    }

    public string GetCurrentTrackName()
    {
        return mEvents.Get(mCurrentEvent).mTrack;
    }

    public bool GetCurrentTrackReverse()
    {
        return mEvents.Get(mCurrentEvent).mReverse;
    }

    /// <summary>
    /// Move to next event.
    /// </summary>
    /// <returns>Returns true if has next event, false otherwise.</returns>
    public bool MoveToNextEvent()
    {
        // Stops at the last index: with 5 events, index 4 returns false and stays at 4.
        if (mCurrentEvent < mEvents.Size() - 1) {
            mCurrentEvent++;
            return true;
        } else {
            return false;
        }
    }

    ////////////////////////////////////////////////////////////////////////////
    // Persistence
    ////////////////////////////////////////////////////////////////////////////

    /// <summary>
    /// Load data from storage device.
    /// </summary>
    private bool LoadProgress(string fileName, ref TSaveGameData data)
    {
        bool result = false;
        if (CProfileManager.Global().CanGetProfile()) {
            result = CProfileManager.Global().GetProfile().LoadData<TSaveGameData>(fileName, ref data);
        }
        return result;
    }

    public bool SaveProgress()
    {
        bool result = false;
        TSaveGameData data = new TSaveGameData();
        // The current event index is saved as the completed count, so a reload resumes at this
        // same event.
        data.mEventsCompleted = mCurrentEvent;
        data.mDrivers = mDrivers.ToArray();
        if (CProfileManager.Global().CanGetProfile()) {
            result = CProfileManager.Global().GetProfile().SaveData<TSaveGameData>(mSaveFileName, data);
        }
        return result;
    }
}
