using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Framework;
using Framework.Gfx;
using Framework.Audio;

/**
 * The CrowdManager class creates the crowd around the stadium, and updates it periodically
 */
public class CCrowdManager
{
	/**
	 * The crowd is composed of billboard batches.
	 */
	private CArray<CBillboardBatch> mBatches;
	/**
	 * Each billboard needs an avatar, animated, to fill it with images.
	 */
	private CArray<CAvatarModel> mAvatars;
	/**
	 * Each avatar is a child of this scene
	 */
	private CScene mScene;
	/**
	 * The crowd makes some noise
	 */
	private CSource mSound;
	/**
	 * The crowd volume depends on the listener distance to this point.
	 */
	private TVector3 mStadiumCenter;
	/**
	 * Volume reached when the listener is far from the stadium center
	 */
	private float mMaxVolume;

	/**
	 * The offset moves the billboards.
	 */
	public CCrowdManager(TVector3 offset, CScene scene)
	{
		CCrowdDatabase db = CDatabaseManager.GetCrowdDB();

		mBatches = new CArray<CBillboardBatch>();

		// One billboard batch per stand, all moved by the same offset.
		mBatches.Add(db.CreateBillboards("grada_n", scene, offset));
		mBatches.Add(db.CreateBillboards("grada_s", scene, offset));
		mBatches.Add(db.CreateBillboards("grada_e", scene, offset));
		mBatches.Add(db.CreateBillboards("grada_o", scene, offset));

		// Create the scene consisting of all the avatars
		mScene = Framework.Gfx.CEngine.GetScene((int)ESceneId.CROWD);
		mScene.Enable(true);

		CCamera camera = mScene.CreateCamera((int)ECameraId.CROWD, CCamera.EMode.PERSPECTIVE, 1, 100, 10);
		camera.ScaleAspectRatio(4);

		/*
		 * Create a different avatar for each billboard. Not enough memory on Xbox 
		 * to create a different avatar for each spectator though :-(
		 */
		mAvatars = new CArray<CAvatarModel>();

		// The frame count of this record sets how many avatars are made, one per texture frame.
		CCrowdDatabase.TRecord record = db.GetRecord("grada_n1");

		float columnWidth = 1.50f;
		float yPos        = -0.84f;
		float zPos        = 10.0f;
		int   frames      = record.mParams.mTextureFrames;
		AvatarAnimationPreset[] presets = 
			{ 
				AvatarAnimationPreset.Clap,   AvatarAnimationPreset.Stand0, AvatarAnimationPreset.Stand1, 
				AvatarAnimationPreset.Clap,   AvatarAnimationPreset.Stand2, AvatarAnimationPreset.Stand3, 
				AvatarAnimationPreset.Clap,   AvatarAnimationPreset.Stand4		
			};

		for (int i=0; i<frames; ++i)
		{
			CAvatarModel model = mScene.CreateAvatarModel(AvatarDescription.CreateRandom());
			// Centres the row on x = 0. Example: 4 frames of width 1.5 give x = -2.25, -0.75,
			// 0.75, 2.25.
			float xPos = i * columnWidth - (columnWidth*frames/2 - columnWidth*0.5f);
			model.SetPosition(xPos, yPos, zPos);
			// The eight presets repeat when there are more frames than presets.
			model.PlayDefaultAnimation(presets[i%presets.Length]);
			model.SetAnimationTime(new TTime(i*120)); // Avoid clapping at the same time

			mAvatars.Add(model);
		}

		mSound = Framework.Audio.CEngine.CreateSoundSource("crowd", 0);

		mStadiumCenter = offset;
		mMaxVolume     = 1;
	}

	public void Release()
	{
		if (mSound != null)
		{
			Framework.Audio.CEngine.DestroySoundSource(ref mSound);
		}

		// Scene 1 comes from the engine, so it is cleared and disabled rather than dropped.
		mScene.Clear();
		mScene.Enable(false);
	}

	public void PlaySound()
	{
		if (mSound != null)
		{
			// The louder the music, the quieter the far crowd. Example: music volume 0.3 gives a
			// maximum of 0.7.
			mMaxVolume = 1 - CMusicPlayer.Global().GetVolume();
			UpdateSoundVolume();
			mSound.Play();
		}
	}

	/**
	 * Updates the crowd textures, the avatar animations and the crowd volume.
	 */
	public void Update(TTime elapsed)
	{
		AssignTextures();
		AnimateAvatars(elapsed);
		UpdateSoundVolume();
	}

	private void AssignTextures()
	{
		// Assign the actual screen we are in on construction to the crowd batches
		int batchCount = mBatches.Size();

		for (int b=0; b<batchCount; ++b)
		{
			mBatches.Get(b).SetTextureFromRenderTarget(mScene);
		}
	}

	private void AnimateAvatars(TTime elapsed)
	{
		int avatarCount = mAvatars.Size();

		for (int a=0; a<avatarCount; ++a)
		{
			mAvatars.Get(a).UpdateAnimation(elapsed, true);
		}
	}

	private void UpdateSoundVolume()
	{
		if (mSound != null)
		{
			TVector3 pos      = Framework.Audio.CEngine.GetListenerPosition(0);
			float    dist     = (pos-mStadiumCenter).Length();
			// The distance is scaled over 200 units: 0 at the centre, and 1 at 200 or beyond. The
			// volume runs from 0.2 at the centre up to mMaxVolume far away. Example: at 100 units
			// with a maximum of 1, the volume is 0.6.
			float    distNorm = CMathUtils.Clamp(dist/200f, 0,1);

			mSound.SetVolume(CMathUtils.Lerp(0.2f, mMaxVolume, distNorm));
		}
	}
}
