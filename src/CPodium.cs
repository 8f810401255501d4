/*
 * Builds the post-race podium scene. The constructor makes the given intro camera the scene's
 * first camera, resets it about a point 1.5 units above the centre, places the podium model, hides
 * every driver's car and puts the first three drivers' avatars on the podium with their own
 * animations. Update advances the camera and avatar animations and returns true while the camera's
 * completed fraction is below 0.4.
 */
using Framework;
using Framework.Gfx;
using Framework.Gui;
using Microsoft.Xna.Framework.GamerServices;


public class CPodium
{
    CArray<CAvatarModel> mAvatars;

    TVector3 mCenter;
    CIntroCamera mCamera;


    public CPodium(CArray<CDriver> drivers, TVector3 center, CScene scene, CIntroCamera cam )
    {
        mAvatars = new CArray<CAvatarModel>();
        mCenter = center;
        mCamera = cam;

        scene.SetFirstCameraId(cam.GetId());
        scene.SetSecondCameraId( -1 );

        cam.Reset(center + new TVector3( 0.0f, 1.5f, 0.0f ), 50, 4.0f, 0.4f, 100.0f);

        CModel podium = scene.CreateModel("tracks\\stadium\\podium" );
        podium.SetPosition(mCenter);
        podium.SetRotation(new TAngle3( 90.0f, 0.0f, 0.0f, true));

        // The drivers' order decides places: indices 0, 1 and 2 get the podium spots, and a driver
        // whose car gives no avatar leaves that spot empty.
        for ( int i = 0; i < drivers.Size(); ++i )
        {
            CCar car = drivers.Get( i ).GetCar();

            car.HideUnderground();

            if ( i < 3 )
            {
                // Put avatars on the podium for the first three drivers.
                CAvatarModel avatar = car.DetachAvatar();

                if ( avatar != null )
                {
                    PlaceAvatarInPodium(avatar, i);
                }
            }
        }
    }


    public bool Update(TTime elapsed)
    {
        mCamera.Update(elapsed);

        for( int i=0; i<mAvatars.Size(); i++ )
        {
            mAvatars.Get(i).UpdateAnimation(elapsed, true );
        }

        return mCamera.GetPercentCompleted() < 0.4f;
    }
    
    void PlaceAvatarInPodium(CAvatarModel avatar, int index)
    {
        // note the order here - the camera looks out from the podium for the 3 ranking positions;
        // real order is as follows: 0(top), 1 (left), 2 (right) -- _not_ 0 (left), 1 (middle), 2 (right) as expected
        TVector3[] offset = { new TVector3(0.0f, 1.0f, 0.0f), new TVector3( -1.2f, 0.7f, 0.0f), new TVector3( 1.2f, 0.4f, 0.0f ) };
        // Indexed by place like offset: 0 celebrates, 1 waves, 2 claps; the constructor passes
        // only 0 to 2.
        AvatarAnimationPreset[] animations = { AvatarAnimationPreset.Celebrate, AvatarAnimationPreset.Wave, AvatarAnimationPreset.Clap };

        avatar.SetPosition(offset[ index ] + mCenter);
        avatar.SetRotation(new TAngle3(180.0f, 0.0f, 0.0f, true));

        avatar.RemoveCustomAnimation();
        avatar.ClearAnimationCache();


        avatar.PlayDefaultAnimation( animations[ index ] );


        // Kept so that Update advances its animation every frame.
        mAvatars.Add(avatar);
    }

}
