/*
 * Loads named camera settings from an XML file and returns them by name. Read passes the node name
 * "Camera" to the CXmlFile base reader. OnReadNode builds a TRecord from the current node's
 * attributes and stores it under its Name attribute. GetRecord then looks records up by that name.
 */
namespace AvatarRacedrome
{
    using Framework;

    public class CCameraDatabase : CXmlFile
    {
        public struct TRecord
        {
            public bool mSwing;
            public float mDistance;
            public float mReverseDistance;
            public float mHeight;
            public float mNearPlane;
            public float mFarPlane;
            public float mFov;
        }

        private CDictionary<string, TRecord> mDB;

        public CCameraDatabase(string fileName)
            : base(fileName)
        {
            mDB = new CDictionary<string, TRecord>();
        }

        public void Read()
        {
            base.Read("Camera");
        }

        /// <summary>
        /// Every attribute except Swing is read with no fallback argument, while Swing passes false
        /// as its fallback. TRecord is a struct, so Add receives its own copy of data.
        /// </summary>
        protected override void OnReadNode()
        {
            TRecord data = new TRecord();
            string name = base.GetStringAttrib("Name");
            data.mSwing = base.GetBoolAttrib("Swing", false);
            data.mDistance = base.GetFloatAttrib("Distance");
            data.mReverseDistance = base.GetFloatAttrib("ReverseDistance");
            data.mHeight = base.GetFloatAttrib("Height");
            data.mNearPlane = base.GetFloatAttrib("NearPlane");
            data.mFarPlane = base.GetFloatAttrib("FarPlane");
            data.mFov = base.GetFloatAttrib("FOV");
            mDB.Add(name, data);
        }

        public TRecord GetRecord(string key)
        {
            TRecord result;
            mDB.Get(key, out result);
            return result;
        }
    }
}
