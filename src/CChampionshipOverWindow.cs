/*
 * Shows the end-of-championship screen for the championship passed to SetChampionship, which must
 * be set before the window opens or OnOpen changes nothing. On open it picks the rally or
 * championship title, records the human driver's finishing place as a trophy in the profile when
 * one can be obtained, and shows the cup for places 1 to 3. Accepting either closes the window at
 * once or, with saving enabled, opens a save dialog whose callback saves and then closes it.
 */
using Framework;
using Framework.Gfx;
using Framework.Gui;
using Framework.Input;

using Microsoft.Xna.Framework.Graphics;

public class CChampionshipOverWindow : CWindow
{
    CChampionship mChamp;

    public CChampionshipOverWindow(string name, Microsoft.Xna.Framework.Rectangle rect, int renderOrder)
        : base(name, rect, CEngine.GetScene((int)ESceneId.MAIN), renderOrder, true )
    {
        mChamp = null;
    }
    public static CWindow Create(string name, Microsoft.Xna.Framework.Rectangle rect, int renderOrder)
    {
        return new CChampionshipOverWindow(name, rect, renderOrder);
    }

    public void SetChampionship( CChampionship champ )
    {
        mChamp = champ;
    }

    protected override void OnOpen()
    {
        if (mChamp != null)
        {
            bool rally = (mChamp.GetMode() == CChampionship.EMode.RALLY);

            // Each title's visibility is tied to the mode flag with opposite signs, so exactly one
            // of the two titles is affected differently for rally and non-rally modes.
            HideChild("ChampionshipOverTitle", rally);
            HideChild("RallyOverTitle", !rally);

            // Update trophies for human driver in backgound.
            int playerPos = mChamp.GetHumanDriverPos();

            // Trophies are only written when a profile can be obtained; the cups below are set
            // either way.
            if ( CProfileManager.Global().CanGetProfile() )
            {
                if (mChamp.GetMode() == CChampionship.EMode.RALLY)
                {
                    CProfileManager.Global().GetProfile().UpdateRallyTrophies(CGameModeMenu.GetCurrentCategory(), playerPos);
                }
                else
                {
                    CProfileManager.Global().GetProfile().UpdateChampionshipTrophies(CGameModeMenu.GetCurrentCategory(), playerPos);
                }
            }

            // Only the cup matching the place stays visible; e.g. playerPos 2 hides gold and
            // bronze, and a place of 4 or more hides all three.
            HideChild("GoldCup", (playerPos != 1));
            HideChild("SilverCup", (playerPos != 2));
            HideChild("BronzeCup", (playerPos != 3));
        }
    }
    protected override void OnClose()
    {
    }
    protected override void OnUpdate(Framework.TTime elapsed)
    {
    }

    public override void OnAccept()
    {
        // With saving enabled the trophies and scores are saved first; OnSaveTrophiesResult closes
        // the window.
        if (CProfileManager.Global().CanGetProfile() && CProfileManager.Global().GetProfile().IsSavingEnabled())
        {
            // The callback is set before the dialog opens so that its result reaches
            // OnSaveTrophiesResult.
            CWindowManager.SetDialogCallback("SaveTrophiesDialog", OnSaveTrophiesResult);
            CWindowManager.OpenWindow("SaveTrophiesDialog");
        }
        else
        {
            base.OnAccept();
        }
    }


    /// <summary>
    /// Runs for any dialog result, since res is not read. With no storage device connected it opens
    /// a warning and turns saving off, so a later OnAccept skips the dialog and goes straight to
    /// base.OnAccept.
    /// </summary>
    void OnSaveTrophiesResult( CDialog.EResult res )
    {
        if ( CProfileManager.Global().CanGetProfile() )
        {
          if( CProfileManager.Global().GetProfile().StorageDeviceConnected() )
          {
            CProfileManager.Global().GetProfile().SaveTrophies();
            CProfileManager.Global().GetProfile().SaveScores();
          }
          else
          {
            CWindowManager.OpenWindow( "DeviceDisconnectedDialog" );
            CProfileManager.Global().GetProfile().EnableSaving(false);
          }
          
        }
        CloseThis();
    }
}
