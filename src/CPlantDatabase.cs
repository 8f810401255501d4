/*
 * Loads plant records, one per Plant node, into a dictionary keyed by the Name attribute, and Read
 * must run before GetRecord. Each record gives a model and/or a billboard, plus sizes, spacing,
 * LOD distance, placement offsets and an ambient value.
 */
using Framework;

public class CPlantDatabase : CXmlFile
{
    public struct TRecord
    {
        public string mModel;
        public string mBillboardName;
        public float mBillboardSizeX;
        public float mBillboardSizeY;
        public float mLODDistance;
        public float mSpacing;
        public float mDisplacementRadius;
        public float mHeightOffset;
        public bool mMultipleInstances;
        public float mAmbient;

        public bool IsValid()
        {
            // A record needs a model or a billboard name to be usable; a default-constructed
            // record has both set to null and is invalid.
            return (mModel != null) || (mBillboardName != null);
        }
    }

    private CDictionary<string, TRecord> mDB;

    public CPlantDatabase(string fileName) : base(fileName)
    {
        mDB = new CDictionary<string, TRecord>();
    }

    public void Read()
    {
        Read("Plant");
    }  

    protected override void OnReadNode()
    {
        TRecord record = new TRecord();
        string key = GetStringAttrib("Name");
        record.mModel = GetStringAttrib("Model");
        record.mBillboardName = GetStringAttrib("BillboardName");
        record.mBillboardSizeX = GetFloatAttrib("BillboardSizeX");
        record.mBillboardSizeY = GetFloatAttrib("BillboardSizeY");
        record.mLODDistance = GetFloatAttrib("LODDistance");
        record.mSpacing = GetFloatAttrib("Spacing");
        record.mDisplacementRadius = GetFloatAttrib("DisplacementRadius");
        record.mHeightOffset = GetFloatAttrib("HeightOffset");
        // Unlike the other attributes, MultipleInstances falls back to true when it is absent.
        record.mMultipleInstances = GetBoolAttrib("MultipleInstances", true);
        record.mAmbient = GetFloatAttrib("Ambient");
        mDB.Add(key, record);
    }

    public TRecord GetRecord(string key)
    {
        TRecord result;
        mDB.Get(key, out result);
        return result;
    }
}
