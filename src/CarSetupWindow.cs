/*
 * CPlayerProperties holds the last car setup received for a player from session messages, plus
 * whether that player is in the lobby. CCarSetupWindow lets a local player pick a car, colour and
 * flag with spinners. Each change updates the preview child and, while connected, broadcasts a
 * CCarSetupMessage built from the "CarSetupWindow" preview. Static getters read selections by
 * window name, with fallbacks when the preview is absent. SetAvailableCars must run before the
 * window opens, because OnOpen sizes the car spinner from that list.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Framework;
using Framework.Gfx;
using Framework.Gui;
using Framework.Input;
using Framework.Online;

public class CPlayerProperties : IMessageReceiver
{
	private String mCarName;
	private TColor mColor;
	private String mFlag;
	private AvatarDescription mAvatarDesc;
	/// <summary>
	/// True from construction and again after PLAYER_LEFT_RACE; only OnStartRace sets it false.
	/// </summary>
	private bool mInLobby;

	public CPlayerProperties()
	{
		mInLobby = true;
	}

	public void OnMessage(CMessage msg, CPlayer player)
	{
		switch (msg.GetCode())
		{
			// CAR_SETUP carries the car setup; PLAYER_LEFT_RACE puts the player back in the lobby.
			case (int)EMessage.CAR_SETUP:
				OnCarSetupMsg(msg as CCarSetupMessage);
				break;

			case (int)EMessage.PLAYER_LEFT_RACE:
				mInLobby = true;
				break;
		}
	}

	private void OnCarSetupMsg(CCarSetupMessage msg)
	{
		// A CAR_SETUP message that is not a CCarSetupMessage is ignored and the previous values
		// are kept.
		if (msg != null)
		{
			mCarName = msg.GetCarName();
			mColor = msg.GetColor();
			mFlag = msg.GetFlag();
			mAvatarDesc = msg.GetAvatarDescription();
		}
	}

	public String GetCarName()
	{
		return mCarName;
	}

	public TColor GetColor()
	{
		return mColor;
	}
	
	public String GetFlag()
	{
		return mFlag;
	}

	public AvatarDescription GetAvatarDescription()
	{
		return mAvatarDesc;
	}

	public bool IsInLobby()
	{
		return mInLobby;
	}

	public void OnStartRace()
	{
		mInLobby = false;
	}
}

public class CCarSetupWindow : CWindow
{
	/// <summary>
	/// Spinner indexes map into this list; it stays null until SetAvailableCars assigns it.
	/// </summary>
	private CArray<String> mAvailableCars;
	private bool mPrimaryPlayer;

	public CCarSetupWindow(String name, Rectangle rect, int renderOrder) :
		base(name, rect, CEngine.GetScene((int)ESceneId.MAIN), renderOrder, true)
	{
		mAvailableCars = null;

		// Only a window named exactly "CarSetupWindow" is primary; any other name creates a
		// secondary window.
		mPrimaryPlayer = (name.CompareTo("CarSetupWindow") == 0);
	}

	public static CWindow Create(String name, Rectangle rect, int renderOrder)
	{
		return new CCarSetupWindow(name, rect, renderOrder);
	}

	protected override void OnOpen()
	{
		// On Xbox a secondary window moves menu input from the first reader to the second; OnClose
		// reverses this.
		if (!mPrimaryPlayer && CPlatform.IsXbox())
		{
			CReader.First().EnableGroup(TAction.EGroup.MENU, false);
			CReader.Second().EnableGroup(TAction.EGroup.MENU, true);
		}

		// The local player counts as not ready while the window is open; OnClose reports ready
		// again.
		CSession.Global().NotifyLocalPlayerReady(false);

		SetAcceptCallback("Done", OnDone);

		CSpinner spinner = GetSpinner("ChangeCar", "ChangeCarSpinner");
		if (spinner != null)
		{
			spinner.SetChangeValueCallback(OnCarSelection);
			// For example, 3 cars give spinner values 0..2. A null list throws here.
			spinner.SetMaxValue(mAvailableCars.Size() - 1);
		}

		spinner = GetSpinner("ChangeColor", "ChangeColorSpinner");
		if (spinner != null)
		{
			spinner.SetChangeValueCallback(OnColorSelection);
		}

		spinner = GetSpinner("ChangeFlag", "ChangeFlagSpinner");
		if (spinner != null)
		{
			spinner.SetChangeValueCallback(OnFlagSelection);
		}
		
	}

	protected override void OnClose()
	{
		if (!mPrimaryPlayer && CPlatform.IsXbox())
		{
			CReader.First().EnableGroup(TAction.EGroup.MENU, true);
			CReader.Second().EnableGroup(TAction.EGroup.MENU, false);
		}

		CSession.Global().NotifyLocalPlayerReady(true);
	}

	protected override void OnUpdate(TTime elapsed)
	{
	}

	public override void OnCancel()
	{
		base.OnCancel();
	}

	private void OnDone()
	{
		CloseThis();
	}

	private void OnCarSelection(int value)
	{
		// Rejects out-of-range values, so no preview change or message happens for them.
		if (mAvailableCars != null && value >= 0 && value < mAvailableCars.Size())
		{
			CCarPreviewWindow preview = GetChild("CarPreviewWindow") as CCarPreviewWindow;
			if (preview != null)
			{
				preview.SetCar(mAvailableCars.Get(value));
			}

			// The message is always built from the "CarSetupWindow" selections, even when this
			// window is a secondary one.
			SendCarSetupMsg();
		}
	}

	private void OnColorSelection(int value)
	{
		CCarPreviewWindow preview = GetChild("CarPreviewWindow") as CCarPreviewWindow;
		if (preview != null)
		{
			preview.SetColor(value);
		}

		SendCarSetupMsg();
	}

	private void OnFlagSelection(int value)
	{
		CCarPreviewWindow preview = GetChild("CarPreviewWindow") as CCarPreviewWindow;
		if (preview != null)
		{
			preview.SetFlagTexture(value);
		}

		SendCarSetupMsg();
	}

	public static void SetAvailableCars(String windowName, CArray<String> cars)
	{
		CCarSetupWindow window = CWindowManager.GetWindow(windowName) as CCarSetupWindow;
		if (window != null)
		{
			window.mAvailableCars = cars;
		}
	}

	public static String GetSelectedCar(String windowName)
	{
		// Fallback values returned when the named window has no preview child.
		String result = "00";

		CCarPreviewWindow preview = CWindowManager.GetChildWindow(windowName, "CarPreviewWindow") as CCarPreviewWindow;
		if (preview != null)
		{
			result = preview.GetCar();
		}

		return result;
	}

	public static TColor GetSelectedColor(String windowName)
	{
		TColor result = new TColor(1f);

		CCarPreviewWindow preview = CWindowManager.GetChildWindow(windowName, "CarPreviewWindow") as CCarPreviewWindow;
		if (preview != null)
		{
			result = preview.GetColor();
		}

		return result;
	}
	
	public static String GetSelectedFlag(String windowName)
	{
		String result = "";

		CCarPreviewWindow preview = CWindowManager.GetChildWindow(windowName, "CarPreviewWindow") as CCarPreviewWindow;
		if (preview != null)
		{
			result = preview.GetFlagTexture();
		}

		return result;
	}

	public static bool GetAutobrakes(String windowName)
	{
		bool result = false;

		CCarSetupWindow window = CWindowManager.GetWindow(windowName) as CCarSetupWindow;
		if (window != null)
		{
			CSpinner spinner = window.GetSpinner("Autobrakes", "AutobrakesSpinner");
			// Autobrakes count as on when the spinner value is 0; a missing window or spinner
			// gives false.
			result = spinner != null ? spinner.GetValue() == 0 : false;
		}

		return result;
	}

	public static void SendCarSetupMsg()
	{
		// Pro-actively send a car setup message so that others can see what we've just selected
		if (CSession.Global().IsConnected())
		{
			CCarSetupMessage msg = new CCarSetupMessage(
				GetSelectedCar("CarSetupWindow"),
				GetSelectedColor("CarSetupWindow"),
				GetSelectedFlag("CarSetupWindow"),
				CProfileManager.Global().CanGetProfile() ? CProfileManager.Global().GetProfile().GetAvatarDescription() : AvatarDescription.CreateRandom());
			CSession.Global().SendMessage(msg);
		}
	}

	public override void OnRightStickMoveLeft(float amount)
	{
		CCarPreviewWindow preview = GetChild("CarPreviewWindow") as CCarPreviewWindow;
		if (preview != null)
		{
			preview.RotateCar(amount);
		}
	}

	/// <summary>
	/// Identical to the left-stick handler; RotateCar receives the amount unchanged.
	/// </summary>
	public override void OnRightStickMoveRight(float amount)
	{
		CCarPreviewWindow preview = GetChild("CarPreviewWindow") as CCarPreviewWindow;
		if (preview != null)
		{
			preview.RotateCar(amount);
		}
	}
}
