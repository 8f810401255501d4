/*
 * Loads driver definitions from an XML file into a dictionary keyed by driver name, and answers
 * lookups by name or by category. Read passes the element name "Driver" to the base reader. The
 * OnReadNode override builds one TRecord from the current node's attributes and adds it under its
 * Name. Both category queries walk the whole dictionary in its enumeration order, so a position
 * found by GetRecord(category, index) matches the sequence counted by GetDriverCount.
 */
using Framework;


public class CDriverDatabase : CXmlFile
{
	//=========================================================================================
	// PUBLIC DATA
	//=========================================================================================
	public struct TRecord
	{
		public string mName;
		public bool mMale;
		public int mCategory;
		public string mCar;
        public int mColor;
        public int mFlag;
		public string mAvatar;
		public float mSkillMin;
		public float mSkillMax;
		public float mTargetDistanceStart;
		public float mTargetDistanceEnd;
		/// <summary>
		/// Sets the name and car, marks the driver male and zeroes every number. mAvatar becomes an
		/// empty string rather than null.
		/// </summary>
		public TRecord (string name, string car)
		{
			mName = name;
			mMale = true;
			mCategory = 0;
			mCar = car;
            mColor = 0;
            mFlag = 0;
			mAvatar = "";
			mSkillMin = 0.0f;
			mSkillMax = 0.0f;
            mTargetDistanceStart = 0.0f;
            mTargetDistanceEnd = 0.0f;
		}

		//-------------------------------------------------------------------------------------
		//-------------------------------------------------------------------------------------
		public bool IsValid()
		{
			// A default TRecord has null strings and is therefore invalid. GetRecord(category,
			// index) returns such a record when nothing matches.
			return (mName != null) && (mCar != null);
		}
	};
	
	
	//=========================================================================================
	// PRIVATE DATA
	//=========================================================================================
	private CDictionary<string, TRecord> mDB;	// key to TRecord
	
	
	//=========================================================================================
	//=========================================================================================
	public CDriverDatabase(string fileName) : base(fileName)
	{
		mDB = new CDictionary<string, TRecord>();
	}
	
	
	//=========================================================================================
	//=========================================================================================
	public void Read()
	{
		// Passes the element name to the base reader; OnReadNode fills the dictionary.
		base.Read("Driver");
	}
	
	
	//=========================================================================================
	//=========================================================================================
	protected override void OnReadNode()
	{
		TRecord entry = new TRecord();
		
		string key = GetStringAttrib("Name");
		entry.mName = key;
		// Male defaults to true when the attribute is absent; the other reads pass no explicit
		// default.
		entry.mMale = GetBoolAttrib("Male", true);
		entry.mCategory = GetIntAttrib("Category");
		entry.mCar = GetStringAttrib("Car");
		entry.mColor = GetIntAttrib("Color");
		entry.mFlag = GetIntAttrib("Flag");
		entry.mAvatar = GetStringAttrib("Avatar");
		entry.mSkillMin = GetFloatAttrib("SkillMin");
		entry.mSkillMax = GetFloatAttrib("SkillMax");
        entry.mTargetDistanceStart = GetFloatAttrib("TargetDistanceStart");
        entry.mTargetDistanceEnd = GetFloatAttrib("TargetDistanceEnd");
		
		// The Name attribute serves both as the dictionary key and as mName.
		mDB.Add(key, entry);
	}
	
	
	//=========================================================================================
	//=========================================================================================
	public TRecord GetRecord(string key)
	{
		TRecord record;
		mDB.Get(key, out record);
		return record;
	}
	

	//=========================================================================================
	//=========================================================================================
	public TRecord GetRecord(int category, int index)
	{
		TRecord record = new TRecord();
        
        mDB.BeginEnumeration();
        bool done = false;
        int subIndex = 0;
        // done is tested before Enumerate is called, so once the match is found the loop exits
        // without advancing and overwriting record.
        while (!done && mDB.Enumerate(ref record))
        {
            if (record.mCategory == category)
            {
                // index counts only drivers of the wanted category and is zero-based. With
                // categories 0, 1, 0, 0 in enumeration order, category 0 with index 1 picks the
                // third record.
                if (subIndex == index)
                {
                    done = true;
                }
                else
                {
                    subIndex++;
                }
            }
        }

        // When there is no match, record still holds the last enumerated entry, so it is replaced
        // with a default, invalid record.
        if (!done)
        {
            record = new TRecord();
        }

		return record;
	}


    //=========================================================================================
	//=========================================================================================
	public int GetDriverCount(int category)
	{
		TRecord record = new TRecord();
        
        // BeginEnumeration restarts the walk. The single race launcher sizes its field as one
        // human plus this count.
        mDB.BeginEnumeration();
        int count = 0;
        while (mDB.Enumerate(ref record))
        {
            if (record.mCategory == category)
            {
                count++;
            }
        }

		return count;
	}
}
