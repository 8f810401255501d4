/*
 * Runs the options window, whose spinners for sound, music, speed units and vibration hold the
 * live settings. OnOpen wires the callbacks and takes a snapshot of the spinner values. Volume
 * changes are applied to audio as soon as a spinner moves. On save or cancel, the current values
 * are compared with the snapshot: an unchanged menu closes directly, while a changed one opens
 * either a save dialog or a discard dialog. The static helpers let other code read or set these
 * spinners through the window registered as "OptionsMenu".
 */
using Framework;
using Framework.Gfx;
using Framework.Gui;
using Microsoft.Xna.Framework;
using CAudioEngine = Framework.Audio.CEngine;
using CMusicPlayer = Framework.Audio.CMusicPlayer;

public class COptionsMenu : CWindow {
    public COptionsMenu(string name, Rectangle rect, int renderOrder) : base(name, rect, CEngine.GetScene((int)ESceneId.MAIN), renderOrder, true) { }
    public static CWindow Create(string name, Rectangle rect, int renderOrder) {
        return new COptionsMenu(name, rect, renderOrder);
    }

    protected override void OnOpen() {
        SetAcceptCallback("SaveChanges", new Callback(OnSaveChanges));
        SetAcceptCallback("Controls", new Callback(OnShowControls));

        // Either volume spinner may be missing, so each one is wired only if it is found.
        CSpinner soundVolume = GetSpinner("SoundVolume", "SoundVolumeSpinner");
        if (soundVolume != null) {
            soundVolume.SetChangeValueCallback(new CSpinner.ChangeValueCallback(OnSoundVolumeChanged));
        }

        CSpinner musicVolume = GetSpinner("MusicVolume", "MusicVolumeSpinner");
        if (musicVolume != null) {
            musicVolume.SetChangeValueCallback(new CSpinner.ChangeValueCallback(OnMusicVolumeChanged));
        }

        // This snapshot is what save and cancel compare against, and what discarding restores.
        mPreferences = GetPreferences();
    }
    
    protected override void OnClose() { }

    protected override void OnUpdate(TTime elapsed) { }

    void OnShowControls() {
        CWindowManager.OpenWindow("ControlsWindow");
    }

    void OnSaveChanges() {
        if (mPreferences.Equals(GetPreferences())) {
            CloseThis();
            return;
        }

        // Saving needs a profile that has saving enabled. Otherwise the menu just closes, and the
        // changed values stay in the spinners and in the audio settings without being stored.
        if (CProfileManager.Global().CanGetProfile() && CProfileManager.Global().GetProfile().IsSavingEnabled()) {
            CWindowManager.SetAcceptCallback("SavePreferencesDialog", new CWindow.Callback(OnSavePreferencesResult));
            CWindowManager.OpenWindow("SavePreferencesDialog");
        } else {
            CloseThis();
        }
    }

    public override void OnCancel() {
        // The base cancel handling runs before the unsaved-changes check.
        base.OnCancel();

        if (mPreferences.Equals(GetPreferences())) {
            CloseThis();
            return;
        }

        // If the player accepts the discard dialog, OnDiscardChangesResult restores the snapshot.
        CWindowManager.SetAcceptCallback("DiscardChangesDialog", new CWindow.Callback(OnDiscardChangesResult));
        CWindowManager.OpenWindow("DiscardChangesDialog");
    }

    void OnSoundVolumeChanged(int value) {
        // The sound volume is scaled by 10 without clamping, so a value of 7 gives 0.7.
        CAudioEngine.SetGroupVolume("FX", value / 10.0f);
    }
    void OnMusicVolumeChanged(int value) {
        // The music volume is clamped to between 0 and 1, so a value of 12 gives 1.0.
        float v = CMathUtils.Clamp(value / 10.0f, 0.0f, 1.0f);
        CMusicPlayer.Global().SetVolume(v);
    }

    /// <summary>
    /// Speed index 0 means miles per hour. If the window or spinner is missing, the index stays 0
    /// and the result is true.
    /// </summary>
    public static bool GetSpeedIsMPH() {
        int spdIndex = 0;
        COptionsMenu optionsMenu = CWindowManager.GetWindow("OptionsMenu") as COptionsMenu;
        if (optionsMenu != null) {
            CSpinner speedSpinner = optionsMenu.GetSpinner("Speed", "SpeedSpinner");
            if (speedSpinner != null) {
                spdIndex = speedSpinner.GetValue();
            }
        }
        return (spdIndex == 0);
    }

    /// <summary>
    /// Returns the spinner's label text, or null when the window or spinner is missing.
    /// </summary>
    public static string GetSpeedFormat() {
        string format = null;
        COptionsMenu optionsMenu = CWindowManager.GetWindow("OptionsMenu") as COptionsMenu;
        if (optionsMenu != null) {
            CSpinner speedSpinner = optionsMenu.GetSpinner("Speed", "SpeedSpinner");
            if (speedSpinner != null) {
                format = speedSpinner.GetValueLabel();
            }
        }
        return format;
    }

    /// <summary>
    /// Vibration index 0 means on. If the window or spinner is missing, the result is false.
    /// </summary>
    public static bool GetVibrationEnabled() {
        bool enable = false;
        COptionsMenu optionsMenu = CWindowManager.GetWindow("OptionsMenu") as COptionsMenu;
        if (optionsMenu != null) {
            CSpinner vibration = optionsMenu.GetSpinner("Vibration", "VibrationSpinner");
            if (vibration != null) {
                enable = (vibration.GetValue() == 0);
            }
        }
        return enable;
    }

    public static void ApplyProfilePreferences() {
        COptionsMenu optionsMenu = CWindowManager.GetWindow("OptionsMenu") as COptionsMenu;
        // Does nothing unless both the options window and a profile are available.
        if (optionsMenu != null && CProfileManager.Global().CanGetProfile()) {
            optionsMenu.ApplyChanges(CProfileManager.Global().GetProfile().GetPreferences());
        }
    }

    public static void ApplyDefaultPreferences() {
        COptionsMenu optionsMenu = CWindowManager.GetWindow("OptionsMenu") as COptionsMenu;
        if (optionsMenu != null) {
            CPlayerProfile.TPreferences preferences = new CPlayerProfile.TPreferences();
            preferences.SetDefaults();

            optionsMenu.ApplyChanges(preferences);
        }
    }

    /// <summary>
    /// The volumes are pushed to audio even when their spinner is missing. Speed and vibration only
    /// live in the spinners, so a missing spinner drops those values. Vibration true is stored as
    /// index 0.
    /// </summary>
    void ApplyChanges(CPlayerProfile.TPreferences data) {
        CSpinner soundVolume = GetSpinner("SoundVolume", "SoundVolumeSpinner");
        if (soundVolume != null) {
            soundVolume.SetValue(data.mSoundVolume);
        }
        OnSoundVolumeChanged(data.mSoundVolume);

        CSpinner musicVolume = GetSpinner("MusicVolume", "MusicVolumeSpinner");
        if (musicVolume != null) {
            musicVolume.SetValue(data.mMusicVolume);
        }
        OnMusicVolumeChanged(data.mMusicVolume);

        CSpinner speed = GetSpinner("Speed", "SpeedSpinner");
        if (speed != null) {
            speed.SetValue(data.mSpeedFormat);
        }

        CSpinner vibration = GetSpinner("Vibration", "VibrationSpinner");
        if (vibration != null) {
            vibration.SetValue(data.mVibration ? 0 : 1);
        }
    }

    /// <summary>
    /// A field whose spinner is missing keeps the value it has in a fresh TPreferences.
    /// </summary>
    CPlayerProfile.TPreferences GetPreferences() {
        CPlayerProfile.TPreferences data = new CPlayerProfile.TPreferences();

        CSpinner soundVolume = GetSpinner("SoundVolume", "SoundVolumeSpinner");
        if (soundVolume != null) {
            data.mSoundVolume = soundVolume.GetValue();
        }

        CSpinner musicVolume = GetSpinner("MusicVolume", "MusicVolumeSpinner");
        if (musicVolume != null) {
            data.mMusicVolume = musicVolume.GetValue();
        }

        CSpinner speed = GetSpinner("Speed", "SpeedSpinner");
        if (speed != null) {
            data.mSpeedFormat = speed.GetValue();
        }

        CSpinner vibration = GetSpinner("Vibration", "VibrationSpinner");
        if (vibration != null) {
            data.mVibration = (vibration.GetValue() == 0);
        }

        return data;
    }

    void OnDiscardChangesResult() {
        // Restores the spinners and the audio volumes from the snapshot taken on open.
        ApplyChanges(mPreferences);
        CloseThis();
    }

    void OnSavePreferencesResult() {

        if (CProfileManager.Global().CanGetProfile()) {
            // With no storage device, the menu shows a dialog and turns saving off. Later saves
            // then skip the dialog and just close.
            if (CProfileManager.Global().GetProfile().StorageDeviceConnected()) {
                CProfileManager.Global().GetProfile().SetPreferences(GetPreferences());
                CProfileManager.Global().GetProfile().SavePreferences();
            } else {
                CWindowManager.OpenWindow("DeviceDisconnectedDialog");
                CProfileManager.Global().GetProfile().EnableSaving(false);
            }
        }

        CloseThis();
    }
    
    CPlayerProfile.TPreferences mPreferences;
};
