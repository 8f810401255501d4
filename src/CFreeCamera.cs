/*
 * Provides a free-flying camera in the main scene, driven by gamepad on Xbox and by keyboard and
 * mouse elsewhere. The constructor creates the camera and registers every input callback under the
 * CAMERA action group, and Release destroys the camera and clears that group. Update rescales the
 * move distance and rotation speed from the frame time, and the callbacks read those values, so
 * each step is proportional to elapsed time. Except for mouse rotation, every callback acts only
 * while this camera is the main scene's first camera.
 */
using Framework;
using Framework.Input;
using Framework.Network;
using Framework.Gfx;
using Framework.Logic;
using Framework.Gui;
using Framework.Subsystems;
using Framework.Geom;
using Framework.Agents;
using Framework.Behaviors;
using Framework.Sound;
using Framework.Text;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Media;

public class CFreeCamera : CEntity
{
  /// <summary>
  /// Camera owned by this entity, created in the constructor and destroyed by Release.
  /// </summary>
  private CCamera mCamera;
  /// <summary>
  /// Distance per callback; it is 0.1 until the first Update replaces it with seconds × 30, for
  /// example 0.5 units at 1/60 s.
  /// </summary>
  private float   mMoveDist;
  /// <summary>
  /// Rotation multiplier; it is 1.0 until Update sets it to seconds × 40, about 0.67 at 1/60 s.
  /// </summary>
  private float   mRotSpeed;

  public CFreeCamera (int entityId, int cameraId, TVector3 pos, CReader reader)
    : base (entityId)
  {
    // Perspective camera with near plane 0.5, far plane 3000 and 45 as its angle argument.
    mCamera = CEngine.GetScene ((int)ESceneId.MAIN).CreateCamera (cameraId, CCamera.EMode.PERSPECTIVE, 0.5f, 3000.0f, 45);
    mCamera.SetPosition (pos);

    // Register input callbacks
    if (CPlatform.IsXbox ())
    {
      // Gamepad bindings are RELATIVE and are scaled by the stick or trigger value inside each
      // callback; all four right-stick directions share OnRotateAction.
      reader.RegisterGamePadAction (TAction.EGroup.CAMERA, TAction.EDescriptor.RELATIVE, Buttons.LeftThumbstickUp, OnForwardAction);
      reader.RegisterGamePadAction (TAction.EGroup.CAMERA, TAction.EDescriptor.RELATIVE, Buttons.LeftThumbstickDown, OnBackwardAction);
      reader.RegisterGamePadAction (TAction.EGroup.CAMERA, TAction.EDescriptor.RELATIVE, Buttons.LeftThumbstickLeft, OnStrafeLeftAction);
      reader.RegisterGamePadAction (TAction.EGroup.CAMERA, TAction.EDescriptor.RELATIVE, Buttons.LeftThumbstickRight, OnStrafeRightAction);
      reader.RegisterGamePadAction (TAction.EGroup.CAMERA, TAction.EDescriptor.RELATIVE, Buttons.RightTrigger, OnMoveUpAction);
      reader.RegisterGamePadAction (TAction.EGroup.CAMERA, TAction.EDescriptor.RELATIVE, Buttons.LeftTrigger, OnMoveDownAction);
      reader.RegisterGamePadAction (TAction.EGroup.CAMERA, TAction.EDescriptor.RELATIVE, Buttons.RightThumbstickUp, OnRotateAction);
      reader.RegisterGamePadAction (TAction.EGroup.CAMERA, TAction.EDescriptor.RELATIVE, Buttons.RightThumbstickDown, OnRotateAction);
      reader.RegisterGamePadAction (TAction.EGroup.CAMERA, TAction.EDescriptor.RELATIVE, Buttons.RightThumbstickLeft, OnRotateAction);
      reader.RegisterGamePadAction (TAction.EGroup.CAMERA, TAction.EDescriptor.RELATIVE, Buttons.RightThumbstickRight, OnRotateAction);
    }
    else
    {
      // Keyboard bindings are HOLD actions that move a fixed mMoveDist per call; mouse rotation is
      // bound to the left button as an ANALOG action.
      reader.RegisterKeyboardAction (TAction.EGroup.CAMERA, TAction.EDescriptor.HOLD, Keys.W, OnForwardAction);
      reader.RegisterKeyboardAction (TAction.EGroup.CAMERA, TAction.EDescriptor.HOLD, Keys.S, OnBackwardAction);
      reader.RegisterKeyboardAction (TAction.EGroup.CAMERA, TAction.EDescriptor.HOLD, Keys.A, OnStrafeLeftAction);
      reader.RegisterKeyboardAction (TAction.EGroup.CAMERA, TAction.EDescriptor.HOLD, Keys.D, OnStrafeRightAction);
      reader.RegisterKeyboardAction (TAction.EGroup.CAMERA, TAction.EDescriptor.HOLD, Keys.E, OnMoveUpAction);
      reader.RegisterKeyboardAction (TAction.EGroup.CAMERA, TAction.EDescriptor.HOLD, Keys.Q, OnMoveDownAction);
      reader.RegisterMouseAction (TAction.EGroup.CAMERA, TAction.EDescriptor.ANALOG, EMouseButton.Left, OnRotateAction);
    }

    // Initialize
    mMoveDist = 0.1f;
    mRotSpeed = 1.0f;
  }

  public void Release (CReader reader)
  {
    // Teardown runs only while a camera is held, and the CAMERA group is cleared together with it
    // so the callbacks registered in the constructor go with the camera.
    if (mCamera != null)
    {
      CEngine.GetScene ((int)ESceneId.MAIN).DestroyCamera (ref mCamera);
      reader.ClearGroup (TAction.EGroup.CAMERA);
    }
  }

  public override void Update (TTime elapsed)
  {
    base.Update (elapsed);

    // Scaling by frame time keeps speed independent of frame rate: at 0.033 s a step is 1.0 unit,
    // at 1/60 s it is 0.5.
    mMoveDist = elapsed.ToFloatSeconds () * 30.0f;
    mRotSpeed = elapsed.ToFloatSeconds () * 40.0f;
  }

  private void OnForwardAction (TAction action)
  {
    // Acts only when this camera is the main scene's first camera, so input is ignored while
    // another camera leads.
    if (CEngine.GetScene ((int)ESceneId.MAIN).GetFirstCameraId () == mCamera.GetId())
    {
      // Keyboard moves a fixed step; the gamepad scales the step by the stick's Y value, for
      // example 0.5 × 0.4 = 0.2 units.
      if (action.mDevice == EDevice.KEYBOARD)
        mCamera.MoveForward (mMoveDist);
      else
        mCamera.MoveForward (mMoveDist * action.mAnalogY);
    }
  }

  private void OnBackwardAction (TAction action)
  {
    if (CEngine.GetScene ((int)ESceneId.MAIN).GetFirstCameraId () == mCamera.GetId())
    {
      // Keyboard negates the step; the gamepad step takes its direction from the sign of mAnalogY.
      if (action.mDevice == EDevice.KEYBOARD)
        mCamera.MoveForward (-mMoveDist);
      else
        mCamera.MoveForward (mMoveDist * action.mAnalogY);
    }
  }

  private void OnStrafeLeftAction (TAction action)
  {
    if (CEngine.GetScene ((int)ESceneId.MAIN).GetFirstCameraId () == mCamera.GetId())
    {
      // Keyboard strafes by a negated step; the gamepad step takes its direction from mAnalogX.
      if (action.mDevice == EDevice.KEYBOARD)
        mCamera.Strafe (-mMoveDist);
      else
        mCamera.Strafe (mMoveDist * action.mAnalogX);
    }
  }

  private void OnStrafeRightAction (TAction action)
  {
    if (CEngine.GetScene ((int)ESceneId.MAIN).GetFirstCameraId () == mCamera.GetId())
    {
      if (action.mDevice == EDevice.KEYBOARD)
        mCamera.Strafe (mMoveDist);
      else
        mCamera.Strafe (mMoveDist * action.mAnalogX);
    }
  }

  private void OnMoveUpAction (TAction action)
  {
    if (CEngine.GetScene ((int)ESceneId.MAIN).GetFirstCameraId () == mCamera.GetId())
    {
      // Keyboard rises by a fixed step; the trigger scales it by mAnalogX.
      if (action.mDevice == EDevice.KEYBOARD)
        mCamera.MoveUp (mMoveDist);
      else
        mCamera.MoveUp (mMoveDist * action.mAnalogX);
    }
  }

  private void OnMoveDownAction (TAction action)
  {
    if (CEngine.GetScene ((int)ESceneId.MAIN).GetFirstCameraId () == mCamera.GetId())
    {
      // Both branches negate the step; the trigger scales it by mAnalogX.
      if (action.mDevice == EDevice.KEYBOARD)
        mCamera.MoveUp (-mMoveDist);
      else
        mCamera.MoveUp (-mMoveDist * action.mAnalogX);
    }
  }

  private void OnRotateAction (TAction action)
  {
    // Mouse rotation skips the first-camera check and uses the mouse delta, X scaled by -0.15 and
    // Y by 0.1, times mRotSpeed: a mouse X delta of 10 at 1/60 s gives 10 × -0.15 × 0.667 ≈ -1.0.
    // Gamepad rotation negates both stick axes and scales them by mRotSpeed.
    if (action.mDevice == EDevice.MOUSE)
      mCamera.IncRotation (new TAngle3 (action.mMouseMoveX * -0.15f * mRotSpeed, action.mMouseMoveY * 0.1f * mRotSpeed,
                                        0, true));
    else if (CEngine.GetScene ((int)ESceneId.MAIN).GetFirstCameraId () == mCamera.GetId())
      mCamera.IncRotation (new TAngle3 (action.mAnalogX * -mRotSpeed, action.mAnalogY * -mRotSpeed, 0, true));
  }
}
