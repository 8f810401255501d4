/*
 * Lists network sessions found by a search, eight per page, and lets the player join one, create
 * one or refresh the list. OnOpen starts a search and shows a placeholder; OnUpdate polls until
 * the search completes, then fills the lines, resets focus and shows the buttons. While idle it
 * counts update calls and searches again after 900 of them, and any navigation or button press
 * resets that count. Joining or creating a session closes this window and opens the lobby and car
 * setup windows.
 */
using Framework;
using Framework.Gui;
using Framework.Input;
using Framework.Gfx;
using Framework.Audio;
using Framework.Online;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using CEngine = Framework.Gfx.CEngine;

//
//	CSessionsWindow
//
public class CSessionsWindow : CWindow
{
	private const int mLinesPerPage = 8;
	
	private int mCurrentPage;
	private int mNumPages;
	private bool mSearching;
	private int mInactiveCounter;
	/// <summary>
	/// Static, so the Live or local choice made through SetLiveSession persists across openings; it
	/// defaults to true.
	/// </summary>
	private static bool mLiveSession = true;

	public CSessionsWindow(string name, Rectangle rect, int renderOrder) : base(name, rect, CEngine.GetScene((int)ESceneId.MAIN), renderOrder, true)  {
	}
	
	public static CWindow Create(string name, Rectangle rect, int renderOrder) {
		return new CSessionsWindow(name, rect, renderOrder);
	}
	
	public static void SetLiveSession(bool live) {
		mLiveSession = live;
	}

	public static bool IsLiveSession() {
		return mLiveSession;
	}

	protected override void OnOpen()
	{
		SetAcceptCallback("Line0", new Callback(OnJoinSession0));
		SetAcceptCallback("Line1", new Callback(OnJoinSession1));
		SetAcceptCallback("Line2", new Callback(OnJoinSession2));
		SetAcceptCallback("Line3", new Callback(OnJoinSession3));
		SetAcceptCallback("Line4", new Callback(OnJoinSession4));
		SetAcceptCallback("Line5", new Callback(OnJoinSession5));
		SetAcceptCallback("Line6", new Callback(OnJoinSession6));
		SetAcceptCallback("Line7", new Callback(OnJoinSession7));

		CSession.Global().BeginSessionSearch(mLiveSession);
		mInactiveCounter = 0;
		mCurrentPage = 0;
		mSearching = true;
		FillSessionsList(false);
	}
	
	protected override void OnClose() {
		mInactiveCounter = 0;
	}

	protected override void OnUpdate(TTime elapsed) 
	{
		if (mSearching) {
			if (CSession.Global().SessionSearchCompleted()) {
				mSearching = false;
				FillSessionsList(true);
				ResetFocus();
				ShowButtons(true);
			}
		}
		else {
			// Counts update calls, not elapsed time.
			++mInactiveCounter;

			if (mInactiveCounter > 900) {
				mInactiveCounter = 0;
				RefreshList();
			}
		}
	}
	
	public override void OnAccept() {
		base.OnAccept();
	}
	
	public override void OnCancel() {
		base.OnCancel();
		CWindowManager.OpenWindow("GameModeMenu");
	}

	public override void OnSelectUp() {
		base.OnSelectUp();
		mInactiveCounter = 0;
	}

	public override void OnSelectDown() {
		base.OnSelectDown();
		mInactiveCounter = 0;
	}

	public override void OnButtonPressed(TAction action) {
		mInactiveCounter = 0;

		// Xbox uses the pad's X, Y and shoulder buttons; other platforms use the X, Y, Back and
		// Tab keys for the same actions.
		if (CPlatform.IsXbox()) {
			switch (action.mGamePadButton) {
				case Buttons.X:
					CreateSession();
					break;	
		
				case Buttons.Y:
					RefreshList();
					break;	
		
				case Buttons.LeftShoulder:
					AdvancePage(false);
					break;
		
				case Buttons.RightShoulder:
					AdvancePage(true);
					break;
			}
		}
		else {
			switch (action.mKey) {
				case Keys.X:
					CreateSession();
					break;	
		
				case Keys.Y:
					RefreshList();
					break;	
		
				case Keys.Back:
					AdvancePage(false);
					break;
		
				case Keys.Tab:
					AdvancePage(true);
					break;
			}
		}
	}

	private void AdvancePage(bool forward) {
		// Paging is ignored until a search has completed, and it stops at the first and last page.
		if (CSession.Global().SessionSearchCompleted()) {
			if (forward && mCurrentPage < mNumPages-1) {
				++mCurrentPage;
				FillSessionsList(true);
				RestoreFocus();
			}
			else if (!forward && mCurrentPage > 0) {
				--mCurrentPage;
				FillSessionsList(true);
				RestoreFocus();
			}
		}
	}

	private void CreateSession() {
		if (mSearching == false) {
			CSession.TParams param;
						
			param.mXboxLive		= mLiveSession;	
			// Maximum players equals the page size, 8.
			param.mMaxPlayers	= mLinesPerPage;
			param.mLatency		= new TTime(0);
			param.mPacketLoss	= 0.0f;
			
			CSession.Global().Create(param);
			OpenLobbyWindow();
		}
	}

	private void RefreshList() {
		if (mSearching == false) {
			ShowButtons(false);
			CSession.Global().BeginSessionSearch(mLiveSession);
			mCurrentPage = 0;
			mSearching = true;
			FillSessionsList(false);
			ResetFocus();
		}
	}

	private void JoinSession(int index) {
		if (mSearching == false) {
			index += (mCurrentPage * mLinesPerPage);

			if (CSession.Global().Join(index)) {
				OpenLobbyWindow();
			}
			else {
				// A failed join starts a new search.
				RefreshList();
			}
		}
	}

	private void OnJoinSession0() {
		JoinSession(0);
	}
	
	private void OnJoinSession1() {
		JoinSession(1);
	}
	
	private void OnJoinSession2() {
		JoinSession(2);
	}

	private void OnJoinSession3() {
		JoinSession(3);
	}
	
	private void OnJoinSession4() {
		JoinSession(4);
	}
	
	private void OnJoinSession5() {
		JoinSession(5);
	}

	private void OnJoinSession6() {
		JoinSession(6);
	}
	
	private void OnJoinSession7() {
		JoinSession(7);
	}
	
	private void OpenLobbyWindow() {
		CloseThis();
		
		int cat = CGameModeMenu.GetCurrentCategory();
		// Cars available in the current category are handed to the car setup window before it
		// opens.
		CArray<string> cars = CDatabaseManager.GetCategoryDB().GetAvailableCars(cat.ToString());
		CCarSetupWindow.SetAvailableCars("CarSetupWindow", cars);
		
		CWindowManager.OpenWindow("LobbyWindow");
		CWindowManager.OpenWindow("CarSetupWindow");
	}

	private void ChangeLine(int line, string text, bool enableFocus) {
		CWindow win = GetChild("Line" + line);
		
		if (win != null) {
			CButton button = win as CButton;

			if (button != null) {
				button.ChangeText(text);
				button.SetCanGetFocus(enableFocus);
			}
		}
	}
	
	private void UpdatePageLabel() {
		CWindow win = GetChild("Page");

		if (win != null) {
			CLabel label = win as CLabel;

			if (label != null) {
				label.ChangeText(string.Format("Page {0}/{1}", mCurrentPage+1, mNumPages));
			}
		}
	}

	private void FillSessionsList(bool searchCompleted) {
		CSessionFinder finder = CSession.Global().GetSessionFinder();
		int count = searchCompleted ? finder.GetSessionCount() : 0;
		
		for (int i=0; i<mLinesPerPage; ++i) {
			int index = mCurrentPage*mLinesPerPage + i;
			
			string text = "";
			bool enableFocus = false;

			if (index < count) {
				TSessionInfo info = finder.GetSessionInfo(index);
				
				if (info.IsValid()) {
					enableFocus = true;
					// The name is left-aligned in 24 characters, followed by the player counts,
					// the ping in milliseconds right-aligned in 4 and the lobby state
					// right-aligned in 7.
					text = string.Format(" {0,-24}  {1,1}/{2,1}    {3,4}     {4,7}", info.mName, info.mCurrentPlayers, info.mMaxPlayers, info.mPing.ToMilliseconds(), info.mInLobby ? "Lobby" : "Playing");
				}
			}
			else if (!searchCompleted && i == 4) {			
				text = "                     Searching...";
			}
			
			ChangeLine(i, text, enableFocus);
		}			
	
		// page label
		mNumPages = 1 + (count-1)/mLinesPerPage;
		mCurrentPage = CMathUtils.Clamp(mCurrentPage, 0, mNumPages-1);
		UpdatePageLabel();
	}
	
	private void ShowButtons(bool show) {
		CWindow win = GetChild("Patch");
		
		if (win != null) {				
			// Hide receives show directly, so showing the buttons hides the Patch child and hiding
			// them reveals it.
			win.Hide(show);
		}
	}
}
