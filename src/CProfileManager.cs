/*
 * Tracks one selected player profile and returns the GUI to "StartWindow" whenever that player
 * signs in or out. The last constructed instance is reachable through Global. Initialize
 * subscribes the sign-in and sign-out handlers. SetTitleName must be called before SelectProfile
 * for the profile to receive the name.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Framework.Gui;
using Framework;

public class CProfileManager : GameComponent
{
  // Instance
  private static CProfileManager mInstance;

  // Attributes
  private CPlayerProfile mPlayer;
  private string         mTitleName;

  public CProfileManager (Game game)
    : base (game)
  {
    mInstance = this;
    mPlayer = null;
    mTitleName = "";
  }

  public override void Initialize ()
  {
    base.Initialize ();

    SignedInGamer.SignedIn += SignInHandler;
    SignedInGamer.SignedOut += SignOutHandler;
  }

  public override void Update (GameTime gameTime)
  {
    base.Update (gameTime);
  }

  public static CProfileManager Global ()
  {
    return (mInstance);
  }

  public void SelectProfile (PlayerIndex index)
  {
    // Replaces any earlier profile, and the title name is taken at this moment.
    mPlayer = new CPlayerProfile (index, mTitleName);
  }

  public bool CanGetProfile ()
  {
    // False before any SelectProfile call, and also while the selected player is signed out.
    return ((mPlayer != null) && mPlayer.IsSignedIn ());
  }

  public CPlayerProfile GetProfile ()
  {
    return (mPlayer);
  }

  public void SetTitleName (string name)
  {
    mTitleName = name;
  }

  private void SignInHandler (object sender, SignedInEventArgs arg)
  {
    // Sign-ins for other player indices are ignored.
    if ((mPlayer != null) && (mPlayer.GetIndex () == arg.Gamer.PlayerIndex))
    {
      CWindowManager.CloseAllWindows ();
      CWindowManager.OpenWindow ("StartWindow");
    }
  }

  private void SignOutHandler (object sender, SignedOutEventArgs arg)
  {
    if ((mPlayer != null) && (mPlayer.GetIndex () == arg.Gamer.PlayerIndex))
    {
      CWindowManager.CloseAllWindows ();
      CWindowManager.OpenWindow ("StartWindow");
    }
  }
}
