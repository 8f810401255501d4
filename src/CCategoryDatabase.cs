/*
 * Loads category records from the XML file, one per Category node, into a dictionary keyed by the
 * Key attribute, and Read must run before any lookup. Each record holds a display name and a list
 * of car keys, which GetAvailableCars copies into a new array for the caller.
 */
using Framework;

public class CCategoryDatabase : CXmlFile
{
    public struct TRecord
    {
        public string mName;
        public string[] mCars;
    }

    private CDictionary<string, TRecord> mDB;

    public CCategoryDatabase(string fileName) : base(fileName)
    {
        mDB = new CDictionary<string, TRecord>();
    }

    public void Read()
    {
        Read("Category");
    }

    protected override void OnReadNode()
    {
        TRecord record = new TRecord();
        string key = GetStringAttrib("Key");
        record.mName = GetStringAttrib("Name");
        record.mCars = GetStringListAttrib("Cars");
        mDB.Add(key, record);
    }

    public TRecord GetRecord(string key)
    {
        TRecord result;
        mDB.Get(key, out result);
        return result;
    }

    public CArray<string> GetAvailableCars(string categoryKey) {
	    CArray<string> cars = new CArray<string>();
	    TRecord record = GetRecord(categoryKey);
	    cars.AddMultiple(record.mCars);
	    return cars;
    }
}
