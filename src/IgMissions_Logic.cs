/// <summary>
/// Runs the mission-selection screen: a row of pack buttons, a scrolling list of mission rows for
/// the selected pack, and an info panel that shows a mission's map, teams and variants, or buy and
/// unlock prices when content is closed. ShowMissions picks a default selection, PackClick rebuilds
/// the list, and ClickMissionButton or UpdateInfoPanel fills the info panel. The shared state
/// selectedPackId and selectedMissionId goes through GoOk, whose MissionClickException result
/// decides which panels appear and whether GO is enabled. Many refreshes run from a panel's
/// onDismissed callback. BuyClick spends currency; OnGOClick loads a mission or hands off through
/// MissionsNextClick.
/// </summary>
public class IgMissions_Logic : UnityEngine.MonoBehaviour {
    /// <summary>
    /// Raised by a MissionButton click; PackClick binds it to ClickMissionButton, where the bool
    /// arrives as userclick (true from a real tap).
    /// </summary>
    public delegate void ClickMissionButtonDelegate(string id, bool withUnUpdate);

    public delegate void MissionBackClickDelegate();

    /// <summary>
    /// Produced by GoOk. Member names also build localization keys through
    /// GetMissionClickExceptionTag, so renaming a member changes the key that is looked up.
    /// </summary>
    public enum MissionClickException {
        ALL_RIGHT,
        PREV_NO_COMPLITE,
        PACK_NO_BUY,
        PACK_CAP,
        NOT_SELECT_MISSION,
        BAD_TEAM,
        CONTENT_MISSION,
        MISSION_NO_BUY,
        NOT_AVAILABLE
    }

    public delegate void MissionsNextClickDelegate();

    /// <summary>
    /// Raised by PackButton after its click handler runs; Start binds it to SmallPackClick.
    /// </summary>
    public delegate void SmallPackClickDelegate(IgDatabase.MissionPack.Ident pack);
#region Class_MissionButton
    /// <summary>
    /// One row of the mission list, built from prefabMB in PackClick. Rows are reused across packs:
    /// Initial wires a row once, and SetInfo points it at another mission id each time the list is
    /// refilled.
    /// </summary>
    public class MissionButton {
        private RalreVoInputHelper btn;

        private string id;

        private SpriteText nam;

        private UnityEngine.Color32 cUC, cC;

        private UIPanel hideeffect;

        /// <summary>
        /// PackClick reassigns this to ClickMissionButton every time it refills the list.
        /// </summary>
        public ClickMissionButtonDelegate del;

        public IgAutoSetupIcon mod {
            get;
            private set;
        }

        public string Id { get { return id; } }

        /// <summary>
        /// Call once before SetInfo. It takes the first RalreVoInputHelper, IgAutoSetupIcon and
        /// UIPanel among the children, inactive ones included. It returns the list container so
        /// PackClick can add it to the scroll list. _cC later colours the name of capped missions
        /// and _cUC colours the name of every other mission.
        /// </summary>
        public UIListItemContainer Initial(UnityEngine.GameObject obj, UnityEngine.Color32 _cUC, UnityEngine.Color32 _cC) {
            this.cUC = _cUC;
            this.cC = _cC;
            btn = obj.GetComponentsInChildren<RalreVoInputHelper>(true)[0];
            // The handler reads id at click time, so it follows the mission that SetInfo assigned
            // last. It calls del only when the row is not already tapped, the id resolves to a
            // mission, and that mission's pack is available. The true argument marks the call as a
            // user click.
            btn.Clicked += delegate {
                IgDatabase.Mission mis = IgSingletonClassic<IgDatabase>.instance.GetMissionByIdentificator(id);
                if (del != null &&
                    !btn.Tap &&
                    mis != null &&
                    IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackAvailable(mis.pack.ident)) {
                    del(id, true);
                }
            };
            nam = RalreVoManager.GetComponent<SpriteText>(obj, "_name");
            mod = obj.GetComponentsInChildren<IgAutoSetupIcon>(true)[0];
            hideeffect = obj.GetComponentsInChildren<UIPanel>(true)[0];
            return obj.GetComponent<UIListItemContainer>();
        }

        /// <summary>
        /// Picks one icon key from profile state. CAP if the mission is not available. NEW if it
        /// was never played. EMPTY if it was played but not completed, or if it is a played
        /// skirmish. For a completed tutorial without lockDifficulty: SHIELD_COMPL when
        /// pack_progress is 0, else BULLET. Otherwise "BULLETS_" plus the difficulty enum name,
        /// e.g. "BULLETS_NORMAL". Assumes id resolves to a mission.
        /// </summary>
        public void SetInfo(string i) {
            id = i;
            IgDatabase.Mission mis = IgSingletonClassic<IgDatabase>.instance.GetMissionByIdentificator(id);
            nam.Text = IgSingletonClassic<IgLocalization>.instance.GetString(mis.GetNameTag());
            var str = string.Empty;
            if (!IgSingletonClassic<IgPlayerProfile>.instance.IsMissionAvailable(mis.ident)) {
                str = STAR_CAP;
            }
            else {
                if (IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPlayed(id)) {
                    if (!IgSingletonClassic<IgPlayerProfile>.instance.IsMissionComplete(id) || mis.skirmish) {
                        str = STAR_EMPTY;
                    }
                    else {
                        if (mis.isTutorial && !mis.lockDifficulty) {
                            if (mis.pack_progress == 0) {
                                str = SHIELD_COMPL;
                            }
                            else {
                                str = BULLET;
                            }
                        }
                        else {
                            str = "BULLETS_" + IgSingletonClassic<IgPlayerProfile>.instance.GetMissionDifficulty(id);
                        }
                    }
                }
                else {
                    str = STAR_NEW;
                }
            }
            if (!string.IsNullOrEmpty(str)) {
                mod.SetupIcon(str);
            }
            // Only capped rows lock their button and take the capped colour; every other state
            // unlocks the row, so a reused row does not keep a lock from an earlier pack.
            btn.Lock = (str == STAR_CAP);
            nam.SetColorRGB(str == STAR_CAP ? cC : cUC);
        }
        /// <summary>
        /// Tap marks the selected row, and the click handler ignores a row that is already tapped,
        /// so clicking the selected mission again does nothing.
        /// </summary>
        public void SetTapped(bool tap) {
            btn.Tap = tap;
        }

        /// <summary>
        /// PackClick hides every row this way before UpdateMissionsInfo refills them.
        /// </summary>
        public void Hide() {
            hideeffect.DismissImmediate();
        }
    }

#endregion
#region Class_VariantButton

    /// <summary>
    /// Inspector-filled slot for one mission variant choice. SetupVariantButtons shows and labels
    /// the first posvar.Length slots, and OnGOClick reads which one is tapped.
    /// </summary>
    [System.Serializable]
    public class VariantButton {
        public UnityEngine.GameObject obj;
        public RalreVoInputHelper btn;
        public IgLocalized varname;
    }

    #endregion
#region Class_PackPriceInfo
    /// <summary>
    /// Inspector-filled price display (amount text, currency icon, label) that SetPackPriceElement
    /// fills for the buy, unlock and small unlock prices.
    /// </summary>
    [System.Serializable]
    public class PackPriceInfo {
        public UnityEngine.GameObject obj;
        public SpriteText count;
        public IgAutoSetupIcon icon;
        public IgLocalized label;
    }

    #endregion
#region Class_PackButton

    /// <summary>
    /// One pack in the top row, bound to a mission pack by id. Initial wires the click and finds
    /// the icons, SetState refreshes visibility, lock and badges from the profile, and SetTap
    /// toggles the highlight.
    /// </summary>
    [System.Serializable]
    public class PackButton {
        public UnityEngine.GameObject obj;

        private RalreVoInputHelper btn;

        private IgAutoSetupIcon mod_l;

        private IgAutoSetupIcon mod_r;

        public IgAutoSetupIcon mod_d {
            get;
            private set;
        }

        /// <summary>
        /// The enabled flag of this sprite's renderer is the button's tapped state; SetState reads
        /// it and restores it after it changes the visibility of the whole object.
        /// </summary>
        private SimpleSprite tap_back;

        public IgDatabase.MissionPack.Ident id;

        private IgDatabase.MissionPack pack;

        private SmallPackClickDelegate del;

        /// <summary>
        /// True when the pack is installed but not available; SetState copies it into btn.Lock.
        /// </summary>
        private bool en;

        public bool Enabled {
            get {
                return en;
            }
        }

        /// <summary>
        /// Expects children named mod_l, mod_r, mod_d and tap_back; the icon fields stay null if
        /// the lookup returns null. It looks up pack data by id, so id must be set in the inspector
        /// before this runs.
        /// </summary>
        public void Initial() {
            var ar = RalreVoManager.GetComponent<IgAutoSetupIcon>(obj, "mod_l", "mod_r", "mod_d");
            if (ar != null) {
                mod_l = ar[0];
                mod_r = ar[1];
                mod_d = ar[2];
            }
            btn = RalreVoManager.GetComponent<RalreVoInputHelper>(obj);
            // The handler first calls SetMissionPackProgress with only the last flag set, and
            // redraws this button if that call returns true. It then forwards id to del, which is
            // SmallPackClick.
            btn.Clicked += delegate {
                if (IgSingletonClassic<IgPlayerProfile>.instance.SetMissionPackProgress(id, false, false, true)) {
                    SetState();
                }
                if (del != null) {
                    del(id);
                }
            };
            tap_back = RalreVoManager.GetComponent<SimpleSprite>(obj, "tap_back");
            SetTap(false);
            pack = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(id);
        }

        /// <summary>
        /// A pack that is not installed is hidden, input-blocked and left unlocked, and the method
        /// returns. For an installed pack the left icon is hidden. The bottom icon shows only when
        /// the pack is unavailable: CAP if it was never unlocked, SHOP otherwise. The right badge
        /// is NEW_GREEN for a pack that is not old, or NEW_RED for an old pack that still has an
        /// available, unplayed mission.
        /// </summary>
        public void SetState() {
            en = false;
            // Saved before SetRenderableRecursively changes the whole object, so the tap highlight
            // can be put back after the installed check.
            var tap = tap_back.gameObject.renderer.enabled;
            var installed = IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackInstalled(id);
            IgUtilsExtensions.SetRenderableRecursively(this.obj, installed);
            btn.block = !installed;
            if (!installed) {
                btn.Lock = en;
                return;
            }
            tap_back.gameObject.renderer.enabled = tap;
            mod_l.renderer.enabled = false;
            if (IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackAvailable(id)) {
                mod_d.renderer.enabled = false;
            }
            else {
                mod_d.renderer.enabled = true;
                en = true;
                if (!IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackWasUnlocked(id)) {
                    mod_d.SetupIcon(STAR_CAP);
                }
                else {
                    mod_d.SetupIcon(STAR_SHOP);
                }
            }
            btn.Lock = en;
            if (IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackOld(id)) {
                bool isNew = false;
                // Stops at the first available, unplayed mission; one such mission is enough for
                // the red badge.
                for (int i = 0; i < pack.missions.Length; i++) {
                    if (!IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPlayed(pack.missions[i].ident) &&
                        IgSingletonClassic<IgPlayerProfile>.instance.IsMissionAvailable(pack.missions[i].ident)) {
                        isNew = true;
                        break;
                    }
                }
                mod_r.renderer.enabled = isNew;
                if (isNew) {
                    mod_r.SetupIcon(STAR_NEW_RED);
                }
            }
            else {
                mod_r.renderer.enabled = true;
                mod_r.SetupIcon(STAR_NEW_GREEN);
            }
        }

        public void SetDelegate(SmallPackClickDelegate d) {
            del = d;
        }

        public void SetTap(bool tap) {
            tap_back.gameObject.renderer.enabled = tap;
        }

        /// <summary>
        /// Runs the same Clicked handler as a user tap, including SmallPackClick; MexClick uses it.
        /// </summary>
        public void EmulateClick() {
            btn.Click();
        }
    }

    #endregion

    /// <summary>
    /// Icon keys passed to IgAutoSetupIcon.SetupIcon; SetInfo also builds "BULLETS_" keys from
    /// difficulty names.
    /// </summary>
    private const string STAR_CAP = "CAP";

    private const string STAR_SHOP = "SHOP";

    private const string STAR_NEW_RED = "NEW_RED";
    private const string STAR_NEW_GREEN = "NEW_GREEN";

    /// <summary>
    /// The NEW state of a mission row uses the same red badge key as the pack buttons.
    /// </summary>
    private const string STAR_NEW = STAR_NEW_RED;

    private const string STAR_EMPTY = "EMPTY";

    private const string SHIELD_COMPL = "SHIELD_COMPL";

    private const string BULLET = "BULLET";

    public PackButton[] packButtons;
    public VariantButton[] variantButtons;

    /// <summary>
    /// Spacing in local x units between installed pack buttons; ArrangePackButtons centres the row
    /// on x = 0.
    /// </summary>
    public float packButtonsInterval = 160;

    /// <summary>
    /// Registered with RalreVoManager once in Start; its item count is kept equal to
    /// missionButtons.Count.
    /// </summary>
    public UIScrollList missionlist;

    public UnityEngine.Color32 missionUnCapColor = new UnityEngine.Color32(255, 225, 0, 255);

    public UnityEngine.Color32 missionCapColor = new UnityEngine.Color32(128, 128, 128, 255);

    /// <summary>
    /// PackClick grows or shrinks this list to the pack's mission count; element i always pairs
    /// with item i of missionlist.
    /// </summary>
    private System.Collections.Generic.List<MissionButton> missionButtons;

    public UnityEngine.GameObject prefabMB;

    public UIPanel goPanel;
    public RalreVoInputHelper goButton;
    public RalreVoInputHelper backButton;

    /// <summary>
    /// Drag scrolling is enabled only for packs with more missions than this, e.g. 7 missions with
    /// the default 6.
    /// </summary>
    public int maxMissionListDragSize = 6;

    public UIPanel listpanel;
    public UIPanel listUpdatePanel;
    public UIPanel updateInfoPanel;
    public UIPanel infoPanel;
    public UIPanel allpackspanel;
    public UIPanel allpacksEffectPanel;

    public RalreVoInputHelper bigpackbtn;
    public RalreVoInputHelper bigpacknamebtn;
    public SpriteText bigpackname;
    public UIStateToggleBtn imaps;
    public UnityEngine.GameObject skirmishElement;
    public IgListText idesc;
    public SpriteText ititle;

    public IgAutoSetupIcon[] characters;

    public UIPanel updateBigPackPanel;

    public UIPanel[] labelPanels;

    /// <summary>
    /// NONE until ShowMissions picks a pack on the first show.
    /// </summary>
    private IgDatabase.MissionPack.Ident selectedPackId;
    /// <summary>
    /// Empty means the pack itself is selected, so the info panel shows pack data and GoOk returns
    /// at best NOT_SELECT_MISSION.
    /// </summary>
    private string selectedMissionId = string.Empty;

    /// <summary>
    /// Lets ShowMissions run Start early without a second run, which would add the click handlers
    /// again.
    /// </summary>
    private bool wasStarted;

    /// <summary>
    /// True between ShowMissions and HideMissions; UpdatePacksState and VariantButtonClick do
    /// nothing while it is false.
    /// </summary>
    private bool isShow;

    /// <summary>
    /// Set after the first ShowMissions chooses a default selection; later shows keep whatever was
    /// selected before.
    /// </summary>
    private bool wasDefolt;

    public PackPriceInfo priceBuy;
    public PackPriceInfo priceUnlock;
    public PackPriceInfo priceUnlockSmall;
    public UnityEngine.GameObject downFull;
    public UnityEngine.GameObject downCompact;
    public UIPanel buyPanel;
    public RalreVoInputHelper buyButton;
    public IgLocalized buyLocalize;

    public UnityEngine.GameObject packs_arrowplace;
    public UnityEngine.GameObject missionlist_arrowplace;
    public UnityEngine.GameObject misdesc_arrowplace;
    public UnityEngine.GameObject go_arrowplace;
    public UnityEngine.GameObject diff_arrowplace;

    public MissionsNextClickDelegate MissionsNextClick;
    public MissionBackClickDelegate MissionBackClick;

    /// <summary>
    /// Set by the first buy click and cleared by the confirming click or by cancel; while set, the
    /// buy button shows the confirm label.
    /// </summary>
    private bool confirmState = false;

    public IgNoMoneyMessage noMoneyMessage;

    /// <summary>
    /// Set when OnGOClick starts loading a mission; it blocks further GO clicks and makes isIdle
    /// false.
    /// </summary>
    private bool loadMissionMode = false;

    public bool isIdle {
        get {
            return !loadMissionMode;
        }
    }

    /// <summary>
    /// One-time setup. It updates pack progress, wires the pack and variant buttons with only the
    /// first variant tapped, and lays out the packs. It hides the price elements and the info
    /// panels, and takes the last played mission id as the initial mission selection.
    /// </summary>
    private void Start() {
        if (wasStarted) {
            return;
        }
        wasStarted = true;
        IgSingletonMonoBehaviour<RalreVoManager>.instance.AddScroll(missionlist);
        IgSingletonClassic<IgPlayerProfile>.instance.UpdatePackProgress();
        for (int i = 0; i < packButtons.Length; i++) {
            packButtons[i].Initial();
            packButtons[i].SetDelegate(this.SmallPackClick);
            packButtons[i].SetState();
        }
        for (int i = 0; i < variantButtons.Length; i++) {
            // idx copies the loop variable, so each lambda captures its own index and not the
            // final value of i.
            int idx = i;
            variantButtons[i].btn.Clicked += () => VariantButtonClick(idx);
            variantButtons[i].btn.Tap = (idx == 0);
        }
        ArrangePackButtons();
        using (var tmpAct = new TemporaryActivate(imaps.gameObject)) {
            imaps.Start();
        }

        foreach (var item in characters) {
            using (var tempAct = new TemporaryActivate(item.gameObject)) {
                item.SetupIcon(null);
            }
        }

        RalreVoManager.SetEnableEZGUI(priceBuy.obj, false);
        RalreVoManager.SetEnableEZGUI(priceUnlock.obj, false);
        RalreVoManager.SetEnableEZGUI(priceUnlockSmall.obj, false);

        missionButtons = new System.Collections.Generic.List<MissionButton>();
        listpanel.DismissImmediate();
        updateInfoPanel.DismissImmediate();
        infoPanel.DismissImmediate();
        updateBigPackPanel.DismissImmediate();
        allpackspanel.DismissImmediate();
        bigpacknamebtn.Clicked += PackButtonClick;
        bigpackbtn.Clicked += PackButtonClick;
        // NONE makes the first ShowMissions choose a pack; the lastMission id set below may be
        // replaced there as well.
        selectedPackId = IgDatabase.MissionPack.Ident.NONE;
        selectedMissionId = IgSingletonClassic<IgPlayerProfile>.instance.lastMission;
        goPanel.DismissImmediate();
        buyButton.Clicked += BuyClick;
        buyPanel.DismissImmediate();

        noMoneyMessage.Hide();
    }

    /// <summary>
    /// Redraws every pack button and re-centres the installed ones. It is skipped while the screen
    /// is hidden; ShowMissions calls it on every show.
    /// </summary>
    private void UpdatePacksState() {
        if (!isShow) {
            return;
        }
        for (int i = 0; i < packButtons.Length; i++) {
            packButtons[i].SetState();
        }
        ArrangePackButtons();
    }

    /// <summary>
    /// The first time, the default comes from the mission in IgMissionLoader.Parameters if that
    /// mission is available. Failing that, it is the pack of lastMission when that mission is
    /// available, or TUTOR otherwise, with the mission picked by GetMissionId. Every show rebinds
    /// the back and GO buttons, brings in the panels, and shows either the selected mission or the
    /// pack info.
    /// </summary>
    public void ShowMissions() {
        if (!wasStarted) {
            Start();
        }
        isShow = true;
        UpdatePacksState();
        backButton.SetClickedAction(() => MissionBackClick());
        goButton.SetClickedAction(OnGOClick);
        // The effect panel's rotation is reset only when a challenge panel exists and is in its
        // HIDE state.
        if (IgSingletonMonoBehaviour<IgChallengePanel>.isInstantiated && 
            IgSingletonMonoBehaviour<IgChallengePanel>.instance.CurrentState == IgChallengePanel.StateOther.HIDE) {
            this.allpacksEffectPanel.gameObject.transform.localRotation = UnityEngine.Quaternion.identity;
        }
        allpackspanel.BringIn();
        listpanel.BringIn();
        if (!wasDefolt) {
            if (IgMissionLoader.Parameters != null &&
                IgMissionLoader.Parameters.mission != null &&
                IgMissionLoader.Parameters.mission.pack != null &&
                IgSingletonClassic<IgPlayerProfile>.instance.IsMissionAvailable(IgMissionLoader.Parameters.mission.ident)) {
                selectedPackId = IgMissionLoader.Parameters.mission.pack.ident;
                selectedMissionId = IgMissionLoader.Parameters.mission.ident;
            }
            // Runs only when the loader parameters set no pack; a pack chosen there keeps the
            // mission id that came with it.
            if (selectedPackId == IgDatabase.MissionPack.Ident.NONE) {
                IgDatabase.Mission mis = IgSingletonClassic<IgDatabase>.instance.GetMissionByIdentificator(IgSingletonClassic<IgPlayerProfile>.instance.lastMission);
                if (mis != null && IgSingletonClassic<IgPlayerProfile>.instance.IsMissionAvailable(mis.ident)) {
                    selectedPackId = mis.pack.ident;
                }
                else {
                    selectedPackId = IgDatabase.MissionPack.Ident.TUTOR;
                }
                selectedMissionId = GetMissionId(selectedPackId);
            }
            wasDefolt = true;
        }
        // PackClick(false) skips drawing pack info, because ClickMissionButton draws the mission
        // info right after it.
        if (!string.IsNullOrEmpty(selectedMissionId)) {
            PackClick(false);
            ClickMissionButton(selectedMissionId, false);
        }
        else {
            PackClick();
        }
        this.infoPanel.BringIn();
        this.goPanel.BringIn();
        // Turns the label panels on; HideMissions dismisses them one by one.
        RalreVoManager.SetStatePanels(labelPanels, true, false);
        IgStatistics.EventBgn("GUI Missions");
        IgGuideDialog.ShowMissionsAbout(packs_arrowplace, missionlist_arrowplace, misdesc_arrowplace);
        IgGuideDialog.ShowChestsInfo();
    }

    /// <summary>
    /// Selects the MEX pack by emulating a tap on its button, so the normal click path runs; does
    /// nothing if no button has that id.
    /// </summary>
    private void MexClick() {
        for (int i = 0; i < packButtons.Length; i++) {
            if (packButtons[i].id == IgDatabase.MissionPack.Ident.MEX) {
                packButtons[i].EmulateClick();
                return;
            }
        }
    }

    /// <summary>
    /// The statistics event is ended only if the screen was shown, which pairs it with EventBgn in
    /// ShowMissions.
    /// </summary>
    public void HideMissions() {
        if (isShow) {
            IgStatistics.EventEnd("GUI Missions");
        }
        isShow = false;
        this.allpackspanel.Dismiss();
        this.listpanel.Dismiss();
        this.updateInfoPanel.Dismiss();
        this.infoPanel.Dismiss();
        this.updateBigPackPanel.Dismiss();
        for (int i = 0; i < labelPanels.Length; ++i) {
            labelPanels[i].Dismiss();
        }
        this.buyPanel.Dismiss();
    }

    /// <summary>
    /// Taps the row whose Id matches and scrolls to it, untaps every other row and the pack-name
    /// button. A user click refreshes the info from updateInfoPanel's onDismissed, after the panel
    /// animates out. A call from code refreshes at once and skips the mission-complete guide.
    /// </summary>
    private void ClickMissionButton(string id, bool userclick) {
        if (string.IsNullOrEmpty(id)) {
            return;
        }
        selectedMissionId = id;
        for (int i = 0; i < missionlist.Count; i++) {
            if (id == missionButtons[i].Id) {
                missionButtons[i].SetTapped(true);
                missionlist.ScrollToItem(i, missionlist.positionEaseDuration);
            }
            else {
                missionButtons[i].SetTapped(false);
            }
        }
        bigpacknamebtn.Tap = false;
        if (userclick) {
            // The refresh waits for the dismiss animation; the handler is added each time before
            // Dismiss so that it fires when this dismissal ends.
            updateInfoPanel.onDismissed += () => UpdateInfoForMission(true);
            updateInfoPanel.Dismiss();
        }
        else {
            UpdateInfoForMission(false);
        }
    }

    /// <summary>
    /// GoOk decides the content. ALL_RIGHT shows the description and variants, removes buy elements
    /// and enables GO. MISSION_NO_BUY shows the mission's price in the compact layout with the buy
    /// panel. Any other code shows that code's localized message. The map uses the "mini" state for
    /// a tutorial mission with pack_progress 0, and the mission id as the state name otherwise.
    /// </summary>
    private void UpdateInfoForMission(bool userclick) {
        var mce = GoOk();
        IgDatabase.Mission mis = IgSingletonClassic<IgDatabase>.instance.GetMissionByIdentificator(selectedMissionId);
        if (mis.isTutorial && mis.pack_progress == 0) {
            imaps.SetToggleState("mini");
        }
        else {
            imaps.SetToggleState(selectedMissionId);
        }
        IgSingletonMonoBehaviour<RalreVoManager>.instance.SetProporcionalSize(imaps);
        RalreVoManager.SetEnableEZGUI(imaps.gameObject, true);
        RalreVoManager.SetEnableEZGUI(skirmishElement, mis.skirmish);
        SetupCharactersIcons(mis);
        // Resets every price element and restores the full layout before branching; only the
        // MISSION_NO_BUY branch switches to the compact one.
        RalreVoManager.SetEnableEZGUI(priceBuy.obj, false);
        RalreVoManager.SetEnableEZGUI(priceUnlock.obj, false);
        RalreVoManager.SetEnableEZGUI(priceUnlockSmall.obj, false);
        RalreVoManager.SetEnableEZGUI(downFull, true);
        RalreVoManager.SetEnableEZGUI(downCompact, false);
        
        // A mission with two or more variants gets an empty about text, and the variant buttons
        // take its place.
        bool visibleAbout = !MissionHasVariants(mis);
        IgLocalizationTag lt = visibleAbout ? mis.GetAboutTag() : IgLocalizationTag.empty;
        if (mce == MissionClickException.ALL_RIGHT) {
            idesc.SetTag(lt);
            SetupVariantButtons(mis);
            if (userclick && IgSingletonClassic<IgPlayerProfile>.instance.IsMissionComplete(selectedMissionId)) {
                IgGuideDialog.ShowMissionComplete(selectedMissionId);
            }
            HideUnlockPackElements();
        }
        else if (mce == MissionClickException.MISSION_NO_BUY) {
            // A single mission has only a buy price, so the unlock slot gets a default Price;
            // SetupBuyPanel then hides the unlock element.
            SetupBuyUnlockPanel(IgCurrencyConverter.GetMissionBuyPrice(mis), new IgCurrencyConverter.Price(),
                                IgLocTag.GUI_MISSION_PRICE_BUY, IgLocTag.GUI_MP_PRICE_UNLOCK);
            SetupBuyPanel(lt, IgLocTag.GUI_MP_BUY);
            RalreVoManager.SetStatePanel(buyPanel, true, false);
        }
        else {
            idesc.SetTag(GetMissionClickExceptionTag(mce));
            SetupVariantButtons(null);
            HideUnlockPackElements();
        }
        ititle.Text = IgSingletonClassic<IgLocalization>.instance.GetString(mis.GetNameTag());
        updateInfoPanel.BringIn();
        if (mce != MissionClickException.ALL_RIGHT) {
            // Any code other than ALL_RIGHT disables GO, and OnGOClick returns early on a disabled
            // button.
            goButton.BState = UIButton.CONTROL_STATE.DISABLED;
        }
        else {
            goButton.BState = UIButton.CONTROL_STATE.NORMAL;
        }
    }

    /// <summary>
    /// Builds the key from the enum name, e.g. PACK_CAP gives "GUI_MISSION_EXC_PACK_CAP".
    /// </summary>
    private static IgLocalizationTag GetMissionClickExceptionTag(MissionClickException exc) {
        return new IgLocalizationTag("GUI_MISSION_EXC_" + exc.ToString().ToUpper());
    }

    /// <summary>
    /// Upper-cases the variant, e.g. "a" gives "NAME_VARIANT_A".
    /// </summary>
    private static IgLocalizationTag GetMissionVariantTag(string variant) {
        return new IgLocalizationTag("NAME_VARIANT_" + variant.ToUpper());
    }

    /// <summary>
    /// Yields the localization tags this screen can show, paired with the text element that
    /// displays each where there is one. These are each mission's name (list row and title) and
    /// about tag, each pack's name and country tags, five of the exception tags, and the price
    /// labels.
    /// </summary>
    [LocalizationTag]
    private System.Collections.IEnumerator LocalizationTags() {
        var nam = RalreVoManager.GetComponent<SpriteText>(prefabMB, "_name");
        for (int i = 0; i < IgSingletonClassic<IgDatabase>.i.GetMissionsCount(); i++) {
            IgDatabase.Mission mis = IgSingletonClassic<IgDatabase>.i.GetMissionByIndex(i);
            yield return new IgLocalizationTagInfo(mis.GetNameTag(), nam);
            yield return new IgLocalizationTagInfo(mis.GetNameTag(), ititle);
            yield return mis.GetAboutTag();
        }

        foreach (IgDatabase.MissionPack pack in IgSingletonClassic<IgDatabase>.i.GetMissionPacks()) {
            yield return new IgLocalizationTagInfo(pack.GetNameTag(), bigpackname);
            yield return new IgLocalizationTagInfo(pack.GetNameTag(), ititle);
            yield return pack.GetCountryTags();
        }
        yield return GetMissionClickExceptionTag(MissionClickException.CONTENT_MISSION);
        yield return GetMissionClickExceptionTag(MissionClickException.NOT_SELECT_MISSION);
        yield return GetMissionClickExceptionTag(MissionClickException.PACK_CAP);
        yield return GetMissionClickExceptionTag(MissionClickException.PACK_NO_BUY);
        yield return GetMissionClickExceptionTag(MissionClickException.PREV_NO_COMPLITE);
        yield return new IgLocalizationTagInfo(IgLocTag.GUI_MP_PRICE_BUY, priceBuy.label);
        yield return new IgLocalizationTagInfo(IgLocTag.GUI_MISSION_PRICE_BUY, priceBuy.label);
        yield return new IgLocalizationTagInfo(IgLocTag.GUI_MP_PRICE_UNLOCK, priceUnlock.label);
    }

    /// <summary>
    /// Selects a pack with no mission. Once listUpdatePanel finishes dismissing, PackClick rebuilds
    /// the list and shows the pack info.
    /// </summary>
    public void UpdateInfo(IgDatabase.MissionPack.Ident ipack) {
        selectedPackId = ipack;
        listUpdatePanel.onDismissed += () => PackClick();
        selectedMissionId = string.Empty;
        listUpdatePanel.Dismiss();
        updateInfoPanel.Dismiss();
        updateBigPackPanel.Dismiss();
    }

    /// <summary>
    /// Ignores a click on the current pack. For an available pack it picks a mission with
    /// GetMissionId, then rebuilds the list and selects that mission after the list panel is
    /// dismissed; with no mission to pick it falls back to UpdateInfo. For an unavailable pack it
    /// clears the mission and shows pack info, and ClickMissionButton then returns at once on the
    /// empty id.
    /// </summary>
    private void SmallPackClick(IgDatabase.MissionPack.Ident ipack) {
        if (selectedPackId == ipack) {
            return;
        }

        selectedPackId = ipack;
        for (int i = 0; i < packButtons.Length; i++) {
            packButtons[i].SetTap(packButtons[i].id == selectedPackId);
        }
        if (IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackAvailable(selectedPackId)) {
            selectedMissionId = GetMissionId(selectedPackId);
            if (!string.IsNullOrEmpty(selectedMissionId)) {
                // selectedMissionId is read when the callback runs, not when it is registered.
                listUpdatePanel.onDismissed += () => {
                    PackClick(false);
                    ClickMissionButton(selectedMissionId, false);
                };
                listUpdatePanel.Dismiss();
                updateInfoPanel.Dismiss();
                updateBigPackPanel.Dismiss();

            }
            else {
                UpdateInfo(ipack);
            }
        }
        else {
            selectedMissionId = string.Empty;
            listUpdatePanel.onDismissed += () => {
                PackClick();
                ClickMissionButton(selectedMissionId, false);
            };
            listUpdatePanel.Dismiss();
            updateInfoPanel.Dismiss();
            updateBigPackPanel.Dismiss();
        }
    }

    /// <summary>
    /// Clicking the big pack image or name while a mission is selected untaps every row, clears the
    /// mission and shows pack info after the info panel is dismissed. When the pack is already the
    /// selection it does nothing.
    /// </summary>
    private void PackButtonClick() {
        if (string.IsNullOrEmpty(selectedMissionId))
            return;
        for (int i = 0; i < missionButtons.Count; i++) {
            missionButtons[i].SetTapped(false);
        }
        selectedMissionId = string.Empty;
        bigpacknamebtn.Tap = true;
        updateInfoPanel.onDismissed += UpdateInfoPanel;
        updateInfoPanel.Dismiss();
    }

    private void PackClick() {
        PackClick(true);
    }

    /// <summary>
    /// Returns early for an unknown pack. It matches the row pool to the pack's mission count,
    /// removing rows from the end or adding new ones from prefabMB, then refills every row. With
    /// updateinfo true it also shows pack info and scrolls to the top once the list is in; with
    /// false it only highlights the pack button and leaves the info panel to the caller.
    /// </summary>
    private void PackClick(bool updateinfo) {
        IgDatabase.MissionPack mp = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(selectedPackId);
        if (mp == null) {
            return;
        }

        int newCount = mp.missions.Length;
        if (missionButtons.Count > newCount) {
            // Runs once per surplus row and always removes the last one, so missionButtons and
            // missionlist stay the same length; going from 8 rows to 5 runs it three times.
            for (int i = missionButtons.Count, j = newCount; j < i; j++) {
                missionButtons.RemoveAt(missionButtons.Count - 1);
                UnityEngine.GameObject obj = ((IUIObject)missionlist.GetItem(missionlist.Count - 1)).gameObject;
                missionlist.RemoveItem(missionlist.Count - 1, false);
                IgSingletonMonoBehaviour<RalreVoManager>.instance.DestroyGameObject(obj);
            }
        }
        if (missionButtons.Count < newCount) {
            for (int i = missionButtons.Count; i < newCount; i++) {
                missionButtons.Add(new MissionButton());
                // The new row is parented to this object, wired once by Initial, and its container
                // is added to the scroll list at the same index as the MissionButton.
                missionlist.AddItem((IUIListObject)missionButtons[i].Initial(Radical.AddChild(this.gameObject, this.prefabMB.transform), missionUnCapColor, missionCapColor));
            }
        }

        // Compares the pack size with maxMissionListDragSize to decide whether the list can be
        // dragged.
        missionlist.TouchScroll = (newCount > maxMissionListDragSize);

        // The big pack image takes the pack ident's enum name as its state name.
        bigpackbtn.State = mp.ident.ToString();
        bigpackname.Text = IgSingletonClassic<IgLocalization>.instance.GetString(mp.GetNameTag());
        bigpacknamebtn.Tap = true;
        // Every row is untapped, rebound to ClickMissionButton and hidden before
        // UpdateMissionsInfo fills it.
        for (int j = 0; j < missionlist.Count; j++) {
            missionButtons[j].SetTapped(false);
            missionButtons[j].del = ClickMissionButton;
            missionButtons[j].Hide();
        }
        UpdateMissionsInfo(mp);
        updateBigPackPanel.BringIn();
        if (updateinfo) {
            UpdateInfoPanel();
            listUpdatePanel.onBroughtIn += () => missionlist.ScrollToItem(0, missionlist.positionEaseDuration);
        }
        else {
            for (int i = 0; i < packButtons.Length; i++) {
                packButtons[i].SetTap(packButtons[i].id == selectedPackId);
            }
        }
        listUpdatePanel.BringIn();
    }

    /// <summary>
    /// Row j shows mission j; this relies on PackClick having matched the row count to
    /// pack.missions.Length.
    /// </summary>
    private void UpdateMissionsInfo(IgDatabase.MissionPack pack) {
        for (int j = 0; j < missionlist.Count; j++) {
            missionButtons[j].SetInfo(pack.missions[j].ident);
        }
    }

    /// <summary>
    /// A single entry in posvar counts as no variants; only two or more do.
    /// </summary>
    private bool MissionHasVariants(IgDatabase.Mission miss) {
        return miss != null && miss.posvar != null && miss.posvar.Length > 1;
    }

    /// <summary>
    /// Makes button indx the only tapped one among the first posvar.Length buttons. It is ignored
    /// while hidden or when the selected mission has no variants. OnGOClick reads this tap state.
    /// </summary>
    private void VariantButtonClick(int indx) {
        if (!isShow) {
            return;
        }
        IgDatabase.Mission miss = IgSingletonClassic<IgDatabase>.i.GetMissionByIdentificator(selectedMissionId);
        if (!MissionHasVariants(miss)) {
            return;
        }
        for (int i = 0; i < variantButtons.Length && i < miss.posvar.Length; ++i) {
            variantButtons[i].btn.Tap = (i == indx);
        }
    }

    /// <summary>
    /// Shows one labelled button per variant, up to the number of buttons, and hides the rest; a
    /// null or single-variant mission hides all of them. E.g. 3 variants and 4 buttons: buttons 0
    /// to 2 are labelled and button 3 is hidden.
    /// </summary>
    private void SetupVariantButtons(IgDatabase.Mission miss) {
        bool hasVariants = MissionHasVariants(miss);
        int cnt = hasVariants ? miss.posvar.Length : -1;
        for (int i = 0; i < variantButtons.Length; i++) {
            bool enable = hasVariants && (i < cnt);
            RalreVoManager.SetEnableEZGUI(variantButtons[i].obj, enable);
            if (!enable) {
                continue;
            }
            variantButtons[i].varname.Localize(GetMissionVariantTag(miss.posvar[i]));
        }
    }

    /// <summary>
    /// Shows the selected pack itself: the first mission's map, no teams or variants, GO disabled.
    /// For PACK_NO_BUY, or PACK_CAP with a positive unlock price, it explains why the pack is
    /// closed. Until TUTOR is generally completed this is text only; after that the prices and buy
    /// panel appear too. Any other code shows the pack's country description.
    /// </summary>
    private void UpdateInfoPanel() {
        IgDatabase.MissionPack mp = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(selectedPackId);
        if (mp == null) {
            return;
        }

        for (int i = 0; i < packButtons.Length; i++) {
            packButtons[i].SetTap(packButtons[i].id == selectedPackId);
        }

        if (mp.missions.Length > 0) {
            imaps.SetToggleState(mp.missions[0].ident);
        }

        IgSingletonMonoBehaviour<RalreVoManager>.instance.SetProporcionalSize(imaps);

        RalreVoManager.SetEnableEZGUI(skirmishElement, false);
        SetupCharactersIcons(null);
        SetupVariantButtons(null);

        MissionClickException mce = GoOk();
        var mceCondiPackNoBuy = mce == MissionClickException.PACK_NO_BUY;

        IgCurrencyConverter.Price mpriceUnlock = IgCurrencyConverter.GetMissionPackUnlockPrice(mp);
        // A PACK_CAP pack whose unlock price is 0 falls through to the plain description branch.
        var mceCondiPackCap = mce == MissionClickException.PACK_CAP && mpriceUnlock.price > 0;

        if (mceCondiPackCap || mceCondiPackNoBuy) {
            if (!IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackGeneralCompleted(IgDatabase.MissionPack.Ident.TUTOR)) {
                HideUnlockPackElements();
                if (mceCondiPackNoBuy) {
                    idesc.SetTag(mp.GetCountryTag());
                }
                else if (mceCondiPackCap) {
                    // The localized PACK_CAP text is a format string: {0} gets the profile's
                    // current condition value and {1} the total, e.g. 3 and 5.
                    string desc = IgSingletonClassic<IgLocalization>.instance.GetString(GetMissionClickExceptionTag(mce));
                    int cur = IgSingletonClassic<IgPlayerProfile>.instance.GetMissionPackCondition(mp.condition);
                    int all = IgSingletonClassic<IgPlayerProfile>.instance.GetMissionPackEntirety(mp.condition);
                    desc = string.Format(desc, cur, all);
                    idesc.SetString(desc);
                }
            }
            else {
                // desc is filled only in the PACK_CAP branch below.
                string desc = null;
                IgCurrencyConverter.Price mpriceBuy = IgCurrencyConverter.GetMissionPackBuyPrice(mp);
                SetupBuyUnlockPanel(mpriceBuy, mpriceUnlock,
                                    IgLocTag.GUI_MP_PRICE_BUY, IgLocTag.GUI_MP_PRICE_UNLOCK);
                if (mceCondiPackNoBuy) {
                    SetupBuyPanel(mp.GetCountryTag(), IgLocTag.GUI_MP_BUY);
                }
                else if (mceCondiPackCap) {
                    desc = IgSingletonClassic<IgLocalization>.instance.GetString(GetMissionClickExceptionTag(mce));
                    int cur = IgSingletonClassic<IgPlayerProfile>.instance.GetMissionPackCondition(mp.condition);
                    int all = IgSingletonClassic<IgPlayerProfile>.instance.GetMissionPackEntirety(mp.condition);
                    desc = string.Format(desc, cur, all);
                    // Adds the unlock message on a new line under the progress text.
                    desc += '\n' + IgSingletonClassic<IgLocalization>.instance.GetString(IgLocTag.GUI_MISSION_PACK_UNL_MESS);
                    idesc.SetString(desc);
                    // For a capped pack only the unlock price is shown, and the buy button is
                    // relabelled as unlock.
                    RalreVoManager.SetEnableEZGUI(priceBuy.obj, false);
                    RalreVoManager.SetEnableEZGUI(priceUnlock.obj, true);
                    buyLocalize.Localize(IgLocTag.GUI_MP_UNLOCK);
                }
                // The buy panel opens in both the no-buy and the capped case.
                RalreVoManager.SetStatePanel(buyPanel, true, false);
            }
        }
        else {
            RalreVoManager.SetEnableEZGUI(imaps.gameObject, true);
            idesc.SetTag(mp.GetCountryTag());
            HideUnlockPackElements();
        }

        ititle.Text = IgSingletonClassic<IgLocalization>.instance.GetString(mp.GetNameTag());
        updateInfoPanel.BringIn();
        goButton.BState = UIButton.CONTROL_STATE.DISABLED;
    }

    /// <summary>
    /// Fills both price elements and switches the bottom area to the compact layout, hiding the
    /// map; the caller decides which price element is visible.
    /// </summary>
    private void SetupBuyUnlockPanel(IgCurrencyConverter.Price buyPrice, IgCurrencyConverter.Price unlockPrice,
                                     IgLocalizationTag buyLabelTag, IgLocalizationTag unlockLabelTag) {
        SetPackPriceElement(priceBuy, buyPrice, buyLabelTag);
        SetPackPriceElement(priceUnlock, unlockPrice, unlockLabelTag);
        RalreVoManager.SetEnableEZGUI(imaps.gameObject, false);
        RalreVoManager.SetEnableEZGUI(downFull, false);
        RalreVoManager.SetEnableEZGUI(downCompact, true);
    }

    /// <summary>
    /// Buy mode: only the buy price is shown, and the buy button is labelled with buyTag.
    /// </summary>
    private void SetupBuyPanel(IgLocalizationTag descTag, IgLocalizationTag buyTag) {
        idesc.SetTag(descTag);
        RalreVoManager.SetEnableEZGUI(priceBuy.obj, true);
        RalreVoManager.SetEnableEZGUI(priceUnlock.obj, false);
        buyLocalize.Localize(buyTag);
    }

    /// <summary>
    /// Shows the icon for team entry i on slot i for a non-skirmish mission. Slots past teamList,
    /// empty names, skirmish missions and a null mission hide the icon.
    /// </summary>
    private void SetupCharactersIcons(IgDatabase.Mission mission) {
        for (int i = 0; i < characters.Length; ++i) {
            string team = null;
            if (mission != null && i < mission.teamList.Length && !mission.skirmish) {
                team = mission.teamList[i];
            }
            RalreVoManager.SetEnableEZGUI(characters[i].gameObject, !string.IsNullOrEmpty(team));
            if (!string.IsNullOrEmpty(team)) {
                characters[i].SetupIcon(team);
            }
        }
    }

    /// <summary>
    /// Restores the full bottom layout and hides every price element and the buy panel.
    /// </summary>
    private void HideUnlockPackElements() {
        RalreVoManager.SetEnableEZGUI(priceBuy.obj, false);
        RalreVoManager.SetEnableEZGUI(priceUnlock.obj, false);
        RalreVoManager.SetEnableEZGUI(priceUnlockSmall.obj, false);
        RalreVoManager.SetEnableEZGUI(downFull, true);
        RalreVoManager.SetEnableEZGUI(downCompact, false);
        RalreVoManager.SetStatePanel(buyPanel, false, false);
    }


    private void SetPackPriceElement(PackPriceInfo ppi, IgCurrencyConverter.Price price, IgLocalizationTag labelTag) {
        ppi.count.Text = price.price.ToString();
        ppi.icon.SetupIcon(IgCurrencyConverter.IconTagByPrice(price.curr));
        ppi.label.Localize(labelTag);
    }

    /// <summary>
    /// Acts on the current GoOk code. Buying a pack or a mission goes through
    /// OnClickBuyWithConfirm, so the first click asks for confirmation and the second spends.
    /// Unlocking a pack spends at once after the currency check. After a pack buy or unlock, the
    /// pack's first mission is selected if the pack became available, and the pack info is redrawn
    /// otherwise. Other codes do nothing.
    /// </summary>
    private void BuyClick() {
        IgDatabase.MissionPack mp = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(selectedPackId);
        if (mp == null)
            return;

        switch (GoOk()) {
        case MissionClickException.PACK_NO_BUY:
            IgCurrencyConverter.Price buyPrice = IgCurrencyConverter.GetMissionPackBuyPrice(mp);

            this.OnClickBuyWithConfirm(buyPrice, true, () => {
                    IgCurrencyConverter.SpentCurrency(buyPrice, IgReasonForSpending.BuyMissionPack);
                    // The pack buy sets the first progress flag; the unlock below sets the second.
                    IgSingletonClassic<IgPlayerProfile>.instance.SetMissionPackProgress(mp.ident, true, false, false);
                    this.UpdatePacksState();
                    if (IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackAvailable(mp.ident) &&
                        mp.missions != null &&
                        mp.missions.Length > 0) {
                        selectedMissionId = mp.missions[0].ident;
                        this.PackClick(false);
                        this.ClickMissionButton(selectedMissionId, false);
                    }
                    else {
                        this.UpdateInfoPanel();
                    }
                });
            break;
        case MissionClickException.MISSION_NO_BUY:
            IgDatabase.Mission mis = IgSingletonClassic<IgDatabase>.instance.GetMissionByIdentificator(selectedMissionId);
            if (mis == null) {
                return;
            }
            IgCurrencyConverter.Price misstionBuyPrice = IgCurrencyConverter.GetMissionBuyPrice(mis);

            this.OnClickBuyWithConfirm(misstionBuyPrice, false, () => {
                    IgCurrencyConverter.SpentCurrency(misstionBuyPrice, IgReasonForSpending.BuyMission);
                    IgSingletonClassic<IgPlayerProfile>.instance.SetMissionBuyed(selectedMissionId);
                    this.UpdatePacksState();
                    this.UpdateMissionsInfo(mp);
                    this.ClickMissionButton(selectedMissionId, false);
                    this.UpdateInfoForMission(false);
                });
            break;
        case MissionClickException.PACK_CAP:
            IgCurrencyConverter.Price unl = IgCurrencyConverter.GetMissionPackUnlockPrice(mp);
            // A shortfall shows the no-money message, whose cancel path redraws the pack info.
            if (!CheckCurrencyActions(unl, UpdateInfoPanel)) {
                return;
            }
            IgCurrencyConverter.SpentCurrency(unl, IgReasonForSpending.UnlockMissionPack);
            IgSingletonClassic<IgPlayerProfile>.instance.SetMissionPackProgress(mp.ident, false, true, false);
            IgStatistics.ItemPurchase(mp.ident.ToString(), 1, unl, IgStatistics.Purchase.Pack);
            UpdatePacksState();
            if (IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackAvailable(mp.ident) &&
                mp.missions != null &&
                mp.missions.Length > 0) {
                selectedMissionId = mp.missions[0].ident;
                this.PackClick(false);
                this.ClickMissionButton(selectedMissionId, false);
            }
            else {
                this.UpdateInfoPanel();
            }
            break;
        }
    }

    /// <summary>
    /// Two-click purchase. The first call checks funds and returns after the no-money message if
    /// they are short. With enough funds it shows the background with onNo as cancel, sets
    /// confirmState and relabels the button to confirm. The next call clears the state, hides the
    /// background and runs onConfirm. Cancel redraws the pack info or the mission info, depending
    /// on packPanelMode.
    /// </summary>
    void OnClickBuyWithConfirm(IgCurrencyConverter.Price price,
                               bool packPanelMode, System.Action onConfirm) {
        if (confirmState) {
            confirmState = false;
            IgSingletonMonoBehaviour<IgBackground>.instance.Hide(buyButton);
            onConfirm();
        }
        else {
            System.Action onNo = () => {
                confirmState = false;
                IgSingletonMonoBehaviour<IgBackground>.instance.Hide(buyButton);
                if (packPanelMode) {
                    UpdateInfoPanel();
                }
                else {
                    UpdateInfoForMission(false);
                }
            };
            if (!CheckCurrencyActions(price, onNo)) {
                return;
            }
            if (IgSingletonMonoBehaviour<IgBackground>.isInstantiated) {
                IgSingletonMonoBehaviour<IgBackground>.instance.Show(buyButton, onNo, false);
            }
            confirmState = true;
            buyLocalize.Localize(IgLocTag.GUI_MP_CONFIRM);
        }
    }

    /// <summary>
    /// Returns true when funds are enough. Otherwise it hides the price elements, both bottom
    /// layouts and the buy panel. It then shows the no-money message: its yes action opens the gems
    /// shop for a gem price and the coins shop for any other currency, and onNo is the cancel path.
    /// </summary>
    private bool CheckCurrencyActions(IgCurrencyConverter.Price price, System.Action onNo) {
        if (IgCurrencyConverter.CheckCurrency(price)) {
            return true;
        }
        RalreVoManager.SetEnableEZGUI(downFull, false);
        RalreVoManager.SetEnableEZGUI(downCompact, false);
        RalreVoManager.SetEnableEZGUI(priceBuy.obj, false);
        RalreVoManager.SetEnableEZGUI(priceUnlock.obj, false);
        RalreVoManager.SetEnableEZGUI(priceUnlockSmall.obj, false);
        IgSingletonMonoBehaviour<IgBackground>.instance.Hide(buyButton);
        RalreVoManager.SetStatePanel(buyPanel, false, false);
        System.Action onYes = null;
        if (price.curr == IgCurrency.Gems) {
            onYes = IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.instance.onGemsShopClick;
        }
        else {
            onYes = IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.instance.onCoinsShopClick;
        }
        noMoneyMessage.ShowMessage(price.curr, onYes, true, onNo, true);
        return false;
    }

    /// <summary>
    /// Ignored while loading or when GO is disabled, so GoOk must have returned ALL_RIGHT for the
    /// selection. An auto_load mission is loaded directly after the energy check, which applies
    /// only when the mission uses energy and the energy panel exists. Any other mission gets a team
    /// and a variant and is handed off through MissionsNextClick.
    /// </summary>
    private void OnGOClick() {
        if (loadMissionMode) {
            return;
        }
        if (goButton.BState == UIButton.CONTROL_STATE.DISABLED) {
            return;
        }

        var parameters = new IgMissionParameters();
        parameters.mission = IgSingletonClassic<IgDatabase>.instance.GetMissionByIdentificator(selectedMissionId);

        // TUTOR missions take their team from the profile before either path.
        if (parameters.mission.pack.ident == IgDatabase.MissionPack.Ident.TUTOR) {
            parameters.SetupTeam();
        }

        if (parameters.mission.auto_load) {
            if (parameters.mission.energy &&
                IgSingletonMonoBehaviour<IgEnergyPanel>.isInstantiated &&
                !IgSingletonMonoBehaviour<IgEnergyPanel>.i.OnStartMission(parameters.mission)) {
                return;
            }
            // GO is disabled and loadMissionMode set before the load starts, so repeated taps
            // cannot start a second load.
            goButton.Control.controlIsEnabled = false;
            loadMissionMode = true;
            IgMissionLoader.LoadMission(parameters);
        }
        else {
            // An empty profile team is replaced by three fixed characters before the mission team
            // is built.
            if (IgSingletonClassic<IgPlayerProfile>.instance.IsTeamEmpty()) {
                IgSingletonClassic<IgPlayerProfile>.instance.team = new string[3] {
                    "CHA_Grenade_1",
                    "CHA_Assault_1",
                    "CHA_Sniper_1"
                };
                parameters.SetupTeam();
            }
            // A mission team still empty after that gets the default team.
            if (parameters.IsTeamEmpty()) {
                parameters.SetupDefaultTeam();
            }
            if (MissionHasVariants(parameters.mission)) {
                // Uses the tapped variant button; no tap, or an index past posvar, falls back to
                // variant 0.
                int ind = System.Array.FindIndex(variantButtons, obj => obj.btn.Tap);
                if (ind < 0 || ind >= parameters.mission.posvar.Length) {
                    ind = 0;
                }
                parameters.specialVariant = parameters.mission.posvar[ind];
            }
            IgMissionLoader.Parameters = parameters;
            if (MissionsNextClick != null) {
                MissionsNextClick();
            }
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: pack never unlocked, pack not
    /// bought, pack not available, no mission selected. An unavailable mission gives MISSION_NO_BUY
    /// when IsMissionAvailable with false accepts it. Otherwise it gives CONTENT_MISSION if the
    /// mission has pack_progress 0 in an available pack, and PREV_NO_COMPLITE if not. An available
    /// mission gives BAD_TEAM or ALL_RIGHT from IsMissionTeamAvailable.
    /// </summary>
    IgMissions_Logic.MissionClickException GoOk()
    {
        if (!IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackWasUnlocked(selectedPackId))
        {
            return IgMissions_Logic.MissionClickException.PACK_CAP;
        }
        if (!IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackWasBuy(selectedPackId))
        {
            return IgMissions_Logic.MissionClickException.PACK_NO_BUY;
        }
        if (!IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackAvailable(selectedPackId))
        {
            return IgMissions_Logic.MissionClickException.NOT_AVAILABLE;
        }
        if (string.IsNullOrEmpty(selectedMissionId))
        {
            return IgMissions_Logic.MissionClickException.NOT_SELECT_MISSION;
        }
        if (!IgSingletonClassic<IgPlayerProfile>.instance.IsMissionAvailable(selectedMissionId))
        {
            if (IgSingletonClassic<IgPlayerProfile>.instance.IsMissionAvailable(selectedMissionId, false))
            {
                return IgMissions_Logic.MissionClickException.MISSION_NO_BUY;
            }
            IgDatabase.Mission mission = IgSingletonClassic<IgDatabase>.instance.GetMissionByIdentificator(selectedMissionId);
            if (mission != null && mission.pack_progress == 0 && IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackAvailable(mission.pack.ident))
            {
                return IgMissions_Logic.MissionClickException.CONTENT_MISSION;
            }
            return IgMissions_Logic.MissionClickException.PREV_NO_COMPLITE;
        }
        else
        {
            if (!IgSingletonClassic<IgPlayerProfile>.instance.IsMissionTeamAvailable(selectedMissionId))
            {
                return IgMissions_Logic.MissionClickException.BAD_TEAM;
            }
            return IgMissions_Logic.MissionClickException.ALL_RIGHT;
        }
    }

    private void OnBackClick() {
        if (MissionBackClick != null) {
            MissionBackClick();
        }
    }

    /// <summary>
    /// Moves the effect panel with animation according to the challenge panel's state; other states
    /// change nothing.
    /// </summary>
    public void ChallengeClick() {
        switch (IgSingletonMonoBehaviour<IgChallengePanel>.instance.CurrentState) {
        case IgChallengePanel.StateOther.HIDE:
            this.allpacksEffectPanel.BringIn();
            break;
        case IgChallengePanel.StateOther.SHOW:
            this.allpacksEffectPanel.Dismiss();
            break;
        }
    }

    /// <summary>
    /// Instant version of ChallengeClick that also moves allpackspanel.
    /// </summary>
    void ChallengeClickOver() {
        switch (IgSingletonMonoBehaviour<IgChallengePanel>.instance.CurrentState) {
        case IgChallengePanel.StateOther.HIDE:
            this.allpackspanel.BringInImmediate();
            this.allpacksEffectPanel.BringInImmediate();
            break;
        case IgChallengePanel.StateOther.SHOW:
            this.allpacksEffectPanel.DismissImmediate();
            this.allpackspanel.DismissImmediate();
            break;
        }

    }

    /// <summary>
    /// Picks the mission to open for a pack, or returns an empty string for a missing or empty
    /// pack. While the pack's last mission is not complete, it returns the first mission that is
    /// available and not complete. If there is none, or the last mission is complete, it falls back
    /// to the difficulty scan below.
    /// </summary>
    private string GetMissionId(IgDatabase.MissionPack.Ident pi) {
        IgDatabase.MissionPack mp = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(pi);
        if (mp == null || mp.missions.Length == 0) {
            return string.Empty;
        }
        if (!IgSingletonClassic<IgPlayerProfile>.instance.IsMissionComplete(mp.missions[mp.missions.Length - 1].ident)) {
            for (int i = 0; i < mp.missions.Length; i++) {
                if (IgSingletonClassic<IgPlayerProfile>.instance.IsMissionAvailable(mp.missions[i].ident) &&
                    !IgSingletonClassic<IgPlayerProfile>.instance.IsMissionComplete(mp.missions[i].ident)) {
                    return mp.missions[i].ident;
                }  
            }            
        }
        // Both indices start at mission 0, which also seeds minDifficulty whatever its
        // pack_progress.
        int indLow = 0;
        int indHigh = 0;
        IgMissionDifficulty minDifficulty = IgSingletonClassic<IgPlayerProfile>.instance.GetMissionDifficulty(mp.missions[0].ident);
        // The scan ends once minDifficulty reaches EASY, so indHigh is the last mission with
        // positive pack_progress among those scanned. Only missions with positive pack_progress
        // can lower minDifficulty.
        for (int i = 1; i < mp.missions.Length && minDifficulty > IgMissionDifficulty.EASY; i++) {
            if (IgSingletonClassic<IgPlayerProfile>.instance.GetMissionDifficulty(mp.missions[i].ident) < minDifficulty &&
                mp.missions[i].pack_progress > 0) {
                minDifficulty = IgSingletonClassic<IgPlayerProfile>.instance.GetMissionDifficulty(mp.missions[i].ident);
                indLow = i;
            }
            if (mp.missions[i].pack_progress > 0) {
                indHigh = i;
            }
        }
        // If every progressed mission was played at NORMAL or higher, the last progressed mission
        // is shown; otherwise the one with the lowest difficulty is shown.
        if (minDifficulty >= IgMissionDifficulty.NORMAL) {
            return mp.missions[indHigh].ident;
        }
        return mp.missions[indLow].ident;
    }

    /// <summary>
    /// Positions only installed buttons, evenly spaced and centred on x = 0: 3 buttons with
    /// interval 160 land at -160, 0 and 160. Uninstalled buttons keep their positions, and nothing
    /// moves when none is installed.
    /// </summary>
    private  void ArrangePackButtons() {
        if (packButtons == null) {
            return;
        }
        var installedButs = new System.Collections.Generic.List<PackButton>();
        for (int i = 0; i < packButtons.Length; ++i) {
            if (IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackInstalled(packButtons[i].id)) {
                installedButs.Add(packButtons[i]);
            }
        }
        if (installedButs.Count == 0) {
            return;
        }
        float cX =  - packButtonsInterval * (installedButs.Count - 1) * 0.5f;
        foreach (var bt in installedButs) {
            var pos = bt.obj.transform.localPosition;
            pos.x = cX;
            bt.obj.transform.localPosition = pos;
            cX += packButtonsInterval;
        }
    }

    private void Awake() {
    }

    private void OnDestroy() {
    }

    /// <summary>
    /// Redraws pack buttons when content is installed; does nothing while the screen is hidden.
    /// </summary>
    private void OnInstallDLC()
    {
        UpdatePacksState();
    }
}
