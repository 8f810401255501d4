/*
 * Holds one player's preferences, trophies and scores, each saved as an XML file in a storage
 * container named after the title. A storage device is chosen asynchronously by polling
 * StorageDeviceSelectionCompleted until it returns true. SaveData and LoadData need saving enabled
 * and a connected device. They catch the exceptions raised while opening and serializing and
 * report success as a bool. With no signed-in gamer, saving is disabled at construction and device
 * selection counts as complete at once.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;
using Framework;

public class CPlayerProfile
{
	[Serializable]
	public struct TPreferences
	{
		public int      mSoundVolume;
		public int      mMusicVolume;
		public int      mSpeedFormat;
		public Boolean  mVibration;

		/// <summary>
		/// Used when loading preferences fails.
		/// </summary>
		public void SetDefaults()
		{
			mSoundVolume = 10;
			mMusicVolume = 5;
			mSpeedFormat = 0;
			mVibration   = false;
		}
	}

	[Serializable]
	public struct TScores
	{
		public int  mBeginnerChampPoints;
		public int  mAdvancedChampPoints;
		public int  mProChampPoints;
		public int  mBeginnerRallyPoints;
		public int  mAdvancedRallyPoints;
		public int  mProRallyPoints;
		/// <summary>
		/// Derived by UpdateHiScores and recomputed after loading, not kept in step by callers.
		/// </summary>
		public long mCurrentScore;
	}

	[Serializable]
	public struct TTrophies
	{
		/// <summary>
		/// Zero means no position recorded yet; a lower number is better.
		/// </summary>
		public int	mBeginnerChampPos;
		public int	mAdvancedChampPos;
		public int	mProChampPos;
		public int	mBeginnerRallyPos;
		public int	mAdvancedRallyPos;
		public int	mProRallyPos;
	}

	private const string	mPreferencesFileName = "Preferences.sav";
	private const string	mTrophiesFileName    = "Trophies.sav";
	private const string	mScoresFileName      = "Scores.sav";
	
	private SignedInGamer 	 		mPlayer;
	private Microsoft.Xna.Framework.PlayerIndex  		mIndex;
	private StorageDevice 			mDevice;
	/// <summary>
	/// Pending device selection, or null when none has been started or the last one has been
	/// collected.
	/// </summary>
	private IAsyncResult			mDeviceSelector;
	private bool					mSavingEnabled;
	private String					mTitleName;
	private CPlayerProfile.TPreferences 	mPreferences;
	private CPlayerProfile.TTrophies 		mTrophies;
	private CPlayerProfile.TScores 		mScores;

	public CPlayerProfile(Microsoft.Xna.Framework.PlayerIndex index, String titleName)
	{
		mDevice         = null;
		mDeviceSelector = null;
		mSavingEnabled  = true;
		mTitleName      = titleName;
		mIndex          = index;
		mPlayer         = Gamer.SignedInGamers[index];

		if (mPlayer == null)
		{
			EnableSaving(false);
		}
	}

	/// <summary>
	/// On the first call with the guide hidden it starts the selector and returns false. If
	/// starting throws, the next call retries, and while the guide is visible it waits. Once the
	/// selection completes, the device is stored and the call returns true.
	/// </summary>
	public bool StorageDeviceSelectionCompleted()
	{
		bool result = false;

		if (mPlayer == null)
		{
			result = true;
		}
		else if (mDeviceSelector == null)
		{
			// Start selection only if the guide is not visible
			if (! Guide.IsVisible)
			{
				try
				{				
					mDeviceSelector = Guide.BeginShowStorageDeviceSelector(mIndex, null, null);
				}
				catch (Exception)
				{
				}
			}
		}
		else if (mDeviceSelector.IsCompleted)
		{
			result         = true;
			mDevice         = Guide.EndShowStorageDeviceSelector(mDeviceSelector);
			// Clearing the handle means a later call would start a new selection.
			mDeviceSelector = null;
		}
		
		return result;
	}

	public bool StorageDeviceSelected()
	{
		return mDevice != null;
	}

	public bool StorageDeviceConnected()
	{
		return mDevice != null && mDevice.IsConnected;
	}

	public bool IsSignedIn()
	{
		return (mPlayer != null);
	}

	public Microsoft.Xna.Framework.PlayerIndex GetIndex()
	{
		return mIndex;
	}

	public String GetPlayerName()
	{
		return (mPlayer != null) ? mPlayer.Gamertag : "PLAYER";
	}

	public AvatarDescription GetAvatarDescription()
	{
		return (CPlatform.IsXbox() && (mPlayer != null)) ? mPlayer.Avatar : AvatarDescription.CreateRandom();
	}

	public void EnableSaving(bool enable)
	{
		mSavingEnabled = enable;
	}

	public bool IsSavingEnabled()
	{
		return mSavingEnabled;
	}

	public bool PurchaseAllowed()
	{
		if (null==mPlayer)
		{
			return false;
		}

		return mPlayer.Privileges.AllowPurchaseContent;
	}

	public bool OnlineAllowed()
	{
		if (null==mPlayer)
		{
			return false;
		}

		return mPlayer.Privileges.AllowOnlineSessions;
	}

	/// <summary>
	/// Returns null instead of throwing. Callers check StorageDeviceConnected first, so mDevice is
	/// not null here.
	/// </summary>
	private StorageContainer SafeOpenContainer()
	{
		StorageContainer result = null;

		try
		{
			result = mDevice.OpenContainer(mTitleName);
		}
		catch (Exception)
		{
		}

		return result;
	}

	private FileStream SafeOpenFile(String path, FileMode mode, FileAccess access)
	{
		FileStream result = null;

		try
		{
			result = File.Open(path, mode, access);
		}
		catch (Exception)
		{
		}

		return result;
	}

	/// <summary>
	/// Returns false when saving is disabled, the device is disconnected, the container or file
	/// cannot be opened, or the data cannot be written. FileMode.Create replaces any earlier file
	/// of that name.
	/// </summary>
	public bool SaveData<T>(String fileName, T data)
	{
		bool result = false;

		if (mSavingEnabled && StorageDeviceConnected())
		{
			StorageContainer container = SafeOpenContainer();

			if (container != null)
			{
				String     path   = Path.Combine(container.Path, fileName);
				FileStream stream = SafeOpenFile(path, FileMode.Create, FileAccess.Write);

				if (stream != null)
				{
					XmlSerializer serializer = new XmlSerializer(typeof(T));

					try
					{
						serializer.Serialize(stream, data);
						result = true;
					}
					catch (Exception)
					{
					}

					// The stream is closed whether or not serialization succeeded, and the
					// container is disposed afterwards.
					stream.Close();
				}

				container.Dispose();
			}
		}

		return result;
	}

	/// <summary>
	/// The ref value is assigned only on successful deserialization, so on any failure the caller
	/// keeps its previous values.
	/// </summary>
	public bool LoadData<T>(String fileName, ref T data)
	{
		bool result = false;

		if (mSavingEnabled && StorageDeviceConnected())
		{
			StorageContainer container = SafeOpenContainer();

			if (container != null)
			{
				String     path   = Path.Combine(container.Path, fileName);
				FileStream stream = SafeOpenFile(path, FileMode.Open, FileAccess.Read);

				if (stream != null)
				{
					XmlSerializer serializer = new XmlSerializer(typeof(T));

					try
					{
						data = (T)serializer.Deserialize(stream);
						result = true;
					}
					catch (Exception)
					{
					}

					stream.Close();
				}

				container.Dispose();
			}
		}

		return result;
	}

	/// <summary>
	/// Needs only a connected device and ignores the saving flag; a missing file is left alone.
	/// </summary>
	public void DeleteFile(String fileName)
	{
		if (StorageDeviceConnected())
		{
			StorageContainer container = SafeOpenContainer();

			if (container != null)
			{
				String path = Path.Combine(container.Path, fileName);

				if (File.Exists(path))
				{
					File.Delete(path);
				}

				container.Dispose();
			}
		}
	}

	public CPlayerProfile.TTrophies GetTrophies() 
	{ 
		return mTrophies; 
	}

	/// <summary>
	/// An unset zero takes the new position; otherwise the smaller one is kept. With current 3 and
	/// pos 2 the result is 2; with current 0 and pos 5 it is 5.
	/// </summary>
	private void UpdatePosIfBetter(ref int current, int pos)
	{
		current = (0==current) ? pos : CMathUtils.Min(current, pos);
	}
	
	/// <summary>
	/// Categories outside the three known ones leave the trophies unchanged.
	/// </summary>
	public void UpdateChampionshipTrophies(int category, int pos)
	{
		switch (category)
		{
			case (int)CGameModeMenu.ECategory.BEGINNER: UpdatePosIfBetter(ref mTrophies.mBeginnerChampPos, pos); break;
			case (int)CGameModeMenu.ECategory.ADVANCED: UpdatePosIfBetter(ref mTrophies.mAdvancedChampPos, pos); break;
			case (int)CGameModeMenu.ECategory.PRO: UpdatePosIfBetter(ref mTrophies.mProChampPos,      pos); break;
			default: break;
		}
	}

	public void UpdateRallyTrophies(int category, int pos)
	{
		switch (category)
		{
			case (int)CGameModeMenu.ECategory.BEGINNER: UpdatePosIfBetter(ref mTrophies.mBeginnerRallyPos, pos); break;
			case (int)CGameModeMenu.ECategory.ADVANCED: UpdatePosIfBetter(ref mTrophies.mAdvancedRallyPos, pos); break;
			case (int)CGameModeMenu.ECategory.PRO: UpdatePosIfBetter(ref mTrophies.mProRallyPos,      pos); break;
			default: break;
		}
	}

	public bool SaveTrophies()
	{
		return SaveData<CPlayerProfile.TTrophies>(mTrophiesFileName, mTrophies);
	}
	
	public void LoadTrophies()
	{
		// The load result is ignored, so a failed load keeps the trophies already in memory.
		LoadData<CPlayerProfile.TTrophies>(mTrophiesFileName, ref mTrophies);
	}

	public void DeleteTrophies()
	{
		DeleteFile(mTrophiesFileName);
	}

	public CPlayerProfile.TPreferences GetPreferences() 
	{ 
		return mPreferences; 
	}

	public void SetPreferences(CPlayerProfile.TPreferences pref) 
	{ 
		mPreferences = pref; 
	}

	public bool  SavePreferences()
	{
		return SaveData<CPlayerProfile.TPreferences>(mPreferencesFileName, mPreferences);
	}
	
	public void  LoadPreferences()
	{
		if (! LoadData<CPlayerProfile.TPreferences>(mPreferencesFileName, ref mPreferences))
		{
			mPreferences.SetDefaults();
		}
	}

	public void DeletePreferences()
	{
		DeleteFile(mPreferencesFileName);
	}

	/// <summary>
	/// Points replace the stored category value rather than adding to it, and the total is then
	/// recomputed.
	/// </summary>
	public void UpdateChampionshipScores(int category, int points)
	{
		switch (category)
		{
			case (int)CGameModeMenu.ECategory.BEGINNER: mScores.mBeginnerChampPoints = points; break;
			case (int)CGameModeMenu.ECategory.ADVANCED: mScores.mAdvancedChampPoints = points; break;
			case (int)CGameModeMenu.ECategory.PRO: mScores.mProChampPoints      = points; break;
			default: break;
		}

		UpdateHiScores();
	}

	public void UpdateRallyScores(int category, int points)
	{
		switch (category)
		{
			case (int)CGameModeMenu.ECategory.BEGINNER: mScores.mBeginnerRallyPoints = points; break;
			case (int)CGameModeMenu.ECategory.ADVANCED: mScores.mAdvancedRallyPoints = points; break;
			case (int)CGameModeMenu.ECategory.PRO: mScores.mProRallyPoints      = points; break;
			default: break;
		}

		UpdateHiScores();
	}

	private void UpdateHiScores()
	{
		// Beginner points are weighted 10, advanced points 20 and pro points 40. Beginner
		// championship 30 plus pro rally 5 gives 300 + 200 = 500.
		mScores.mCurrentScore = mScores.mBeginnerChampPoints * 10 +
								mScores.mBeginnerRallyPoints * 10 +
								mScores.mAdvancedChampPoints * 20 +
								mScores.mAdvancedRallyPoints * 20 +
								mScores.mProChampPoints      * 40 +
								mScores.mProRallyPoints      * 40;
	}

	public long GetCurrentScore()
	{
		return mScores.mCurrentScore;
	}

	public bool SaveScores()
	{
		return SaveData<CPlayerProfile.TScores>(mScoresFileName, mScores);
	}
	
	public void LoadScores()
	{
		LoadData<CPlayerProfile.TScores>(mScoresFileName, ref mScores);
		// The total is not trusted from the file and is rebuilt from the loaded category points.
		UpdateHiScores();
	}

	public void DeleteScores()
	{
		DeleteFile(mScoresFileName);
	}
}
