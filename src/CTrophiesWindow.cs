/*
 * Shows the player's best championship and rally place in each of the three categories as trophy
 * images. On open it reads the trophies from the profile when one can be obtained, else uses a
 * default TTrophies, then sets the background of six child windows whose names are built from
 * category, mode and "Cup".
 */
using Framework;
using Framework.Gfx;
using Framework.Gui;
using Framework.Input;

public class CTrophiesWindow : CWindow
{
    public CTrophiesWindow(string name, Microsoft.Xna.Framework.Rectangle rect, int renderOrder)
        : base(name, rect, CEngine.GetScene((int)ESceneId.MAIN), renderOrder, true )
    {
    }
    public static CWindow Create(string name, Microsoft.Xna.Framework.Rectangle rect, int renderOrder)
    {
        return new CTrophiesWindow(name, rect, renderOrder);
    }

    protected override void OnOpen()
    {
        // The default value is used when no profile can be obtained, so every cup still gets an
        // image.
        CPlayerProfile.TTrophies trophies = new CPlayerProfile.TTrophies();

        if ( CProfileManager.Global().CanGetProfile() )
        {
            trophies = CProfileManager.Global().GetProfile().GetTrophies();
        }

        SetChampionshipTrophy( false, (int)CGameModeMenu.ECategory.BEGINNER, trophies.mBeginnerChampPos );
        SetChampionshipTrophy( false, (int)CGameModeMenu.ECategory.ADVANCED, trophies.mAdvancedChampPos );
        SetChampionshipTrophy( false, (int)CGameModeMenu.ECategory.PRO, trophies.mProChampPos );

        SetChampionshipTrophy( true, (int)CGameModeMenu.ECategory.BEGINNER, trophies.mBeginnerRallyPos );
        SetChampionshipTrophy( true, (int)CGameModeMenu.ECategory.ADVANCED, trophies.mAdvancedRallyPos );
        SetChampionshipTrophy( true, (int)CGameModeMenu.ECategory.PRO, trophies.mProRallyPos );
    }
    protected override void OnClose()
    {
    }
    protected override void OnUpdate(Framework.TTime elapsed)
    {
    }

    void SetChampionshipTrophy(bool rally, int category, int pos)
    {
        string mode = rally ? "Rally" : "Champ";
        // Any category other than beginner or advanced maps to "Pro"; e.g. rally in ADVANCED looks
        // up "AdvancedRallyCup", and a missing child is skipped.
        string categoryStr = (category == (int)CGameModeMenu.ECategory.BEGINNER ?
                    "Beginner" : category == (int)CGameModeMenu.ECategory.ADVANCED ? "Advanced" : "Pro");

        CWindow win = GetChild( categoryStr + mode + "Cup" );

        if( win != null )
        {
            string[] assets = { "BlackTrophy", "GoldTrophy", "SilverTrophy", "BronzeTrophy" };

            // Places above THIRD become 0 and the clamp raises negatives to 0; pos then indexes
            // assets directly, so 0 shows BlackTrophy, 1 GoldTrophy, 2 SilverTrophy and 3
            // BronzeTrophy.
            pos = CMathUtils.Clamp( (pos > (int)CGameModeMenu.EPositions.THIRD) ? 0 : pos, 
                                          0, 
                                          (int)CGameModeMenu.EPositions.POS_END - 1 );

            win.SetBackground( "gui\\textures\\" + assets[ pos ]);
        }
    }
}
