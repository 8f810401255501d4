/*
 * Tests set process-wide environment variables that redirect or turn off player profile storage,
 * so they run in their own collection with parallel runs turned off. SelectDevice waits until
 * device selection is complete, which happens before any save or load. One test saves the music
 * volume under a random temp folder and reads it back through a second profile. The other asks for
 * no device and expects the player to be signed in, no device selected, and a failed save. Each
 * test clears its variable in finally.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Xunit;

/// <summary>Tests that change process-wide settings (environment variables) run alone, after the others.</summary>
[CollectionDefinition("EnvSettings", DisableParallelization = true)]
public class EnvSettingsCollection { }

/// <summary>CPlayerProfile saving through the storage stand-in (a folder device).</summary>
[Collection("EnvSettings")]
public class StorageTests
{
    private static CPlayerProfile SelectDevice(CPlayerProfile profile)
    {
        // Spins with no delay until selection reports done. It returns the same profile so
        // construction and selection fit in one expression.
        while (!profile.StorageDeviceSelectionCompleted()) { }
        return profile;
    }

    [Fact]
    public void PreferencesAreSavedUnderStorageDirAndTitleAndReadBackByANewProfile()
    {
        // A random folder name keeps the file check from finding files left by other runs.
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Environment.SetEnvironmentVariable("GAME_STORAGE_DIR", dir);
        try {
            CPlayerProfile profile = SelectDevice(new CPlayerProfile(PlayerIndex.One, "Title"));
            CPlayerProfile.TPreferences prefs = profile.GetPreferences();
            prefs.mMusicVolume = 3;
            profile.SetPreferences(prefs);
            Assert.True(profile.SavePreferences());
            Assert.True(File.Exists(Path.Combine(dir, "Title", "Preferences.sav")));

            CPlayerProfile again = SelectDevice(new CPlayerProfile(PlayerIndex.One, "Title"));
            again.LoadPreferences();
            Assert.Equal(3, again.GetPreferences().mMusicVolume);
        }
        finally {
            Environment.SetEnvironmentVariable("GAME_STORAGE_DIR", null);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void NoDeviceSettingCompletesSelectionWithoutADeviceAndNothingIsSaved()
    {
        Environment.SetEnvironmentVariable("GAME_STORAGE_DEVICE", "none");
        try {
            CPlayerProfile profile = SelectDevice(new CPlayerProfile(PlayerIndex.One, "Title"));
            Assert.True(profile.IsSignedIn());
            Assert.False(profile.StorageDeviceSelected());
            Assert.False(profile.SavePreferences());
        }
        finally {
            Environment.SetEnvironmentVariable("GAME_STORAGE_DEVICE", null);
        }
    }
}
