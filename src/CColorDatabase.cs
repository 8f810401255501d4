/*
 * Loads named colors from an XML file: Read visits each "Color" node, OnReadNode stores its RGB
 * attribute under its Key, and GetColor returns the color stored for a key.
 */
using Framework;

//
//	CColorDatabase
//
public class CColorDatabase : CXmlFile
{
	//
	//	TRecord
	//
	public struct TRecord
	{
		public TColor mColor;
	} 

	private CDictionary<string, TRecord> mDB;

	public CColorDatabase(string fileName) : base(fileName) {
		mDB = new CDictionary<string, TRecord>();
	}

	public void Read() {
		Read("Color");
	}

	protected override void OnReadNode()
	{	
		TRecord r = new TRecord();
		string key = GetStringAttrib("Key");
		r.mColor = GetColorAttrib("RGB");

		mDB.Add(key, r);
	}

	public TColor GetColor(string key) {
		TRecord r;

		mDB.Get(key, out r);
		return r.mColor;
	}
}
