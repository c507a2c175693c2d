/*
 * Keeps the player's settings in a singleton. Fields marked StoreInProfile are loaded from and
 * saved to PlayerPrefs by reflection, keyed by field name; only bool, int and string fields are
 * handled. Construction loads stored values, fills in the language, probes the Android vibrator,
 * settles the graphics quality tier and subscribes Update to the app's per-frame event. Update
 * drives two coroutines. One waits after a quality switch and then records the new level as
 * confirmed. The other watches the frame rate and shows a low-FPS hint once. Save raises
 * OnChangeOptions before writing, and Reset deletes the stored keys but leaves the in-memory
 * values.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

/// <summary>
/// ForStoreInProfileFields scans only fields, so this attribute has no effect on a property even
/// though its usage allows properties.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class StoreInProfile : Attribute
{
}

public class IgGameOptions : IgSingletonClassic< IgGameOptions >
{
    /// <summary>
    /// These bounds are only declared here; Load does not clamp stored values to them.
    /// </summary>
    public readonly int musicVolumeMax = 10;
    public readonly int musicVolumeMin = 0;
    [StoreInProfile]
    public int musicVolume = 8;

    public readonly int sfxVolumeMax = 10;
    public readonly int sfxVolumeMin = 0;
    [StoreInProfile]
    public int sfxVolume = 8;

    public readonly int guiSoundVolumeMax = 10;
    public readonly int guiSoundVolumeMin = 0;
    [StoreInProfile]
    public int guiSoundVolume = 8;

    /// <summary>
    /// The level is turned into a run speed multiplier by GetRunSpeed.
    /// </summary>
    public readonly int animationSpeedMin = 1;
    public readonly int animationSpeedMax = 3;
    [StoreInProfile]
    public int animationSpeed = 2;

    public const int tooltipsModeDisabled = 1;
    public const int tooltipsModePlayer = 2;
    public const int tooltipsModeAll = 3;
    [StoreInProfile]
    public int tooltipsMode = tooltipsModeAll;

    [StoreInProfile]
    public bool vibrationEnabled = true;

    /// <summary>
    /// Local quality tiers are independent of Unity's quality indices, and GetQualityID maps them
    /// to Unity indices by name.
    /// </summary>
    public const int lowQualityLevel = 0;
    public const int normalQualityLevel = 1;
    public const int hiQualityLevel = 2;

    /// <summary>
    /// A value of -1 means no tier has been chosen yet, and SetupQualityLevel picks one on first
    /// run.
    /// </summary>
    [StoreInProfile]
    public int qualityLevel = -1;
    /// <summary>
    /// This holds the last level confirmed after the post-change wait. It is persisted even though
    /// private, because the reflection scan includes non-public fields. A mismatch with
    /// qualityLevel at startup means a switch was never confirmed.
    /// </summary>
    [StoreInProfile]
    private int restoreQualityLevel = -1;
    /// <summary>
    /// Makes the low-FPS hint appear only once; switching to the low tier clears it.
    /// </summary>
    [StoreInProfile]
    private bool shownLowFPSInfo = false;

    /// <summary>
    /// Passed as the duration to IgMissionScript.WaitForSeconds before a quality change is
    /// confirmed.
    /// </summary>
    public const int waitAfterChangeQuality = 300;
    private IgCoroutine waitChangeQuality;
    /// <summary>
    /// The hint fires after controlFPSTime accumulated seconds during which each one-second window
    /// had fewer than controlFPSLimit frames.
    /// </summary>
    public const int controlFPSTime = 60;
    public const int controlFPSLimit = 20;
    /// <summary>
    /// While this lock is held, ControlFPS discards its current one-second measurement.
    /// </summary>
    public readonly IgLocker lockControlFPS = new IgLocker();
    private IgCoroutine controlQualityFPS;
    public readonly IgLocker lockControlFPSHint = new IgLocker();

    /// <summary>
    /// Mode 0 means no overlays, 2 means all eight, and 1 means a mix, as derived by
    /// UpdateShowInfo.
    /// </summary>
    [StoreInProfile]
    public int showInfographics = 2;
    [StoreInProfile]
    public bool showAllyWalkRadius = true;
    [StoreInProfile]
    public bool showEnemyWalkRadius = true;
    [StoreInProfile]
    public bool showAllyAttackRange = true;
    [StoreInProfile]
    public bool showEnemyAttackRange = true;
    [StoreInProfile]
    public bool showAllyCanAttackCells = true;
    [StoreInProfile]
    public bool showAllyCloseAttack = true;
    [StoreInProfile]
    public bool showEnemyVisibilityRadius = true;
    [StoreInProfile]
    public bool showSpentAp = true;

    [StoreInProfile]
    public string language = "undefined";
    [StoreInProfile]
    public bool playMainMenuUnitsAnimations = true;
    [StoreInProfile]
    public bool saveTwitterPrefs = true;
    [StoreInProfile]
    public bool saveFacebookPrefs = true;
    [StoreInProfile]
    public bool saveInICloud = true;
    [StoreInProfile]
    public bool suppressTutorialWarning = false;

    [StoreInProfile]
    public bool showDebugDeviceInfo = false;

    /// <summary>
    /// Not marked StoreInProfile, so it is never written to PlayerPrefs; Load sets it from the
    /// device on each start.
    /// </summary>
    [DoNotSerialize]
    public bool hasAndroidVibration = true;

    /// <summary>
    /// When set, this overrides the animation-speed-based run speed.
    /// </summary>
    [DoNotSerialize]
    public float? permanentRunSpeed;

    [StoreInProfile]
    public bool fastAI = false;

    public string[] secretSkills = new string[]{};

    public IgGameOptions() {
        Load();
    }
    /// <summary>
    /// These names must match entries in Unity's quality settings exactly. If any is missing,
    /// quality management falls back to -1 and changes nothing.
    /// </summary>
    static string hiQualityName = "Android Good";
    static string normalQualityName = "Android";
    static string lowQualityName = "Android Fast";

    public event Action OnChangeOptions;
    void Load()
    {
        ForStoreInProfileFields(
                (field) => {
                    // Without a stored key, the field keeps its initializer value.
                    if( !PlayerPrefs.HasKey( field.Name ) )
                        return;

                    if( field.FieldType == typeof( bool ) ) {
                        // Bools are stored as 0 or 1. The default argument never applies, because
                        // the key was checked above.
                        field.SetValue(this, PlayerPrefs.GetInt( field.Name, 1) != 0);
                    } else if( field.FieldType == typeof( int ) ) {
                        field.SetValue(this, PlayerPrefs.GetInt( field.Name, 0) );
                    } else if( field.FieldType == typeof( string ) ) {
                        field.SetValue(this, PlayerPrefs.GetString( field.Name, string.Empty) );
                    }
                }
                );

        // "undefined" is the initial marker, so a first run takes the device's system language.
        if( language == "undefined" || string.IsNullOrEmpty( language ) ) {
            language = Application.systemLanguage.ToString();
            if( string.IsNullOrEmpty( language ) ) {
                language = "ENGLISH";
            }
        }

        // Asks the Android vibrator service whether the device has a vibrator. If the service is
        // missing, or there is no Android activity (not on Android), the default true is kept.
        using( AndroidJavaClass cls = new AndroidJavaClass( "com.unity3d.player.UnityPlayer" ) ) {
            using( AndroidJavaObject obj = cls.GetStatic< AndroidJavaObject >( "currentActivity" ) ) {
                using( AndroidJavaObject jvibr = obj != null ? obj.Call< AndroidJavaObject >( "getSystemService", "vibrator" ) : null ) {
                    if( jvibr != null )
                        hasAndroidVibration = jvibr.Call< bool >( "hasVibrator" );
                }
            }
        }

        // Runs after loading, so the stored qualityLevel and restoreQualityLevel are already in
        // place.
        SetupQualityLevel();

        // Update is called once per frame from then on, which advances the quality coroutines.
        IgSingletonMonoBehaviourAuto<IgApp>.i.onUpdate += Update;
    }
    public void ChangeOptionsEvent() {
        if( OnChangeOptions != null ) {
            OnChangeOptions();
        }
    }
    
    /// <summary>
    /// Listeners are notified before the values are written. PlayerPrefs.Save is not called here,
    /// so flushing to disk is left to Unity.
    /// </summary>
    public void Save() {
        ChangeOptionsEvent();
        ForStoreInProfileFields(
                (field) => {
                    if( field.FieldType == typeof( bool ) ) {
                        PlayerPrefs.SetInt( field.Name, (bool)field.GetValue(this)?1:0 );
                    } else if( field.FieldType == typeof( int ) ) {
                        PlayerPrefs.SetInt( field.Name, (int)field.GetValue(this) );
                    } else if( field.FieldType == typeof( string ) ) {
                        PlayerPrefs.SetString( field.Name, (string)field.GetValue(this) );
                    }
                }
        );
    }
    /// <summary>
    /// Only the stored keys are removed; current field values stay until the object is constructed
    /// again.
    /// </summary>
    public void Reset() {
        ForStoreInProfileFields(
                (field) => {
                    PlayerPrefs.DeleteKey( field.Name );
                }
        );
    }

    public bool mustVibrate { get { return IsVibrationSupported() && vibrationEnabled; } }
    public bool IsVibrationSupported() {
        return hasAndroidVibration;
    }
    public float runSpeed {
        get {
            if( permanentRunSpeed.HasValue )
                return permanentRunSpeed.Value;
            return GetRunSpeed( instance.animationSpeed );
        }
    }

    public float runSpeedMax {
        get {
            return GetRunSpeed( animationSpeedMax );
        }
    }

    /// <summary>
    /// Level 2 gives 1.5 and level 3 gives 2.0. Any other value, including 1, gives 1.0.
    /// </summary>
    private float GetRunSpeed( int level ) {
        switch( level ) {
            default: return 1.0f;
            case 2: return 1.5f;
            case 3: return 2.0f;
        }
    }

    /// <summary>
    /// Values 0 and 2 switch all eight overlay flags off or on. Any other value, such as 1, only
    /// records the mode and leaves the individual flags as they are.
    /// </summary>
    public void SetShowInfo( int v ) {
        if( v == 0 || v == 2 ) {
            bool enable = v == 2;

            showAllyAttackRange = enable;
            showAllyCanAttackCells = enable;
            showAllyCloseAttack = enable;
            showAllyWalkRadius = enable;
            showEnemyAttackRange = enable;
            showEnemyVisibilityRadius = enable;
            showEnemyWalkRadius = enable;
            showSpentAp = enable;
        }

        showInfographics = v;
    }

    /// <summary>
    /// Derives the mode from the eight flags: none on gives 0, all on gives 2, and for example 5 of
    /// 8 on gives 1.
    /// </summary>
    public void UpdateShowInfo() {
        int enabledCount = ( showAllyAttackRange ? 1 : 0 ) +
                ( showAllyCanAttackCells ? 1 : 0 ) +
                ( showAllyCloseAttack ? 1 : 0 ) +
                ( showAllyWalkRadius ? 1 : 0 ) +
                ( showEnemyWalkRadius ? 1 : 0 ) +
                ( showEnemyAttackRange ? 1 : 0 ) +
                ( showEnemyVisibilityRadius ? 1 : 0 ) +
                ( showSpentAp ? 1 : 0 );
        if( enabledCount == 0 ) {
            showInfographics = 0;
            return;
        } else if( enabledCount == 8 ) {
            showInfographics = 2;
            return;
        } else if( enabledCount > 0 ) {
            showInfographics = 1;
            return;
        }
    }

    /// <summary>
    /// Succeeds only if all three named quality levels exist in Unity's list. Otherwise it returns
    /// false, and the out indices may be -1.
    /// </summary>
    static bool GetQualityIDs( out int lowID, out int normalID, out int hiID ) {
        hiID = IgUtils.ArrayGetIndexOf( QualitySettings.names, hiQualityName );
        normalID = IgUtils.ArrayGetIndexOf( QualitySettings.names, normalQualityName );
        lowID = IgUtils.ArrayGetIndexOf( QualitySettings.names, lowQualityName );

        if( hiID < 0 || normalID < 0 || lowID < 0 ) {
            string names = "Not found qualities";
            if( QualitySettings.names != null ) {
                foreach( var n in QualitySettings.names )
                    names = names + " " + n;
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns -1 for an unknown tier or when the matching name is absent from Unity's list.
    /// </summary>
    static int GetQualityID( int localQualityID ) {
        if( localQualityID == lowQualityLevel ) {
            return IgUtils.ArrayGetIndexOf( QualitySettings.names, lowQualityName );
        } else if( localQualityID == normalQualityLevel ) {
            return IgUtils.ArrayGetIndexOf( QualitySettings.names, normalQualityName );
        } else if( localQualityID == hiQualityLevel ) {
            return IgUtils.ArrayGetIndexOf( QualitySettings.names, hiQualityName );
        } else {
            return -1;
        }
    }

    /// <summary>
    /// On first run (qualityLevel -1), the current platform tier becomes the restore point, and a
    /// tier is picked from the screen size. For example, on a small screen with the platform at
    /// normal (1), restore becomes 1 and quality becomes 0. Because they differ, ChangeQualityLevel
    /// applies low, and once the wait ends restore becomes 0. On later runs, an unconfirmed switch
    /// (restore differs from quality) reverts both to the platform tier.
    /// </summary>
    private void SetupQualityLevel() {
        int platformQualityLevel = GetCurrentQualityLevel();

        if( qualityLevel < 0 ) {
            restoreQualityLevel = platformQualityLevel;
            qualityLevel = SelectQualityLevel();
            if( qualityLevel < 0 )
                qualityLevel = restoreQualityLevel;
        } else if( restoreQualityLevel != qualityLevel ) {
            restoreQualityLevel = qualityLevel = platformQualityLevel;
        }

        // A switch is applied only when both tiers are known and they differ.
        if( qualityLevel != platformQualityLevel && qualityLevel >= 0 && platformQualityLevel >= 0 ) {
            restoreQualityLevel = platformQualityLevel;
            ChangeQualityLevel();
        }

        // Frame rate watching starts even when no switch happens; ChangeQualityLevel replaces this
        // coroutine when it runs.
        controlQualityFPS = new IgCoroutine( ControlFPS() );
    }

    static private int SelectQualityLevel() {
        int lowID, normalID, hiID;
        if( !GetQualityIDs( out lowID, out normalID, out hiID ) )
            return -1;

        // Automatic selection picks only low or normal, never the high tier.
        if( IsSmallScreen() ) {
            return lowQualityLevel;
        } else {
            return normalQualityLevel;
        }
    }

    static int GetCurrentQualityLevel() {
        int lowID, normalID, hiID;
        if( !GetQualityIDs( out lowID, out normalID, out hiID ) )
            return -1;

        // Returns -1 when Unity's active level is not one of the three named levels.
        int qualityLevel = QualitySettings.GetQualityLevel();
        if( qualityLevel == lowID ) {
            return lowQualityLevel;
        } else if( qualityLevel == normalID ) {
            return normalQualityLevel;
        } else if( qualityLevel == hiID ) {
            return hiQualityLevel;
        } else 
            return -1;
    }

    static bool IsSmallScreen() {
        // An unreported or implausible dpi (10 or less) is treated as 300. For example, a
        // 1080-pixel height at 400 dpi gives 2.7 inches, which counts as small.
        float dpi = (Screen.dpi > 10f) ? Screen.dpi : 300f;
        return Screen.height / dpi < 3.5f;
    }

    public void ChangeQualityLevel() {
        int qualityLevelID = GetQualityID( qualityLevel );
        if( qualityLevelID < 0 )
            return;
        
        // Passing true also applies expensive changes, such as anti-aliasing, right away.
        QualitySettings.SetQualityLevel( qualityLevelID, true );

        // Choosing low re-arms the hint, so a later switch to a higher tier can show it again.
        if( qualityLevel == lowQualityLevel )
            shownLowFPSInfo = false;

        // Replacing these fields drops any earlier coroutines, because Update only advances the
        // current ones.
        waitChangeQuality = new IgCoroutine( WaitToChangeQuality() );
        controlQualityFPS = new IgCoroutine( ControlFPS() );
    }

    /// <summary>
    /// The new level becomes the restore point only after the wait completes. If the app exits
    /// earlier, the next SetupQualityLevel sees the mismatch and reverts.
    /// </summary>
    private IEnumerator WaitToChangeQuality() {
        IgMissionScript.WaitForSeconds timer = new IgMissionScript.WaitForSeconds( (float)waitAfterChangeQuality );
        while( !timer.finished )
            yield return null;

        restoreQualityLevel = qualityLevel;
        instance.Save();
        yield break;
    }

    private IEnumerator ControlFPS() {
        // There is no watching at the low tier or once the hint has been shown.
        if( qualityLevel == lowQualityLevel || shownLowFPSInfo )
            yield break;

        int curFPS = 0;
        float time = 0f;
        float lowFPSTime = 0f;
        while( true ) {
            if( (bool)lockControlFPS ) {
                curFPS = 0;
                time = 0f;
            } else {
                // Frames are counted in one-second windows. For example, 15 frames over 1.3
                // seconds is below 20, so 1.3 seconds is added to lowFPSTime and 0.3 carries into
                // the next window. Mathf.Min limits credit from one long stall to 2 seconds, and a
                // window at or above the limit resets the total, so the low-rate seconds must be
                // consecutive.
                curFPS++;
                time += Time.deltaTime;
                if( time >= 1f ) {
                    if( curFPS < controlFPSLimit ) {
                        lowFPSTime += Mathf.Min( time, 2f );
                        if( lowFPSTime >= (float)controlFPSTime ) {
                            break;
                        }
                    } else {
                        lowFPSTime = 0f;
                    }
                    time -= 1f;
                    curFPS = 0;
                }
            }
            yield return null;
        }

        // The hint is marked shown and saved only after it finishes, so an interrupted hint can
        // appear again.
        RadicalRoutine hintTimer = IgGuideDialog.StartGuideCoroutine( IgGuideDialog.ShowLowFPSHint() );
        while( !hintTimer.finished )
            yield return null;

        shownLowFPSInfo = true;
        Save();
    }

    private IEnumerator ControlFPSTest() {
        while( true ) {
            RadicalRoutine hintTimer = IgGuideDialog.StartGuideCoroutine( IgGuideDialog.ShowLowFPSHint() );
            while( !hintTimer.finished )
                yield return null;

            var wait = new IgMissionScript.WaitForSeconds(3);
            while( !wait.finished )
                yield return null;
        }
    }
    /// <summary>
    /// Process returning false means the coroutine has finished, and clearing the field stops
    /// further calls.
    /// </summary>
    void Update() {
        if( waitChangeQuality != null )
            if( !waitChangeQuality.Process() )
                waitChangeQuality = null;
        
        if( controlQualityFPS != null )
            if( !controlQualityFPS.Process() )
                controlQualityFPS = null;
    }

    private void ForStoreInProfileFields( Action< FieldInfo > f ) {
        // The Instance flag excludes static and const members, so only per-object settings are
        // stored.
        FieldInfo[] list = GetType().GetFields( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic );
        foreach( var field in list ) {
            if( ! Attribute.IsDefined( field, typeof( StoreInProfile ) ) )
                continue;

            f( field );
        }
    }

    /// <summary>
    /// True while either lock is held, input is disabled, a tutorial blocks hints, any listed
    /// dialog or panel is showing, the Team2 side has the turn, or the mission is paused. Each
    /// &amp;&amp; pair forms one condition, because &amp;&amp; binds tighter than ||.
    /// </summary>
    public bool blockControlFPSHint {
        get {
            if( (bool)lockControlFPSHint ||
                    (bool)lockControlFPS ||
                    ( IgInput.isInstantiated && !IgInput.i.IsEnabled ) ||
                    IgTutorialHacks.blockHints ||
                    IgNotificationUI.isInstantiated && IgNotificationUI.i.isShows ||
                    IgShareDialog.isInstantiated && IgShareDialog.i.IsShow ||
                    IgEnergyPanel.isInstantiated && IgEnergyPanel.i.IsShowBuy ||
                    IgMoneyShop.isInstantiated && IgMoneyShop.i.isShow ||
                    IgCloudRestoreDialog.isInstantiated && IgCloudRestoreDialog.i.IsActivated ||
                    IgMessageBox.isInstantiated && IgMessageBox.i.isActive ||
                    IgMessageBoxDialog.isInstantiated && IgMessageBoxDialog.i.IsShow ||
                    IgSpecialReward.isShow ||
                    IgChestStorageButton.isInstantiated && IgChestStorageButton.i.storage.IsShow ||
                    IgGame.isInstantiated && ( IgGame.i.combat.side == IgUnit.Side.Team2 || (bool)IgGame.i.pauseByMission ) ||
                    IgGamePauseMenu.isInstantiated && IgGamePauseMenu.i.isShow ||
                    IgUnitInfoScene.isInstantiated && IgUnitInfoScene.i.isActive ||
                    IgUnitInfoLong.isInstantiated && IgUnitInfoLong.i.IsShow
              )
                return true;
            return false;
        }
    }
}
