// STAND-IN for Microsoft.Xna.Framework.GamerServices (XNA 3.1), which MonoGame 3.8 lacks: no Xbox LIVE,
// no guide, no marketplace. One local gamer signs in on a pad at start; avatars are a byte blob and a
// height. Settings (environment variables):
//   GAME_GAMERTAG        gamertag of the local gamer (default "Player")
//   GAME_GAMER_PAD       pad the gamer signs in on: One (default), Two, Three, Four, or None (nobody)
//   GAME_ALLOW_PURCHASE  0 = the gamer may not buy content (default allowed)
//   GAME_ALLOW_ONLINE    0 = the gamer may not play online (default allowed)
//   GAME_STORAGE_DEVICE  none = the storage device selector returns no device (see Storage.cs)
// Guide.IsTrialMode answers true (unpaid); only a test's own Guide.SimulateTrialMode = false changes it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.Storage;

namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>Stand-in component: gamer services need no pumping here.</summary>
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game) : base(game) { }
    }

    /// <summary>A gamer; SignedInGamers holds the local one, signed in at first use.</summary>
    public class Gamer
    {
        private static SignedInGamerCollection mSignedInGamers;

        public string Gamertag { get; protected set; }

        public static SignedInGamerCollection SignedInGamers
        {
            get {
                if (mSignedInGamers == null) {
                    List<SignedInGamer> list = new List<SignedInGamer>();
                    string pad = Environment.GetEnvironmentVariable("GAME_GAMER_PAD") ?? "One";
                    if (!pad.Equals("None", StringComparison.OrdinalIgnoreCase)) {
                        list.Add(new SignedInGamer(Environment.GetEnvironmentVariable("GAME_GAMERTAG") ?? "Player",
                            (PlayerIndex)Enum.Parse(typeof(PlayerIndex), pad, true)));
                    }
                    mSignedInGamers = new SignedInGamerCollection(list);
                    foreach (SignedInGamer gamer in list) {
                        SignedInGamer.OnSignedIn(gamer);
                    }
                }
                return mSignedInGamers;
            }
        }
    }

    /// <summary>The signed-in gamers, looked up by pad (null for a pad nobody is signed in on).</summary>
    public class SignedInGamerCollection : ReadOnlyCollection<SignedInGamer>
    {
        public SignedInGamerCollection(IList<SignedInGamer> list) : base(list) { }

        /// <summary>By position; declared here so that [0] means the first gamer, not PlayerIndex.One.</summary>
        public new SignedInGamer this[int index] { get { return base[index]; } }

        public SignedInGamer this[PlayerIndex index]
        {
            get {
                foreach (SignedInGamer gamer in this) {
                    if (gamer.PlayerIndex == index) {
                        return gamer;
                    }
                }
                return null;
            }
        }
    }

    /// <summary>A local gamer on a pad.</summary>
    public class SignedInGamer : Gamer
    {
        public static event EventHandler<SignedInEventArgs> SignedIn;
#pragma warning disable 67 // nobody signs out in this stand-in; the event is there for its listeners
        public static event EventHandler<SignedOutEventArgs> SignedOut;
#pragma warning restore 67

        private AvatarDescription mAvatar = AvatarDescription.CreateRandom();
        private GamerPrivileges mPrivileges = new GamerPrivileges();

        public SignedInGamer(string gamertag, PlayerIndex index) { Gamertag = gamertag; PlayerIndex = index; }

        public PlayerIndex PlayerIndex { get; private set; }
        public AvatarDescription Avatar { get { return mAvatar; } }
        public GamerPrivileges Privileges { get { return mPrivileges; } }

        internal static void OnSignedIn(SignedInGamer gamer)
        {
            if (SignedIn != null) {
                SignedIn(null, new SignedInEventArgs(gamer));
            }
        }
    }

    /// <summary>What the gamer may do, from the GAME_ALLOW_* settings (read on each query).</summary>
    public class GamerPrivileges
    {
        public bool AllowPurchaseContent { get { return Environment.GetEnvironmentVariable("GAME_ALLOW_PURCHASE") != "0"; } }
        public bool AllowOnlineSessions { get { return Environment.GetEnvironmentVariable("GAME_ALLOW_ONLINE") != "0"; } }
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInEventArgs(SignedInGamer gamer) { Gamer = gamer; }
        public SignedInGamer Gamer { get; private set; }
    }

    public class SignedOutEventArgs : EventArgs
    {
        public SignedInGamer Gamer { get; }
    }

    /// <summary>The system guide: licence state, marketplace, sign-in and the storage device selector.</summary>
    public static class Guide
    {
        /// <summary>The licence answer: true (unpaid) unless a test sets it to false.</summary>
        public static bool SimulateTrialMode { get; set; } = true;

        public static bool IsTrialMode { get { return SimulateTrialMode; } }

        /// <summary>The guide never shows, so it is never in the way.</summary>
        public static bool IsVisible { get { return false; } }

        /// <summary>There is no marketplace: nothing is bought.</summary>
        public static void ShowMarketplace(PlayerIndex player) { }

        /// <summary>There is no sign-in panel: nothing happens.</summary>
        public static void ShowSignIn(int paneCount, bool onlineOnly) { }

        /// <summary>Completes at once with the folder device, or with none when GAME_STORAGE_DEVICE=none.</summary>
        public static IAsyncResult BeginShowStorageDeviceSelector(PlayerIndex player, AsyncCallback callback, object state)
        {
            bool none = "none".Equals(Environment.GetEnvironmentVariable("GAME_STORAGE_DEVICE"), StringComparison.OrdinalIgnoreCase);
            return Task.FromResult(none ? null : new StorageDevice());
        }

        public static StorageDevice EndShowStorageDeviceSelector(IAsyncResult result)
        {
            return ((Task<StorageDevice>)result).Result;
        }
    }

    public enum AvatarBodyType { Female, Male }

    public enum AvatarAnimationPreset { Stand0, Stand1, Stand2, Stand3, Stand4, Wave, Celebrate, Clap }

    /// <summary>Stand-in avatar: a byte blob (the first byte gives the height), valid at its full size.</summary>
    public class AvatarDescription
    {
        private const int SIZE = 1021;
        private static Random mRandom = new Random();
        private byte[] mDescription;

        public AvatarDescription(byte[] description) { mDescription = description; }

        public byte[] Description { get { return mDescription; } }
        public bool IsValid { get { return mDescription != null && mDescription.Length == SIZE; } }
        /// <summary>Metres, 1.35 to 1.60.</summary>
        public float Height { get { return 1.35f + mDescription[0] / 255.0f * 0.25f; } }

        public static AvatarDescription CreateRandom()
        {
            return CreateRandom(mRandom.Next(2) == 0 ? AvatarBodyType.Female : AvatarBodyType.Male);
        }

        public static AvatarDescription CreateRandom(AvatarBodyType bodyType)
        {
            byte[] blob = new byte[SIZE];
            mRandom.NextBytes(blob);
            blob[1] = (byte)bodyType;
            return new AvatarDescription(blob);
        }
    }
}
