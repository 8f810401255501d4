/*
 * Drives start-up through a stage machine advanced in OnUpdate. On Xbox it waits for Start on any
 * gamepad; otherwise it waits for any signed-in gamer, and either way it then selects a profile.
 * It then waits for storage-device selection and either loads preferences, scores and trophies or
 * falls back to defaults through dialogs whose callbacks move the stage on. The DONE stage waits
 * for the car database preload begun in OnOpen, then opens the main menu and starts menu music.
 * Both blinking labels share one timer, mTime.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using System;
using System.Xml.Serialization;
using Framework;
using Framework.Audio;
using Framework.Gfx;
using Framework.Gui;
using Framework.Input;
using Framework.Online;
using CEngine = Framework.Gfx.CEngine;

public class CStartWindow : CWindow
{
	private TTime mTime;
	/// <summary>
	/// Written by OnUpdate and by the dialog callbacks. NO_DEVICE_DIALOG is left only through a
	/// callback.
	/// </summary>
	private EInitializationStage mStage;

	public CStartWindow(String name, Rectangle rect, int renderOrder) :
		base(name, rect, CEngine.GetScene((int)ESceneId.MAIN), renderOrder, true)
	{
		mStage = CPlatform.IsXbox() ? EInitializationStage.WAITING_START_BUTTON : EInitializationStage.WAITING_AUTO_SIGNIN;
	}

	public static CWindow Create(String name, Rectangle rect, int renderOrder)
	{
		return new CStartWindow(name, rect, renderOrder);
	}

	protected override void OnOpen()
	{
		// Repeats the constructor's choice so that reopening the window restarts from the first
		// stage.
		mStage = CPlatform.IsXbox() ? EInitializationStage.WAITING_START_BUTTON : EInitializationStage.WAITING_AUTO_SIGNIN;
		// Clearing the timer starts the blink at alpha 0.5 * (sin 0 + 1) = 0.5.
		mTime.Clear();

		HideChild("PressStart", CPlatform.IsPC());

		// Alpha 0 keeps both labels invisible until BlinkText first runs for them.
		ResetText("PressStart");
		ResetText("Loading");

		// The preload runs alongside sign-in; the DONE stage polls PreLoadComplete before leaving.
		CDatabaseManager.GetCarDB().BeginPreLoad();
	}

	protected override void OnClose()
	{
	}

	protected override void OnUpdate(TTime elapsed)
	{
		switch (mStage)
		{
			case EInitializationStage.WAITING_START_BUTTON:
				BlinkText("PressStart", elapsed);

				if (CReader.First().CheckStartPressedOnAnyGamePad())
				{
					CProfileManager.Global().SelectProfile(CReader.First().GetCurrentPlayerIndex());

					// Restarts the timer so the Loading label's blink begins fresh.
					mTime.Clear();
					HideChild("PressStart", true);
					mStage = EInitializationStage.WAITING_PROFILE_INITIALIZATION;
				}
				break;

			case EInitializationStage.WAITING_AUTO_SIGNIN:
				if (Gamer.SignedInGamers.Count > 0)
				{
					CProfileManager.Global().SelectProfile(PlayerIndex.One);

					mTime.Clear();
					mStage = EInitializationStage.WAITING_PROFILE_INITIALIZATION;
				}
				break;

			case EInitializationStage.WAITING_PROFILE_INITIALIZATION:
				// With no profile, the not-signed-in dialog opens, default preferences apply, and
				// the stage jumps to DONE without waiting on that dialog.
				if (CProfileManager.Global().CanGetProfile())
				{
					BlinkText("Loading", elapsed);

					// Until storage selection completes, the stage is unchanged and this check
					// repeats every frame.
					if (CProfileManager.Global().GetProfile().StorageDeviceSelectionCompleted())
					{
						if (CProfileManager.Global().GetProfile().StorageDeviceSelected())
						{
							if (CProfileManager.Global().GetProfile().StorageDeviceConnected())
							{					
								// Load these once so that other classes don't have to know about CProfileManager
								CProfileManager.Global().GetProfile().LoadPreferences();
								CProfileManager.Global().GetProfile().LoadScores();
								CProfileManager.Global().GetProfile().LoadTrophies();
								
								// Runs after LoadPreferences so the just-loaded values are
								// applied.
								COptionsMenu.ApplyProfilePreferences();

								mStage = EInitializationStage.DONE;
							}
							else
							{
								// Device was available and selected, but it was disconnected.
								CWindowManager.SetAcceptCallback("DeviceDisconnectedDialog", OnDeviceDisconnectedResult);
								CWindowManager.OpenWindow("DeviceDisconnectedDialog");
								// Saving is turned off for the session; DONE is reached only when
								// the dialog's accept callback fires.
								CProfileManager.Global().GetProfile().EnableSaving(false);
								COptionsMenu.ApplyDefaultPreferences();
								
								mStage = EInitializationStage.NO_DEVICE_DIALOG;
							}
						}
						else							
						{
							// Device wasn't available or selected
							CWindowManager.SetDialogCallback("ProceedWithoutSavingDialog", OnProceedWithoutSavingResult);
							CWindowManager.OpenWindow("ProceedWithoutSavingDialog");
							COptionsMenu.ApplyDefaultPreferences();
							
							mStage = EInitializationStage.NO_DEVICE_DIALOG;
						}
					}
				}
				else
				{
					CWindowManager.OpenWindow("ProfileNotSignedInDialog");
					COptionsMenu.ApplyDefaultPreferences();	
					
					mStage = EInitializationStage.DONE;
				}
				break;

			case EInitializationStage.NO_DEVICE_DIALOG:
				// Waits here, still blinking, until a dialog callback changes mStage.
				BlinkText("Loading", elapsed);
				break;

			case EInitializationStage.DONE:
				BlinkText("Loading", elapsed);

				// The main menu opens only once the car database preload has finished.
				if (CDatabaseManager.GetCarDB().PreLoadComplete())
				{
					CloseThis();
					CWindowManager.OpenWindow("MainMenu");
					CMusicPlayer.Global().Play((int)EMusic.MENU, true);
				}
				break;
		}
	}

	private void BlinkText(String labelName, TTime elapsed)
	{
		CLabel label = GetChild(labelName) as CLabel;

		if (label != null)
		{
			// Time advances only while the label exists, and both labels share this one timer.
			mTime += elapsed;

			TColor color = label.GetColor();
			// Alpha = 0.5 * (sin(6t) + 1) stays within 0..1 with a period of about 1.05 s. For
			// example, t = 0 gives 0.5, and t ≈ 0.26 s gives about 1.
			color.SetAlpha(0.5f * (CMathUtils.Sin(mTime.ToFloatSeconds() * 6f) + 1f));
			label.ChangeColor(color);
		}
	}

	private void ResetText(String labelName)
	{
		CLabel label = GetChild(labelName) as CLabel;

		if (label != null)
		{
			TColor color = label.GetColor();
			color.SetAlpha(0f);
			label.ChangeColor(color);
		}
	}

	private void OnProceedWithoutSavingResult(CDialog.EResult res)
	{
		if (res == CDialog.EResult.ACCEPTED)
		{
			if (CProfileManager.Global().CanGetProfile())
			{
				CProfileManager.Global().GetProfile().EnableSaving(false);
			}

			mStage = EInitializationStage.DONE;
		}
		else
		{
			// A decline re-checks storage on the next update, which reopens this dialog if no
			// device is selected yet.
			mStage = EInitializationStage.WAITING_PROFILE_INITIALIZATION;
		}
	}

	private void OnDeviceDisconnectedResult()
	{
		// Just let the player proceed the current session
		mStage = EInitializationStage.DONE;
	}

	private enum EInitializationStage
	{
		WAITING_START_BUTTON,
		WAITING_AUTO_SIGNIN,
		WAITING_PROFILE_INITIALIZATION,
		NO_DEVICE_DIALOG,
		DONE
	}
}
