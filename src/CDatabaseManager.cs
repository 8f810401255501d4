/*
 * Static holder for the game's eight data tables, each loaded from an XML file under Content. Init
 * builds and reads them all in a fixed order and must run before any getter, since every field
 * stays null until then. The getters hand out the shared instances, so all callers see the same
 * loaded data.
 */
using Framework;
using Microsoft.Xna.Framework.Graphics;

public static class CDatabaseManager
{
	private static CTrackDatabase mTracks;
	private static CCarDatabase mCars;
	private static CCameraDatabase mCameras;
	private static CDriverDatabase mDrivers;
	private static CCategoryDatabase mCategories;
	private static CColorDatabase mColors;
	private static CParticleEmitterDatabase mParticles;
	private static CCrowdDatabase mCrowd;

	/************************************************************************************************************************************************************/

	public static void Init(Microsoft.Xna.Framework.Content.ContentManager content) 
	{
		// Each database is constructed and then read at once, so it is populated before the next
		// one starts; an exception in one Read leaves the later fields null.
		mTracks = new CTrackDatabase("Content\\tracks\\tracks.xml");
		mTracks.Read();

		// Only the car database also receives the content manager.
		mCars = new CCarDatabase("Content\\cars\\cars.xml", content);
		mCars.Read();

		mCameras = new CCameraDatabase("Content\\cameras.xml");
		mCameras.Read();

		mDrivers = new CDriverDatabase("Content\\drivers.xml");
		mDrivers.Read();

		mCategories = new CCategoryDatabase("Content\\categories.xml");
		mCategories.Read();

		// These are the colors that GetColor on CColorDatabase looks up by key.
		mColors = new CColorDatabase("Content\\colors.xml");
		mColors.Read();

		mParticles = new CParticleEmitterDatabase("Content\\particles.xml");
		mParticles.Read();

		mCrowd = new CCrowdDatabase("Content\\crowd.xml");
		mCrowd.Read();
	}	

	/************************************************************************************************************************************************************/

	public static CTrackDatabase GetTrackDB() {	
		// Returns null when Init has not run.
		return mTracks;
	}

	/************************************************************************************************************************************************************/

	public static CCarDatabase GetCarDB() {
		return mCars;
	}
	
	/************************************************************************************************************************************************************/

	public static CCameraDatabase GetCameraDB() {
		return mCameras;
	}
	
	/************************************************************************************************************************************************************/

	public static CDriverDatabase GetDriverDB() {
		return mDrivers;
	}

	/************************************************************************************************************************************************************/

	public static CCategoryDatabase GetCategoryDB() {
		return mCategories;
	}
	
	/************************************************************************************************************************************************************/

	public static CColorDatabase GetColorDB() {
		return mColors;
	}
	
	/************************************************************************************************************************************************************/
	
	public static CParticleEmitterDatabase GetParticleEmitterDB() {
		return mParticles;
	}
	
	/************************************************************************************************************************************************************/
	
	public static CCrowdDatabase GetCrowdDB() {
		// Like every getter here, returns the instance created in Init without reloading it.
		return mCrowd;
	}
}
