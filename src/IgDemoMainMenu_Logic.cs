/*
 * Runs the main menu screen as a small state machine: every button handler acts only in
 * State.MAIN, and the currentState setter keeps OnExit subscribed to the manager's back-press
 * event while the state is MAIN. Start runs once, and Show calls it if Unity has not yet done so.
 * Start wires the button events, picks a weighted-random unit place and panel set from the current
 * mission pack, and prepares the background, advice and icon button. Show plays either a timed
 * intro on the first show or an instant reappearance. Submenus hide the menu through HideLocal or
 * ChangeState and return through callbacks to ShowLocal or Show, while a coroutine and clicks that
 * miss the UI trigger special animations on the displayed units.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;

/*
 *  Класс управляет взаимодействием с главным менюИг.
 *  
 **/

public class IgDemoMainMenu_Logic : MonoBehaviour
{
	enum State {HIDE, MAIN, OPTIONS, ACHIEVEMENTS, CREDITS, GUIDE, COMICS}

	/// <summary>
	/// Starts as HIDE, so the assignment of HIDE in Start changes nothing and subscribes nothing.
	/// </summary>
	State currentStateValue = State.HIDE;
    State currentState{
        get {
            return currentStateValue;
        }
        set{
            // Returning on an unchanged value keeps the back-press subscription balanced;
            // assigning MAIN twice would otherwise add OnExit twice.
            if (currentStateValue == value) {
                return;
            }
            if (currentStateValue == State.MAIN) {
                IgSingletonMonoBehaviour<RalreVoManager>.i.OnPressBack -= OnExit;
            }
            currentStateValue = value;
            if (currentStateValue == State.MAIN) {
                IgSingletonMonoBehaviour<RalreVoManager>.i.OnPressBack += OnExit;
            }
        }
    }
	
	[SerializeField] UIPanel title;
	[SerializeField] UIPanel[] buttonsAll;
	[SerializeField] UIPanel[] buttonsSteam;
	[SerializeField] GameObject[] premiumOnlyObjects;
    /// <summary>
    /// Always resolves to buttonsAll.
    /// </summary>
    UIPanel[] buttons {
        get{
            return buttonsAll;
        }
    }
    
	public RalreVoInputHelper playbtn;
	public RalreVoInputHelper options;
	public RalreVoInputHelper creditsBtn;
	public RalreVoInputHelper achcenter;
	public RalreVoInputHelper guide;
	public RalreVoInputHelper exitButton;
	public RalreVoInputHelper comics;
    
    [SerializeField] IgWWWInputHelper freeIconButton;
    [SerializeField] IgWWWInputHelper premiumIconButton;
    /// <summary>
    /// Always resolves to premiumIconButton, so Start destroys only the free icon button's object.
    /// </summary>
    IgWWWInputHelper iconButton {
        get{
            return premiumIconButton;
        }
    }
    
    public SpriteText buildConfidential;
    public SpriteText buildVersion;
    public SpriteText buildVersionInfo;
    
    public IgPlacement[] linksPlacements;
	
	/// <summary>
	/// Set true once the buttons are up (ShowButtons, a repeat Show or StartTutorial) and false in
	/// Hide; read from outside through isIdle.
	/// </summary>
	bool idleMode = false;
    public bool isIdle {
        get {
            return idleMode;
        }
    }

	/// <summary>
	/// False until the first intro runs. Show uses it to choose the delayed intro over the instant
	/// path, and the first PlaySpecialIdle pass sets it true after featuring firstUnit.
	/// </summary>
	[HideInInspector]
    public bool wasfirst = false;
    
	bool wasStarted;
	
	/// <summary>
	/// Bounds in seconds for the random pause between two special idle animations in
	/// PlaySpecialIdle.
	/// </summary>
	public float specialIdlePauseMin = 5;
	public float specialIdlePauseMax = 10;

	/// <summary>
	/// Intro delays in seconds used by Show; with these defaults the title appears at 3.2 s,
	/// buttons and proposition at 3.6 s, and special rewards at max(3.2, 3.6) + 0.5 = 4.1 s.
	/// </summary>
	public float show_title_time = 3.2f;
	public float show_buttons_time = 3.6f;
	
	public delegate void OnClickPlayDelegate();
	public OnClickPlayDelegate OnClickPlay;

	public Camera CharMainCam;

	/// <summary>
	/// Holds the background texture chosen in SetUnitPlaces and is unloaded in OnDestroy.
	/// </summary>
	readonly IgTextureLoader backgroundTextureLoader = new IgTextureLoader();
	
	public bool MessageTest;

	public void Start()
	{
		// Show may call Start before Unity does, so the flag keeps the event subscriptions below
		// from being added twice.
		if (wasStarted) {
			return;
		}
		wasStarted = true;
		
		IgSingletonMonoBehaviourAuto<IgApp>.i.SetupListener(new Vector3(-427, 227, -51), Quaternion.identity);
		
		currentState = State.HIDE;
		options.Clicked += OptionsClick;
		playbtn.Clicked += PlayClick;
		achcenter.Clicked += AchClick;
		creditsBtn.Clicked += OnCreditsClick;
		guide.Clicked += GuideClick;
        comics.Clicked += ComicsClick;
        
        // Removes the exit button and shifts the link placements into its space.
        HideExitButton();

        SetBuildVersion();

        UIManager.instance.onMissUIHit += PlaySpecial;

        GameObject prObj = (GameObject)Instantiate(prefabAdviceMoney);
        // The advice instance is created once here and later scheduled, hidden or recoloured by
        // ShowMainAdvice, HideLocal and SetUnitPlaces.
        mainMenuAdvice = RalreVoManager.GetComponent<IgMainMenuAdvice>(prObj);

        // Chooses unitPlaceElement and its panel set; the loop then activates only that place's
        // units, hides every other place's units, and hides every place's panels immediately.
        GetUnitPlaceElement();
        for (int i = 0; i != unitPlaces.Length; ++i) {
            if (i == unitPlaceElement) {
                unitPlaces[i].UpdateUnits(CharMainCam.gameObject);
            }
            else {
                unitPlaces[i].HideUnits();
            }
            unitPlaces[i].HidePanels(true);
		}
		
		wasfirst = false;

		if (debugControl != null) {
			debugControl.controlIsEnabled = false;
			RalreVoManager.SetEnableEZGUI(debugControl.gameObject, false); 
		}
        
		if (premiumOnlyObjects != null && premiumOnlyObjects.Length > 0) {
			foreach (GameObject obj in premiumOnlyObjects) {
				if (obj == null) {
                    continue;
                }
				DestroyImmediate(obj);
			}
		}
		
		if (iconButton != freeIconButton) {
            DestroyImmediate(freeIconButton.gameObject);
		}
		if (iconButton != premiumIconButton) {
			DestroyImmediate(premiumIconButton.gameObject);
		}
		
		// A null or empty URL removes the icon button entirely.
		string url = IgSingletonClassic<IgDatabase>.i.GetGeneralVariables().menuIconLinkURL;
		iconButton.URL = url;
        if (string.IsNullOrEmpty(url)) {
            DestroyImmediate(iconButton.gameObject);
		}
	}

    void OnDestroy() {
        // Each singleton is checked first so teardown does not touch a manager that no longer
        // exists; OnExit is removed only in MAIN because the setter subscribes it only there.
        if (UIManager.IsInstantiated) {
            UIManager.instance.onMissUIHit -= PlaySpecial;
        }
        if (IgSingletonMonoBehaviour<RalreVoManager>.isInstantiated && currentState == State.MAIN) {
            IgSingletonMonoBehaviour<RalreVoManager>.i.OnPressBack -= OnExit;
        }
        backgroundTextureLoader.Unload();
    }
	

	public void Show()
	{
		if (!wasStarted) {
			Start();
		}
		
		// Entering MAIN here subscribes OnExit to the back press.
		currentState = State.MAIN;
		
		Util.SetActiveSafe(gameObject, true);
		
		// First show: the title and buttons are hidden at once and brought back by timed Invokes,
		// while the chosen place's panels slide in and its animations play.
		if (!wasfirst) {
			title.DismissImmediate();
			RalreVoManager.SetStatePanels(buttons, false, true);
			Invoke("ShowTitle", show_title_time);
			Invoke("ShowButtons", show_buttons_time);
			Invoke("ShowProposition", show_buttons_time);

            unitPlaces[unitPlaceElement].UpdateUnits(CharMainCam.gameObject);
            unitPlaces[unitPlaceElement].ShowPanels(false);
            unitPlaces[unitPlaceElement].PlayAnimations();

            ShowMainAdvice();
            Invoke("ShowSpecialRewards", Mathf.Max(show_title_time, show_buttons_time) + 0.5f);
		} 
		else {
			// Repeat show: no intro timers, everything appears immediately through ShowLocal.
			idleMode = true;
            unitPlaces[unitPlaceElement].UpdateUnits(CharMainCam.gameObject);
            unitPlaces[unitPlaceElement].ShowPanels(false);
            ShowLocal();
		}
		
		CharMainCam.enabled = true;
		
		// achEnabled is true once the first tutorial is complete. The achievements, guide and comics
		// buttons are shown and clickable only in that case.
		bool achEnabled = !AchBtnBlock;
		ShowButton(achcenter, achEnabled);
		ShowButton(guide, achEnabled);
        ShowButton(comics, achEnabled);
		
		// Started by name so that Hide, ChangeState and OnCreditsClick can stop it with
		// StopCoroutine("PlaySpecialIdle").
		StartCoroutine("PlaySpecialIdle");
	}
	
	/// <summary>
	/// show controls rendering, clicking and the lock flag together. When show is false, the button is
	/// hidden, ignores clicks and is locked.
	/// </summary>
	void ShowButton(RalreVoInputHelper button, bool show) {
		IgUtilsExtensions.SetRenderableRecursively(button.gameObject, show);
		button.enableClick = show;
        button.Lock = !show;
	}

	/// <summary>
	/// Unlike ChangeState, this also deactivates the units of the current place.
	/// </summary>
	public void Hide()
	{
		currentState = State.HIDE;
		
		StopCoroutine("PlaySpecialIdle");
		HideLocal();
        unitPlaces[unitPlaceElement].HidePanels(false);
        unitPlaces[unitPlaceElement].HideUnits();

		idleMode = false;
	}
	
	/// <summary>
	/// Hides the camera, buttons, title and advice but leaves units and place panels alone.
	/// </summary>
	void HideLocal() {
		CharMainCam.enabled = false;
		RalreVoManager.SetStatePanels(buttons, false, false);
		((UIPanelBase)title).Dismiss();
        if (mainMenuAdvice != null) {
            // A visible advice is hidden; otherwise the StandartShow that ShowMainAdvice scheduled
            // is cancelled so it cannot pop up over a submenu.
            if (mainMenuAdvice.isShow) {
                mainMenuAdvice.StandartHide();
            }
            else {
                mainMenuAdvice.CancelInvoke("StandartShow");
            }
        }
	}
	
	/// <summary>
	/// Used as the close callback of options and achievements; those paths never stop the idle
	/// coroutine, so it is not restarted here.
	/// </summary>
	void ShowLocal() {
		currentState = State.MAIN;
		
		CharMainCam.enabled = true;
		RalreVoManager.SetStatePanels(buttons, true, false);
		((UIPanelBase)title).BringIn();

        ShowMainAdvice();
        ShowSpecialRewards();
	}

    void ShowMainAdvice() {
        // When GetHint reports the hint as false, no advice appears on this call and the hint is
        // set, so later calls schedule the advice show_buttons_time + 2 seconds later (5.6 s with
        // defaults).
        if (mainMenuAdvice != null && IgSingletonClassic<IgPlayerProfile>.instance.GetHint(IgPlayerProfile.TutorialHint.BLOCK_FIRST_ADVICE)) {
            mainMenuAdvice.Invoke("StandartShow", show_buttons_time + 2);
        }
        else {
            IgSingletonClassic<IgPlayerProfile>.instance.SetHint(IgPlayerProfile.TutorialHint.BLOCK_FIRST_ADVICE);
        }
    }

    void ShowSpecialRewards() {
        // This runs after a delay from Show, so leaving MAIN in the meantime cancels the rewards.
        if (currentState != State.MAIN) {
            return;
        }
        
        if (prefabSpecialReward == null) {
            return;
        }
        
        if (IgSingletonClassic<IgPlayerProfile>.i.IsFirstTutorialComplete()) {
            IgSpecialReward.ShowSpecialRewards(prefabSpecialReward);
        }
    }
	
	void ShowButtons() {
		RalreVoManager.SetStatePanels(buttons, true, false);
		idleMode = true;
	}
	
	void ShowProposition() {
		IgPropositionMessages.Show(this);
	}
	
	void ShowTitle() {
		title.BringIn();
	}
	
	/// <summary>
	/// Writes the colour into color2, the target of each FromTo sprite or text fade in the title's
	/// BringInForward transition; animParams and animationTypes are read as parallel arrays by
	/// index.
	/// </summary>
	void SetTitleAlpha(Color a) {
		EZTransition et = title.GetTransition(UIPanelManager.SHOW_MODE.BringInForward);
		if (et == null) {
			return;
		}
		AnimParams[] ap = et.animParams;
		if (ap == null || ap.Length == 0) {
			return;
		}
		EZAnimation.ANIM_TYPE[] at = et.animationTypes;
		for (int i = 0; i < ap.Length; ++i) {
			if (at[i] != EZAnimation.ANIM_TYPE.FadeSpriteAlpha && at[i] != EZAnimation.ANIM_TYPE.FadeTextAlpha) {
				continue;
			}
			if (ap[i].mode != EZAnimation.ANIM_MODE.FromTo) {
                continue;
            }
			ap[i].color2 = a;
		}
	}

    void GameCenterLogin() {
    }
    

	void GuideClick()
    {
        if (currentState != State.MAIN) {
            return;
        }
        
        if (IgSingletonMonoBehaviour<IgGuideTitle>.isInstantiated) {

            // Show is registered as the guide's return path before the state leaves MAIN.
            IgSingletonMonoBehaviour<IgGuideTitle>.i.mainMenu += Show;
            ChangeState(State.GUIDE);
            IgSingletonMonoBehaviour<IgGuideTitle>.i.StandartShow();
            
        }
        
    }
    
    /// <summary>
    /// Shared exit to a full-screen submenu: leaves MAIN (dropping the back-press handler), stops
    /// the idle coroutine and hides menu and panels, but keeps the units active.
    /// </summary>
    void ChangeState(State s) {
        currentState = s;
        StopCoroutine("PlaySpecialIdle");
        HideLocal();
        unitPlaces[unitPlaceElement].HidePanels(false);
    }
    
    void ComicsClick()
    {
        // Show is the finish callback, so the whole menu, including the idle coroutine, comes back
        // after the comic.
        ShowComics(Show);
    }
    
    /// <summary>
    /// Returns false when not in MAIN or when no comics singleton exists, which lets
    /// TuTutorialAction fall back to starting the tutorial directly.
    /// </summary>
    bool ShowComics(System.Action onFinish) {
        if (currentState != State.MAIN) {
            return false;
        }
        if (!IgSingletonMonoBehaviour<IgComics>.isInstantiated) {
            return false;
        }
        
        ChangeState(State.COMICS);
        IgSingletonMonoBehaviour<IgComics>.i.ShowPages(new string[] {"page1", "page2", "page3"}, onFinish);
        
        return true;
    }
    
	void PlayClick()
	{
        if (currentState != State.MAIN) {
            return;
        }
		
        // The tutorial pack being complete, or its first mission having been played, leads to the
        // regular play callback; otherwise the tutorial starts, preceded by comics when possible.
        if (IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackGeneralCompleted(IgDatabase.MissionPack.Ident.TUTOR)) {
			if (OnClickPlay != null) {
                OnClickPlay();
            }
		}
		else {
            IgDatabase.MissionPack pack = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.TUTOR);
            
			if (pack != null) {
				if (pack.missions.Length >= 0) {
					if (IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPlayed(pack.missions[0].ident)) {
						if(OnClickPlay != null) {
                            OnClickPlay();
                        }
						return;
					}
				}
			}
			
			TuTutorialAction();
		}
	}
    
    
    void MBUTest() {
        IgSingletonMonoBehaviour<IgMessageBoxDialog>.instance.ShowInfoRegim(null, new string[] {"UPD_1_01"});
    }

	/// <summary>
	/// Two-stage prompt: the first skip calls RescipAction, which shows the same dialog again, and
	/// only a second skip really skips the tutorial.
	/// </summary>
	void MBInvoking()
	{
        wasSpecialSkipAction = false;
        
		IgSingletonMonoBehaviour<IgMessageBoxDialog>.instance.DoNotDismissOnNo = true;
		IgSingletonMonoBehaviour<IgMessageBoxDialog>.instance.Show(IgLocTag.GUI_MSB_SCIPTUT_TEXT_1, new IgLocString(IgLocalizationTag.space), IgLocTag.GUI_MSB_START, IgLocTag.GUI_MSB_SKIP, TuTutorialAction, RescipAction, true, 2);
	}
	
	void RescipAction() {
        // Marks that the player pressed skip once, which StartTutorial reports to statistics if
        // they then choose to start.
        wasSpecialSkipAction = true;
		IgSingletonMonoBehaviour<IgMessageBoxDialog>.instance.Show(IgLocTag.GUI_MSB_SCIPTUT_TEXT_1, new IgLocString(IgLocalizationTag.space), IgLocTag.GUI_MSB_START, IgLocTag.GUI_MSB_SKIP, TuTutorialAction, SkipTutorialAction, true, 3);
	}
	
	void TuTutorialAction()
	{
		if (!ShowComics(StartTutorial)) {
			StartTutorial();
		}
	}
    
    void StartTutorial() {
        // Statistics receive false when the player pressed skip once before starting; the flag is
        // then cleared for the next prompt.
        IgStatistics.PlayTutorial(!wasSpecialSkipAction);
        wasSpecialSkipAction = false;
        
        IgDatabase.MissionPack pack = IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator(IgDatabase.MissionPack.Ident.TUTOR);
        int misIndex = 0;
        
        IgMissionParameters mp = new IgMissionParameters();
        // The tutorial always starts from mission index 0 of the TUTOR pack, and the profile team
        // is replaced by that mission's team list before SetupTeam.
        mp.mission = pack.missions[misIndex];
        IgSingletonClassic<IgPlayerProfile>.instance.team = IgUtils.ArrayClone(mp.mission.teamList);
        mp.SetupTeam();
		
		idleMode = true;
        IgMissionLoader.LoadMission(mp);
    }
	
	/// <summary>
	/// Marks the tutorial skipped in the profile, points the mission loader at the mission that
	/// follows it, then hands control to the play callback.
	/// </summary>
	void SkipTutorialAction() {
        wasSpecialSkipAction = false;
        
        IgSingletonClassic<IgPlayerProfile>.instance.SkipTutorial(null);
		
        IgMissionLoader.Parameters = IgSingletonClassic<IgPlayerProfile>.instance.SkipTutorialNextMission();
		
		if (OnClickPlay != null) {
            OnClickPlay();
        }
	}

	
	void OptionsClick()
    {
        if (currentState != State.MAIN) {
            return;
        }
        
		if (IgSingletonMonoBehaviour<IgOptionsMenu>.isInstantiated) {

			// Unlike ChangeState, options keep the idle coroutine running and the place panels
			// visible; ShowLocal restores MAIN on close.
			currentState = State.OPTIONS;
			HideLocal();
			IgSingletonMonoBehaviour<IgOptionsMenu>.instance.onClose += ShowLocal;
			IgSingletonMonoBehaviour<IgOptionsMenu>.instance.ShowOptions();

		}
		
    }
    
    void AchClick()
    {
        if (currentState != State.MAIN) {
            return;
        }
        
        if (IgSingletonMonoBehaviour<IgAchievementCenter>.isInstantiated) {
            
            // Same pattern as options: the menu hides and ShowLocal is the return callback.
            currentState = State.ACHIEVEMENTS;
			HideLocal();
			IgSingletonMonoBehaviour<IgAchievementCenter>.instance.onHide += ShowLocal;
			IgSingletonMonoBehaviour<IgAchievementCenter>.instance.ShowAchievementCenter();
			
        }
        
    }
    
    IEnumerator PlaySpecialIdle() {
        // A short initial wait delays the first pick past the call that started the coroutine.
        yield return new WaitForSeconds(0.001f);
		int index = 0;
		while (true) {
			int specialIdleNumber = 0;

			//Special for first show. First show first unit
			if (!wasfirst && unitPlaces[unitPlaceElement].firstUnit >= 0 && unitPlaces[unitPlaceElement].firstUnit < unitPlaces[unitPlaceElement].units.Length) {
				index = unitPlaces[unitPlaceElement].firstUnit;
				specialIdleNumber = unitPlaces[unitPlaceElement].idleNumberFU;
				wasfirst = true;
			}
			//Default rulze. Randomize exclide last index, but not first unit  
			else {
				// Picks a unit other than the previous one: the integer Range yields 0..n-2 and
				// values at or above the old index shift up by one. Example: n = 4, previous 1,
				// draws 0, 1, 2 become units 0, 2, 3.
				int newIndex = UnityEngine.Random.Range(0, unitPlaces[unitPlaceElement].units.Length - 1);
				if (newIndex >= index) {
					index = newIndex + 1;
				}
				else {
					index = newIndex;
				}
				// Integer Range excludes its upper bound, so the idle number is 0 or 1.
				specialIdleNumber = UnityEngine.Random.Range(0, 2);
			}

			IgUnit u = unitPlaces[unitPlaceElement].units[index];
			
			if (u.animator != null && !u.animator.IsPlayingSpecialIdle()) {
				u.animator.PlaySpecialIdle(specialIdleNumber);
			}
			
			yield return new WaitForSeconds(UnityEngine.Random.Range(specialIdlePauseMin, specialIdlePauseMax));
		}
    }

    /// <summary>
    /// Called for clicks that hit no UI; it reacts only in MAIN and only to rays from the menu
    /// camera.
    /// </summary>
    void PlaySpecial(POINTER_INFO ptr) {
        if (currentState != State.MAIN) {
            return;
        }
        
        if (CharMainCam != ptr.camera) {
            return;
        }
        RaycastHit rh = new RaycastHit();
		for (int i = 0; i < unitPlaces[unitPlaceElement].units.Length; ++i) {
			IgUnit u = unitPlaces[unitPlaceElement].units[i];
			if (u.body == null) {
                continue;
            }
			if (u.animator == null) {
                continue;
            }
			// The first unit whose body collider is hit handles the click and the loop ends, even
			// when that unit is already playing a special idle.
			if (u.body.collider.Raycast(ptr.ray, out rh, float.PositiveInfinity)) {
				if (!u.animator.IsPlayingSpecialIdle()) {
                    if (IgDatabase.IsUnitAlly(u.statId)) {
                        switch (u.statId) {
                        case "CHA_Scout_2":
                            // Values 0 and 1 pick a special idle and 2 picks a secondary attack,
                            // so the attack plays on one click in three.
                            int randomvalue = UnityEngine.Random.Range(0, 3);
                            if (!u.animator.IsPlayingSpecialIdle()) {
                                if (randomvalue < 2) {
                                    u.animator.PlaySpecialIdle(randomvalue);
                                }
                                else {
                                    u.animator.Attack(IgSkill.Type.SecondaryB);
                                }
                            }
                            break;
                        default:
                            u.animator.PlaySpecialIdle(-1);
                            break;
                        }
                    }
                    else {
                        u.animator.PlayRandomSpecialIdle();
					}
				}
				break;
			}
		}
    }
    
    /// <summary>
    /// Only the combined build info label is kept; the separate version and confidential labels are
    /// removed.
    /// </summary>
    void SetBuildVersion() {
        Destroy(buildVersion.gameObject);
        Destroy(buildConfidential.gameObject);
        buildVersionInfo.Text = IgApp.buildVersionInfo;
    }

    void OnCreditsClick() {

        if (currentState != State.MAIN) {
            return;
        }
		
        if (IgSingletonMonoBehaviour<IgCredits>.isInstantiated) {
			// Show is the credits return callback, which also restarts the idle coroutine stopped
			// below.
			IgSingletonMonoBehaviour<IgCredits>.instance.HideCreditsCallBack += Show;
			currentState = State.CREDITS;
			StopCoroutine("PlaySpecialIdle");
			HideLocal();
			unitPlaces[unitPlaceElement].HidePanels(false);
			ShowCredits();
        
        }
        
    }
    
    void ShowCredits() {
        IgSingletonMonoBehaviour<IgCredits>.instance.ShowCredits();
    }
    
    /// <summary>
    /// exitButton is null after HideExitButton, hence the check; on Yes the quit itself runs 0.4 s
    /// later through Invoke.
    /// </summary>
    void OnExitClick() {
        
        IgSingletonMonoBehaviour<IgMessageBoxDialog>.instance.ShowYesNo(new IgLocString(IgLocTag.GUI_EXIT_TEXT), delegate {
            if (exitButton != null) {
                exitButton.Clicked = null;
				exitButton.enableClick = false;
            }
            Invoke("ApplicationQuit", 0.4f);
        }, null);
        
    }

	void ApplicationQuit() {
		Application.Quit();
	}
	
    /// <summary>
    /// Index into unitPlaces of the place shown this session, fixed by GetUnitPlaceElement; every
    /// method that touches units or panels uses it.
    /// </summary>
    int unitPlaceElement = 0;
    public UnitsPlace[] unitPlaces;
    
    public PlacePanels[] placePanels;
	
	/// <summary>
	/// Removed from the MEX panel set in SetUnitPlaces until mission "mex_p8" is complete.
	/// </summary>
	public GameObject mexFlamePanel;

    void GetUnitPlaceElement() {
        IgDatabase.MissionPack.Ident packId = GetNowPackIdent();
        
        // Tutorial or no pack: place 0 with panel set 0, no randomness.
        if (packId == IgDatabase.MissionPack.Ident.TUTOR || packId == IgDatabase.MissionPack.Ident.NONE) {
            SetUnitPlaces(0);
            return;
        }
        
        bool forceRandomAll = false;
        
        int chance = 0;
        for (int i = 0; i < unitPlaces.Length; ++i) {
            // Index 0 always counts; other places count when Enable is true and their packProp
            // matches the current pack.
            if (i == 0 || unitPlaces[i].Enable && (((packId == IgDatabase.MissionPack.Ident.TUTOR || packId == IgDatabase.MissionPack.Ident.NONE) && unitPlaces[i].packProp == IgDatabase.MissionPack.Ident.MEX) || packId == unitPlaces[i].packProp)) {
                chance += unitPlaces[i].probability;
            }
        }
        
        // No weight at all: every enabled place becomes a candidate instead.
        if (chance == 0) {
            for (int i = 0; i < unitPlaces.Length; ++i) {
                if (unitPlaces[i].Enable) {
                    chance += unitPlaces[i].probability;
                }
            }
            forceRandomAll = true;
        }
        
		// Weighted pick: subtract candidate weights in order until boundary is at or below zero.
		// Example: weights 2, 3, 5, chance 10; boundary 0..2 picks place 0, 3..5 picks place 1,
		// 6..9 picks place 2.
		int boundary = UnityEngine.Random.Range(0, chance);
		unitPlaceElement = 0;
		for (int i = 0; i < unitPlaces.Length; ++i) {
			if (i == 0 ||  unitPlaces[i].Enable && (forceRandomAll || (((packId == IgDatabase.MissionPack.Ident.TUTOR || packId == IgDatabase.MissionPack.Ident.NONE) && unitPlaces[i].packProp == IgDatabase.MissionPack.Ident.MEX) || packId == unitPlaces[i].packProp))) {
				boundary -= unitPlaces[i].probability;
			}
			if (boundary <= 0) {
				unitPlaceElement = i;
				break;	
			}
		}
		
		
		chance = 0;
		// Panel sets are picked by the same weighted rule among sets whose packProp matches,
		// without the Enable or index-0 rules; with no matching weight, set 0 is used.
		for (int i = 0; i < placePanels.Length; ++i) {
			if (((packId == IgDatabase.MissionPack.Ident.TUTOR || packId == IgDatabase.MissionPack.Ident.NONE) && placePanels[i].packProp == IgDatabase.MissionPack.Ident.MEX) || packId == placePanels[i].packProp) {
                chance += placePanels[i].probability;
            }
		}
		
		if (chance != 0) {
			boundary = UnityEngine.Random.Range(0, chance);
			for (int i = 0; i < placePanels.Length; ++i) {
				if (((packId == IgDatabase.MissionPack.Ident.TUTOR || packId == IgDatabase.MissionPack.Ident.NONE) && placePanels[i].packProp == IgDatabase.MissionPack.Ident.MEX) || packId == placePanels[i].packProp) {
					boundary -= placePanels[i].probability;
				}
				if (boundary <= 0) {
					SetUnitPlaces(i);
					return;	
				}
			}
		}
		SetUnitPlaces(0);
    }
    
    void SetUnitPlaces(int panelId) {
        PlacePanels pp = placePanels[panelId];

		Animation[] anims = IgUtils.ArrayClone(pp.animations);
		UIPanel[] panels = IgUtils.ArrayClone(pp.panels);

		// ArrayRemoveIf replaces the local arrays through ref, so the fields of pp are not
		// reassigned when the flame panel is dropped.
		if (pp.packProp == IgDatabase.MissionPack.Ident.MEX && !IgSingletonClassic<IgPlayerProfile>.i.IsMissionComplete("mex_p8")) {
			IgUtils.ArrayRemoveIf(ref anims, i => i.gameObject == mexFlamePanel);
			IgUtils.ArrayRemoveIf(ref panels, i => i.gameObject == mexFlamePanel);
		}
		
		unitPlaces[unitPlaceElement].SetAnimations(anims);
		unitPlaces[unitPlaceElement].SetPanels(panels);
        
        pp.SetCollors();
        
		SetTitleAlpha(pp.titleColorPanel);
        if (mainMenuAdvice != null) {
            mainMenuAdvice.textColor = pp.titleColorPanel;
        }
        
        // The shared material is captured on first use so every later load starts from that same
        // material.
        if (backgroundSpriteMaterial == null) {
            backgroundSpriteMaterial = backgroundSprite.renderer.sharedMaterial;
        }
        // Textures are looked up under Art/MenuBackground/ by the panel set's backgroundTexture
        // name.
        backgroundSprite.SetMaterial(backgroundTextureLoader.Load(backgroundSpriteMaterial, "Art/MenuBackground/" + pp.backgroundTexture));
    }
    
    public GameObject prefabAdviceMoney;
    public GameObject prefabSpecialReward;
    IgMainMenuAdvice mainMenuAdvice;
    
    [SerializeField] SimpleSprite backgroundSprite;
    Material backgroundSpriteMaterial;
    
    public GameObject debugMenuPrefab;

	bool wasSpecialSkipAction;

    /// <summary>
    /// One selectable arrangement of menu units; panels and animations come from a PlacePanels
    /// through SetPanels and SetAnimations.
    /// </summary>
    [Serializable]
    public class UnitsPlace {
        UIPanel[] panels;
        Animation[] animations;
        
        public IgUnit[] units;
    	/// <summary>
    	/// Index of the unit featured on the first show, with idleNumberFU as its idle number; an
    	/// index outside units skips the feature.
    	/// </summary>
    	public int firstUnit;
    	public int idleNumberFU;
        
        public int probability;
        public IgDatabase.MissionPack.Ident packProp;
    	
    	GameObject layerobj;
        
        public void SetPanels(UIPanel[] ps) {
            panels = ps;
        }

        public void SetAnimations(Animation[] anims) {
            animations = anims;
        }
    	
    	/// <summary>
    	/// False when any ally unit with both profile info and a stat is locked, not bought or
    	/// dead; units lacking either are ignored, and an empty array gives true.
    	/// </summary>
    	public bool Enable {
    	    get {
    	        for (int i = 0; i < units.Length; ++i) {
    	            if (units[i] != null && !String.IsNullOrEmpty(units[i].statId) && IgDatabase.IsUnitAlly(units[i].statId)) {
                        IgPlayerProfile.UnitInfo ui = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(units[i].statId);
                        if (ui == null) {
                            continue;
                        }
                        
                        IgDatabase.Stat st = IgSingletonClassic<IgDatabase>.i.GetStatById(units[i].statId);
                        if (st == null) {
                            continue;
                        }
                        if (st.locked) {
                            return false;
                        }

                        if (!ui.isbuy || ui.isDead) {
                            return false;
                        }
                    }
                }
                return true;
    	    }
    	}

        /// <summary>
        /// Gives each object the layer of the menu camera's object passed to UpdateUnits.
        /// </summary>
        void Act(GameObject obj) {
            obj.layer = layerobj.layer;
        }

        public void UpdateUnits(GameObject _layerobj)
        {
            layerobj = _layerobj;

            for (int i = 0; i < units.Length; ++i) 
            {
                IgUnit u = units[i];
                if (u != null)
                {
                    if (String.IsNullOrEmpty(u.statId))
                    {
                        continue;
                    }

                    // Units whose statId contains "CHA" are rebuilt from the profile description
                    // when CompareDesc returns true, when inactive or when bodyless; other units
                    // are only activated and initialised when inactive.
                    if (u.statId.Contains("CHA"))
                    {
                        IgPlayerProfile.UnitInfo ui = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(u.statId);
                        if (ui == null)
                        {
                            continue;
                        }

                        if (u.CompareDesc(ui.desc) || !Util.IsActiveSafe(u.gameObject) || u.body == null)
                        {
                            u.SetDesc(ui.desc);
                            Util.SetActiveRecursivelySafe(u.gameObject, true);
                            u.InitComponents(false);
							if (u.animator != null) {
								u.animator.disableSpecialIdle += this;
							}
                            IgUtils.ForeachChildrenRecursively(u.gameObject, Act);
                        }
                    }
                    else {
                        if (!Util.IsActiveSafe(u.gameObject))
                        {
                            Util.SetActiveRecursivelySafe(u.gameObject, true);
                            u.InitComponents(false);
							if (u.animator != null) {
								u.animator.disableSpecialIdle += this;
							}
                            IgUtils.ForeachChildrenRecursively(u.gameObject, Act);
                        }
                    }
                }
            }
        }
        
        public void HideUnits()
        {
            for (int i = 0; i < units.Length; ++i) 
            {
                IgUnit u = units[i];
                if (u != null)
                {
                    Util.SetActiveRecursivelySafe(u.gameObject, false);
                }
            
            }
        }

        public void HidePanels(bool immediate) {
            RalreVoManager.SetStatePanels(panels, false, immediate);
        }

        public void ShowPanels(bool immediate) {
            RalreVoManager.SetStatePanels(panels, true, immediate);
        }

        public void PlayAnimations() {
            if (animations == null || animations.Length == 0) {
                return;
            }
            for (int i = 0; i < animations.Length; ++i) {
                if (animations[i] != null) {
                    animations[i].Play();
                }
            }
        }
    }

    [Serializable]
    public class PlacePanels {
        public Color titleColorPanel;
        public string backgroundTexture;
        public UIPanel[] panels;
        public Animation[] animations;
        public IgDatabase.MissionPack.Ident packProp;
        public int probability;
        public SpriteColor[] spriteColors;
        public LabelColor[] labelColors;

        [Serializable]
        public class SpriteColor {
            public SpriteRoot sprite;
            public Color col;

            public void SetColor() {
                sprite.SetColor(col);
            }
        }

        [Serializable]
        public class LabelColor {
            public SpriteText label;
            public Color col;

            public void SetColor() {
                label.SetColor(col);
            }
        }

        /// <summary>
        /// Null arrays and null entries are skipped.
        /// </summary>
        public void SetCollors() {
            if (spriteColors != null && spriteColors.Length > 0) {
                for (int i = 0; i < spriteColors.Length; ++i) {
                    if (spriteColors[i] == null) {
                        continue;
                    }
                    spriteColors[i].SetColor();
                }
            }
            if (labelColors != null && labelColors.Length > 0) {
                for (int i = 0; i < labelColors.Length; ++i) {
                    if (labelColors[i] == null) {
                        continue;
                    }
                    labelColors[i].SetColor();
                }
            }
        }
    }
    
    /// <summary>
    /// Pack lookup order: the mission loader's current mission, then the profile's last mission,
    /// then NONE.
    /// </summary>
    IgDatabase.MissionPack.Ident GetNowPackIdent() {
        if (IgMissionLoader.ParametersExists && IgMissionLoader.Parameters.mission != null && IgMissionLoader.Parameters.mission.pack != null) {
            return  IgMissionLoader.Parameters.mission.pack.ident;
        }
        
        IgDatabase.Mission mis = IgSingletonClassic<IgDatabase>.instance.GetMissionByIdentificator(IgSingletonClassic<IgPlayerProfile>.instance.lastMission);
        if (mis != null && mis.pack != null) {
            return mis.pack.ident;
        }
        
        return IgDatabase.MissionPack.Ident.NONE;
    }
    
    /// <summary>
    /// Refreshes the units, then hides whichever of options, achievements or credits is open; other
    /// states need no action here.
    /// </summary>
    public void ReturnToMainState() {
        unitPlaces[unitPlaceElement].UpdateUnits(CharMainCam.gameObject);
        
        switch (currentState) {
        case State.OPTIONS:
            IgSingletonMonoBehaviour<IgOptionsMenu>.instance.HideOptions();
            break;
        
        case State.ACHIEVEMENTS:
            IgSingletonMonoBehaviour<IgAchievementCenter>.instance.HideAchievementCenter();
            break;
        
        case State.CREDITS:
            IgSingletonMonoBehaviour<IgCredits>.instance.HideCredits();
            break;
        }
    }

	public IgInvisibleControl debugControl;
    
    /// <summary>
    /// True until the profile reports the first tutorial complete.
    /// </summary>
    bool AchBtnBlock {
        get {
            return !IgSingletonClassic<IgPlayerProfile>.i.IsFirstTutorialComplete();
        }
        
    }

    void HideExitButton() {
        
        // d is how far the links move left: the exit button's x alignment minus half its width
        // minus 10. Example: Xalign 100 and width 40 give d = 70, so a link at 150 moves to 80.
        float w = ((SpriteRoot)exitButton.GetComponent<UIButton>()).width / 2;
        IgPlacement placement = exitButton.GetComponent<IgPlacement>();
        float d = placement.Xalign - w - 10;
        
        foreach (IgPlacement pl in linksPlacements) {
            if (pl != null) {
                pl.Xalign = pl.Xalign - d;
            }
        }
        
        Destroy(exitButton.gameObject);
        // Cleared so OnExitClick's null check skips the destroyed button.
        exitButton = null;
    }
    
    /// <summary>
    /// Back-press handler, subscribed only while in MAIN; it shows a system yes/no box whose Yes
    /// quits the application.
    /// </summary>
    void OnExit() {
        IgUtils.SystemMessageBoxYesNo(string.Empty, IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.GUI_EXIT_TEXT),
                                      IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.GUI_DIALOG_YES),
                                      IgSingletonClassic<IgLocalization>.i.GetString(IgLocTag.GUI_DIALOG_NO), ApplicationQuit, null, this);
    }

    
    static Dictionary<string, int> cae;
}
