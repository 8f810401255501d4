/*
 * Reads crowd layout records, one per Crowd node, into a dictionary keyed by the Name attribute.
 * Each record holds the parameters for placing rows of textured billboards. CreateBillboards scans
 * every record, gathers the parameters of those whose key contains a pattern, and asks the scene
 * to build them all as one batch.
 */
using System;
using Framework;
using Framework.Gfx;

public class CCrowdDatabase : CXmlFile
{
    public struct TRecord
    {
        public string mKey;
        public TCrowdParams mParams;
    }

    private CDictionary<string, TRecord> mDB;

    public CCrowdDatabase(string fileName) : base(fileName)
    {
        mDB = new CDictionary<string, TRecord>();
    }

    public void Read()
    {
        Read("Crowd");
    }

    protected override void OnReadNode()
    {
        TRecord record = new TRecord();
        record.mKey = GetStringAttrib("Name");
        record.mParams.mNumRows = GetIntAttrib("NumRows");
        record.mParams.mHorizontalSpacing = GetFloatAttrib("HorizontalSpacing");
        record.mParams.mVerticalSpacing = GetFloatAttrib("VerticalSpacing");
        record.mParams.mDepthSpacing = GetFloatAttrib("DepthSpacing");
        record.mParams.mBaseStartPoint = GetVector3Attrib("BaseStartPoint");
        record.mParams.mBaseEndPoint = GetVector3Attrib("BaseEndPoint");
        record.mParams.mRepeatTimes = GetIntAttrib("RepeatTimes");
        record.mParams.mRepeatOffset = GetVector3Attrib("RepeatOffset");
        record.mParams.mShaderName = GetStringAttrib("Shader");
        record.mParams.mTextureName = GetStringAttrib("Texture");
        record.mParams.mBillboardSize = GetVector2Attrib("BillboardSize");
        record.mParams.mTextureFrames = GetIntAttrib("TextureFrames");
        mDB.Add(record.mKey, record);
    }

    public TRecord GetRecord(string key)
    {
        TRecord result;
        mDB.Get(key, out result);
        return result;
    }

    public CBillboardBatch CreateBillboards(string pattern, CScene scene, TVector3 offset)
    {
        TRecord tempRecord = new TRecord();
        CArray<TCrowdParams> paramList = new CArray<TCrowdParams>();
        mDB.BeginEnumeration();
        while (mDB.Enumerate(ref tempRecord)) {
            // This is a plain substring test, so pattern "stand" matches both "stand_a" and
            // "grandstand".
            if (tempRecord.mKey.Contains(pattern)) {
                paramList.Add(tempRecord.mParams);
            }
        }
        CBillboardBatch bb = null;
        // Returns null when no key matches, so callers must handle a missing batch; the scene is
        // called only with a non-empty list.
        if (paramList.Size() > 0) {
            bb = scene.CreateCrowdMultiple(paramList, offset);
        }
        return bb;
    }
}
