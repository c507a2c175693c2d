/*
 * Stores game data as encrypted, serialized strings in PlayerPrefs and keeps one cloud copy in
 * step. A Save sets a sync deadline that SyncThread polls each frame. ForceSync, also run on focus
 * loss and quit, then uploads unless the cloud copy is newer. LoadThread fetches the cloud blob
 * every few seconds and passes it to CheckCloudData, which starts a retrying coroutine to show the
 * restore dialog when the cloud copy should win. The dialog either copies cloud data into the
 * local keys or overwrites the cloud.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Text;
using System.Runtime;
using System.Globalization;
using System.Collections.Generic;

public partial class IgPrefs : IgSingletonMonoBehaviourAuto<IgPrefs> {

    /// <summary>
    /// Prefix that every cloud blob starts with; ParseCloudDataHeader rejects any string without
    /// it.
    /// </summary>
    const string magic = "MGCK";
    const float syncPeriod = 5f;
    /// <summary>
    /// PlayerPrefs key holding the tick count of the last cloud write or restore, written by
    /// ReplaceDataInCloud and GetDataFromCloud.
    /// </summary>
    public const string storedTimeKey = "STORED_DATE_AND_TIME";
    const string iCloudKey = "STORED_DATA";
    const bool debugSaveToFile = false;
    public static event Action OnSave;
    public static bool forceGetCloud = false;
    /// <summary>
    /// Once BlockSave sets it, nothing here clears it. Save then reports success without writing,
    /// CanReplaceDataInCloud returns false, GetDataFromCloud fails and the dialog is never shown.
    /// </summary>
    static bool blockedSave = false;
    /// <summary>
    /// Written as hex in the header; cloud data with a higher version is neither loaded nor
    /// overwritten.
    /// </summary>
    static int version { get { return IgApp.bundleVersionNumber; } }
    /// <summary>
    /// Time.realtimeSinceStartup deadline for the next sync; any negative value means nothing is
    /// pending.
    /// </summary>
    static float needSyncData = -1;
    static float needSyncDataDelay = 3;
    static bool canSaveInCloud { get { return IgSingletonClassic<IgGameOptions>.isInstantiated && IgSingletonClassic<IgGameOptions>.i.saveInICloud; } }
    static bool checkedCloudData = false;
    static bool shownCanNotReplaceDataInCloud = false;
    /// <summary>
    /// Starts true so ForceSync and CheckCloudData do nothing until it is cleared after the first
    /// cloud fetch.
    /// </summary>
    static bool loadingCloudData = true;
    /// <summary>
    /// Last blob from NerdGPG.LoadFromCloud, served by GetCloudKey; set to null when no player ID
    /// is known.
    /// </summary>
    static string loadedCloudData = null;
    static string cloudPlayerID = null;
    /// <summary>
    /// 4 prefix characters + 2 hex version digits + 16 hex timestamp digits = 22; the base64
    /// payload starts at this index.
    /// </summary>
    static readonly int headerSize = magic.Length+2+16;
    public static bool isCloudEnabled { get { if(!canSaveInCloud) return false; return isCloudAvailabe; } }
    public static bool isCloudAvailabe {
        get {
            var isIOS = false;
            if(isIOS) return true;
            return NerdGPG.IsLoggedIn();
        }
    }
    public static DateTime iCloudTimestamp { get; private set; }
    public static DateTime localTimestamp { get; private set; }

    /// <summary>
    /// Payload stored after the header. Each store is re-encrypted with a combined key. flurryId
    /// carries the local encryption key in scrambled form so a restore can rebuild that combined
    /// key.
    /// </summary>
    [SaveGameSerialize]
    class iCloudKeyData {
        public DateTime time;
        public byte[] profile = null;
        public byte[] stats = null;
        public byte[] achivements = null;
        public string savedMission = null;
        public string flurryId = null;
    }

    /// <summary>
    /// Each call moves the deadline to now plus needSyncDataDelay, so saves at 10.0 s, 11.0 s and
    /// 12.0 s give one sync at 15.0 s.
    /// </summary>
    public static void NeedSyncData() {
        if(!IgSingletonClassic<IgGameOptions>.isInstantiated) return;
        if(!isCloudEnabled) return;
        needSyncData = Time.realtimeSinceStartup + needSyncDataDelay;
    }
    public static void BlockSave() { blockedSave = true; }
    public static bool IsBlockedSave() { return blockedSave; }

    /// <summary>
    /// Returns false if serializing, encrypting or storing throws. While saving is blocked it
    /// returns true without writing, so callers see success.
    /// </summary>
    public bool Save(string tag, object data) {
        if(blockedSave) return true;
        try {
            string result = IgEncrypt.EncryptWithPrefix(Serialization.UnitySerializer.SerializeForDeserializeInto(data));
            SetString(tag, result);
            NeedSyncData();
            return true;
        }
        catch(System.Exception) {
        }
        return false;
    }

    /// <summary>
    /// Fills the existing object rather than creating one. Returns false when the key is missing or
    /// empty, decryption yields null, or any step throws.
    /// </summary>
    public bool Load(string tag, object data) {
        try {
            var saveString = GetString(tag, null);
            if(!String.IsNullOrEmpty(saveString)) {
                bool ignored;
                var buffer = IgEncrypt.DecryptIfNeed(saveString, out ignored);
                if(buffer != null) {
                    Serialization.UnitySerializer.DeserializeInto(buffer, data);
                    return true;
                }
            }
        }
        catch(System.Exception) {
        }
        return false;
    }

    public static void OnSaveData() {
        if(OnSave != null) OnSave();
    }

    public static void SetString(string tag, string data) {
        PlayerPrefs.SetString(tag, data ?? String.Empty);
    }

    public static string GetString(string tag, string def = null) {
        string result = null;
        result = PlayerPrefs.GetString(tag, def);
        return result;
    }

    public static void Flush() {
        IgUtils.PlayerPrefsSave();
    }

    public override bool Awake() {
        if(!base.Awake()) return false;
        Util.DontDestroyOnLoad(gameObject);
        return true;
    }

    #region iCloud

    static string GetDebugCloudFilePath() {
        return Application.persistentDataPath+"/icloudfile.dat";
    }

    /// <summary>
    /// With isIOS false, the value goes to NerdGPG slot 0, the slot LoadThread reads.
    /// </summary>
    static void SetCloudKey(string val) {
        bool isIOS = false;
        if(!isIOS) {
            NerdGPG.SaveToCloud(0, val);
            return;
        }
        var filePath = GetDebugCloudFilePath();
        if(System.IO.File.Exists(filePath)) System.IO.File.Delete(filePath);
        using(var streamWriter = System.IO.File.CreateText(filePath)) {
            streamWriter.WriteLine(val);
        }
    }

    static string GetCloudKey() {
        bool isIOS = false;
        if(!isIOS) {
            return loadedCloudData;
        }
        var filePath = GetDebugCloudFilePath();
        if(!System.IO.File.Exists(filePath)) return null;
        using(var streamReader = System.IO.File.OpenText(filePath)) {
            return streamReader.ReadLine();
        }
    }

    /// <summary>
    /// Version 7 yields "MGCK07" followed by sixteen hex digits of ToBinary, which also keeps the
    /// DateTimeKind.
    /// </summary>
    static string MakeCloudDataHeader(DateTime _timestamp) {
        return magic+version.ToString("X2")+_timestamp.ToBinary().ToString("X16");
    }

    /// <summary>
    /// Null, too-short or unprefixed data returns false with version 0 and DateTime.MinValue;
    /// otherwise the fixed-width fields are read back.
    /// </summary>
    static bool ParseCloudDataHeader(string _data, out int _version, out DateTime _timestamp) {
        if(_data == null || _data.Length < headerSize || !_data.StartsWith(magic)) {
            _version = 0;
            _timestamp = DateTime.MinValue;
            return false;
        }
        _version = int.Parse(_data.Substring(magic.Length, 2), NumberStyles.HexNumber);
        long ticks = long.Parse(_data.Substring(magic.Length+2, 16), NumberStyles.HexNumber);
        _timestamp = DateTime.FromBinary(ticks);
        return true;
    }

    /// <summary>
    /// Returns null when the header is unreadable, the version is newer or decoding throws. In the
    /// newer-version case the timestamp is still set from the header.
    /// </summary>
    static iCloudKeyData GetCloudData(out DateTime timestamp) {
        timestamp = DateTime.MinValue;
        try {
            var saved = GetCloudKey();
            int cloudVersion;
            var hasCloud = ParseCloudDataHeader(saved, out cloudVersion, out timestamp);
            if(!hasCloud || cloudVersion > version) {
                return null;
            }
            var data = new iCloudKeyData();
            Serialization.UnitySerializer.DeserializeInto(Convert.FromBase64String(saved.Substring(headerSize)), data);
            data.time = timestamp;
            return data;
        }
        catch(Exception) {}
        return null;
    }

    /// <summary>
    /// True when the cloud holds no readable blob; false when saving is blocked or the blob came
    /// from a newer version.
    /// </summary>
    public static bool CanReplaceDataInCloud() {
        if(blockedSave) return false;
        string saved = GetCloudKey();
        int cloudVersion;
        DateTime timestamp;
        var hasCloud = ParseCloudDataHeader(saved, out cloudVersion, out timestamp);
        if(!hasCloud) return true;
        return (cloudVersion <= version);
    }

    /// <summary>
    /// False when cloud is off, empty or from a newer version, and true when no local timestamp
    /// exists. Otherwise true only when the cloud time is later, with forceGetCloud forcing one
    /// true answer.
    /// </summary>
    public static bool DataInCloudIsNewest() {
        if(!isCloudEnabled) return false;
        var saved = GetCloudKey();
        int cloudVersion;
        DateTime cloudTimestamp;
        var hasCloud = ParseCloudDataHeader(saved, out cloudVersion, out cloudTimestamp);
        if(!hasCloud) return false;
        if(cloudVersion > version) return false;

        DateTime localTimestamp;
        var localDataTimestamp = LocalDataTimestamp(out localTimestamp);
        if(!localDataTimestamp) return true;

        if(cloudTimestamp > DateTime.UtcNow) {
        }
        if(localTimestamp > DateTime.UtcNow) {
        }

        IgPrefs.localTimestamp = localTimestamp;
        IgPrefs.iCloudTimestamp = cloudTimestamp;

        if(forceGetCloud) {
            forceGetCloud = false;
            return true;
        }

        return cloudTimestamp > localTimestamp;
    }

    /// <summary>
    /// Returns with the deadline still set when nothing is pending, no check has run or a load is
    /// in progress. Beyond that the deadline is cleared first, so a disabled or newer cloud drops
    /// the pending sync.
    /// </summary>
    public static void ForceSync() {
        if(needSyncData < 0) return;
        if(!checkedCloudData) return;
        if(loadingCloudData) return;
        needSyncData = -1;
        if(!isCloudEnabled) return;
        if(DataInCloudIsNewest()) return;
        ReplaceDataInCloud();
    }

    /// <summary>
    /// Returns silently when replacing isn't allowed, the key is blank or there is no player ID.
    /// The combined key is the local key followed by the player ID, and each store is re-encrypted
    /// from one to the other.
    /// </summary>
    static void ReplaceDataInCloud() {
        if(!CanReplaceDataInCloud()) return;
        var data = new iCloudKeyData();
        var encryptionKey = IgEncrypt.encryptionKey;
        if(encryptionKey.IsBlank()) return;
        var allKey = encryptionKey;
        var playerID = NerdGPG.GetPlayerID();
        if(String.IsNullOrEmpty(playerID)) return;
        allKey += playerID;

        data.profile = IgEncrypt.ReEncrypt(GetString(IgPlayerProfile.PREFS_KEY, null), encryptionKey, allKey);
        data.stats = IgEncrypt.ReEncrypt(GetString(IgStats.PREFS_KEY, null), encryptionKey, allKey);
        data.achivements = IgEncrypt.ReEncrypt(GetString(IgAchievementsManager.PREFS_KEY, null), encryptionKey, allKey);
        data.savedMission = IgEncrypt.ReEncryptLevel(GetString("_SAVE_GAME_", null), encryptionKey, allKey);
        data.flurryId = Convert.ToBase64String(IgEncrypt.EncryptBytes(IgEncrypt.SimpleCrypt(encryptionKey.ToBytesArray()), IgEncrypt.MakeKeyArray("maybe to spain"), null));
        data.time = DateTime.UtcNow;
        try {
            var newSaveString = MakeCloudDataHeader(data.time)+Convert.ToBase64String(Serialization.UnitySerializer.SerializeForDeserializeInto(data));
            SetCloudKey(newSaveString);
        }
        catch(System.Exception) {

        }
        
        // Runs even if the cloud write threw; both timestamps become the payload time.
        var newTime = data.time.Ticks.ToString();
        SetString(storedTimeKey, newTime);
        Flush();

        localTimestamp = data.time;
        iCloudTimestamp = data.time;
    }

    /// <summary>
    /// The header time and the cleared deadline are stored before any check, so they hold even when
    /// this returns false. Decrypting finishes before any local key is written, so a failure there
    /// leaves the keys untouched.
    /// </summary>
    static bool GetDataFromCloud() {
        DateTime timestamp;
        var data = GetCloudData(out timestamp);
        localTimestamp = iCloudTimestamp = timestamp;
        SetString(storedTimeKey, localTimestamp.Ticks.ToString());
        Flush();
        needSyncData = -1;
        if(data == null) return false;
        if(blockedSave) return false;
        if(data.flurryId.IsBlank()) return false;

        string p, s, a;
        string level;
        try {
            var allKey = IgEncrypt.SimpleDecrypt(IgEncrypt.DecryptBytes(Convert.FromBase64String(data.flurryId), IgEncrypt.MakeKeyArray("maybe to spain"), null)).FromBytesArray();
            allKey += cloudPlayerID;

            p = IgEncrypt.ReEncryptWithPrefix(data.profile, allKey);
            s = IgEncrypt.ReEncryptWithPrefix(data.stats, allKey);
            a = IgEncrypt.ReEncryptWithPrefix(data.achivements, allKey);
            level = IgEncrypt.ReEncryptLevel(data.savedMission, allKey, IgEncrypt.encryptionKey);
        }
        catch(System.Exception) {
            return false;
        }

        IgGame.ClearContinueGame();
        SetString(IgPlayerProfile.PREFS_KEY, p);
        SetString(IgStats.PREFS_KEY, s);
        SetString(IgAchievementsManager.PREFS_KEY, a);
        SetString("_SAVE_GAME_", level);
        IgGame.SuccessTryContinueGame();
        Flush();

        // Singletons reload from the new prefs. Clearing needSyncData afterwards drops any sync
        // these calls schedule.
        IgSingletonClassic<IgPlayerProfile>.i.Load();
        IgSingletonClassic<IgStats>.i.Load();
        IgSingletonClassic<IgAchievementsManager>.i.Merge();
        IgSingletonClassic<IgAchievementsManager>.i.Save();
        needSyncData = -1;
        return true;
    }
    #endregion
    
    static void OnFocus(bool focused) {
        if(!focused) ForceSync();
    }

    void Start() {
        bool isIOS = false;
        if(isIOS) {
            loadingCloudData = false;
            IgSingletonMonoBehaviourAuto<IgApp>.i.onFocus += OnFocus;
            IgSingletonMonoBehaviourAuto<IgApp>.i.onQuit += ForceSync;
            base.StartCoroutine(SyncThread());
            base.StartCoroutine(CheckThread());
            return;
        }
        IgSingletonMonoBehaviourAuto<IgApp>.i.onFocus += OnFocus;
        IgSingletonMonoBehaviourAuto<IgApp>.i.onQuit += ForceSync;
        base.StartCoroutine(SyncThread());
        base.StartCoroutine(LoadThread());
    }

    IEnumerator FirstCheckThread() {
        while(true) {
            if(IgSingletonClassic<IgGameOptions>.isInstantiated && isCloudEnabled) {
                CheckCloudData();
                break;
            }
            yield return new WaitForSeconds(0.5f);
        }
    }

    /// <summary>
    /// While cloud is enabled, fetches slot 0 every syncPeriod seconds, ends loadingCloudData, and
    /// caches the blob and player ID. It drops the blob when there is no player ID, and
    /// CheckCloudData runs after every fetch.
    /// </summary>
    IEnumerator LoadThread() {
        while(true) {
            if(IgSingletonClassic<IgGameOptions>.isInstantiated && isCloudEnabled) {
                var result = new NerdGPG.CloudLoadResult();
                yield return StartCoroutine(NerdGPG.LoadFromCloud(0, result));
                loadingCloudData = false;
                loadedCloudData = result.data;
                cloudPlayerID = NerdGPG.GetPlayerID();
                if(String.IsNullOrEmpty(cloudPlayerID)) loadedCloudData = null;
                
                CheckCloudData();
            }
            yield return new WaitForSeconds(syncPeriod);
            yield return null;
        }
    }

    static IEnumerator SyncThread() {
        while(true) {
            if(canSaveInCloud) if(needSyncData >= 0 && needSyncData <= Time.realtimeSinceStartup) ForceSync();
            yield return null;
        }
    }

    static IEnumerator CheckThread() {
        while(true) {
            if(canSaveInCloud) CheckCloudData();
            yield return new WaitForSeconds(1f);
        }
    }

    static bool tryingToShowSyncCloudDialog = false;

    /// <summary>
    /// Marks the first check done, which ForceSync waits for. Starts the dialog coroutine when the
    /// cloud is newer, or when it can't be replaced and the deny message hasn't shown; the flag
    /// allows one coroutine at a time.
    /// </summary>
    static void CheckCloudData() {
        if(loadingCloudData) return;
        if(!isCloudEnabled) return;
        if(!checkedCloudData) {
            checkedCloudData = true;
        }
        if(DataInCloudIsNewest() || (!CanReplaceDataInCloud() && !shownCanNotReplaceDataInCloud)) {
            if(!tryingToShowSyncCloudDialog) {
                tryingToShowSyncCloudDialog = true;
                IgPrefs.i.StartCoroutine(TryShowSyncCloudDialogThread());
            }
        }
    }

    /// <summary>
    /// Retries each second, and gives up and clears the flag if cloud turns off or loadingCloudData
    /// is true. After a show the flag stays set until a dialog callback clears it.
    /// </summary>
    static IEnumerator TryShowSyncCloudDialogThread() {
        while(!TryShowSyncCloudDialog()) {
            yield return new WaitForSeconds(1f);
            if(!isCloudEnabled) {
                tryingToShowSyncCloudDialog = false;
                yield break;
            }
            if(loadingCloudData) {
                tryingToShowSyncCloudDialog = false;
                yield break;
            }
        }
    }

    /// <summary>
    /// Returns false to retry unless the dialog is available, input is free, saving isn't blocked
    /// and the game is in unpaused combat or a main menu allowing it. In combat it pauses and shows
    /// the abort text, and the callbacks resume.
    /// </summary>
    static bool TryShowSyncCloudDialog() {
        if(!IgCloudRestoreDialog.isAvailable) return false;
        if(UIManager.instance.blockInput) return false;
        if(UIManager.instance.IsAnyPointerActive()) return false;
        if(blockedSave) return false;
        var messageToShow = IgLocTag.GUI_SYNC_ICLOUD;
        var needResume = false;
        if(IgGame.isInstantiated) {
            if(!IgCombatUI.isInstantiated) return false;
            if(!IgCombat.isInstantiated) return false;
            if(!IgGame.isInstantiated) return false;
            if(IgGame.i.gameState != IgGameState.COMBAT) return false;
            if(IgCombatUI.i.isPaused) return false;
            IgCombatUI.i.PauseGame();
            needResume = true;
            messageToShow = IgLocTag.GUI_SYNC_ICLOUD_ABORT;
        }
        else {
            if(IgMainMenu_Logic.isInstantiated) {
                if(!IgMainMenu_Logic.i.canShowCloudDialog) return false;
            }
            else return false;
        }
        if(!CanReplaceDataInCloud() && !shownCanNotReplaceDataInCloud) {
            shownCanNotReplaceDataInCloud = true;
            IgCloudRestoreDialog.i.ShowDeny(() => {
                if(needResume) if(IgCombatUI.isInstantiated) IgCombatUI.i.ResumeGame();
                tryingToShowSyncCloudDialog = false;
            });
            return true;
        }
        // The first callback restores and reloads, skipping resume since a load follows, or shows
        // an error and resumes. The second callback overwrites the cloud with local data.
        IgCloudRestoreDialog.i.Show(messageToShow, () => {
            if(GetDataFromCloud()) {
                if(IgGame.CheckCanContinueGame()) IgGame.ContinueGameLoadWithUI();
                else IgMissionLoader.LoadMainMenu(null, IgGameState.INIT);
                tryingToShowSyncCloudDialog = false;
            }
            else {
                IgCloudRestoreDialog.i.ShowError(() => {
                    if(needResume) if(IgCombatUI.isInstantiated) IgCombatUI.i.ResumeGame();
                    tryingToShowSyncCloudDialog = false;
                });
            }
        }, () => {
            ReplaceDataInCloud();
            needSyncData = -1;
            if(needResume) if(IgCombatUI.isInstantiated) IgCombatUI.i.ResumeGame();
            tryingToShowSyncCloudDialog = false;
        });
        return true;
    }


    public static void EraseCloudData() {
    }
}
