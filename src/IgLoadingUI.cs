/*
 * Runs one persistent loading screen that shows progress toward an IgProgress operation, along
 * with tips, difficulty selection, tap-to-continue, a game-data error and bundle download status.
 * BringIn mutes sound effects, resets the bar and, after the end of the frame, brings in the main
 * and back panels; onBroughtIn fires once every one of them has reported in. Dismiss sends every
 * active panel out and counts them, and when the last reports dismissed the camera is switched
 * off, the art texture unloaded and onDismissed fired once. Art mode replaces the plain back panel
 * with background textures from Resources that change on a timer.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Object = UnityEngine.Object;

public class IgLoadingUI : IgSingletonMonoBehaviour<IgLoadingUI>
{
	/// <summary>
	/// Fired once when every panel passed to BringInPanels has finished; it is cleared afterwards,
	/// so subscribers must register again for each showing.
	/// </summary>
	public event Action onBroughtIn;
	/// <summary>
	/// Fired once after the last counted panel is dismissed, then cleared, so it must be subscribed
	/// again for the next showing.
	/// </summary>
	public event Action onDismissed;
	
	public IgLocalized       tipsHelpText;
	public IgSpeechBalloon   tipsText;
	public IgSpeechBalloon   skillsTipsText;
	public IgSpeechBalloon   itemsTipsText;
	public SimpleSprite      tipsIcon;
	public SimpleSprite[]    skillsTipsIcons;
	
	public UIProgressBar     progress;
	/// <summary>
	/// Largest bar advance per second; with 2, going from 0 to 1 takes at least half a second.
	/// </summary>
	public float             speed = 2f;
	public GameObject        logo;
	public GameObject        artLogo;
	public UIPanel           panel;
	public IgFullscreenPanel back;

	[SerializeField] private SimpleSprite artSprite;
	[SerializeField] private SimpleSprite artBackground;
	[SerializeField] private UIPanel      artPanel;
	[SerializeField] private UIPanel      artBackgroundPanel;
	[SerializeField] private string[]     artTextures;
	[SerializeField] private float		  artSwitchPeriod = 10f;

	/// <summary>
	/// These arrays are indexed by IgMissionDifficultyIndex, in the same order as avlblDiffs.
	/// </summary>
	public UIButton[] diffBtns = new UIButton[IgMissionDifficultyIndex.Count];
	public GameObject[] diffBullets = new GameObject[IgMissionDifficultyIndex.Count];
	public IgAutoSetupIcon[] completeIcons = new IgAutoSetupIcon[IgMissionDifficultyIndex.Count];
	public GameObject[] rewards = new GameObject[IgMissionDifficultyIndex.Count];

	public UIPanel difficulty;
	public UIPanel difficultyLabel;
	public UIPanel tapToContinue;
	public UIPanel errorGameData;
	public UIPanel newHintPanel;

	
	public UIPanel bundleLoadingPanel;
	[SerializeField] private SpriteText       bundleLoadingButtonLabel;
	[SerializeField] private SpriteText       bundleLoadingError;
	[SerializeField] private RalreVoInputHelper bundleLoadingButton;
	[SerializeField] private RalreVoInputHelper errorGameDataButton;

	public AudioSource sound;
	public Camera      selfCamera;
	public bool isActive { get; private set; }
	public bool isTransition { get { return transitionInCounter != 0 || transitionOutCounter != 0; } }

	[SerializeField] private GameObject[] premiumOnlyObjects;

	/// <summary>
	/// Per-instance copy of the art sprite material, so that setting mainTexture does not change
	/// the shared material asset.
	/// </summary>
	Material artMaterialClone;
	Texture  artTexture;
	/// <summary>
	/// Index into artTextures; LoadArtTexture wraps it back to 0 when it runs past the end.
	/// </summary>
	int      currentArtSprite = 0;
	bool     artMode = false;

	bool     isProgressVisible = true;
	bool     isLogoVisible = true;
	bool[]   avlblDiffs = new bool[IgMissionDifficultyIndex.Count];
	Action   onBundleLoadingButton;
	Action   onRetryBundleLoadingButton;
	bool     wasStarted;

	public override bool Awake()
	{
		if(!base.Awake())
		{
			return false;
		}

		Util.DontDestroyOnLoad(gameObject);

		artMaterialClone = new Material(artSprite.renderer.sharedMaterial);
		artSprite.renderer.sharedMaterial = artMaterialClone;
		// Starts out active, so BringIn does nothing until a Dismiss has completed through
		// OnDismissed.
		isActive = true;
		transform.parent = null;
		transform.position = new Vector3(10000f, 10000f, 10000f);

		ActivateTips(IgGameTips.Type.None, false);
		ClockMode(true);
        return true;
	}


	/// <summary>
	/// Operation being tracked; Update clears it once it reports done and pins the target at 1.
	/// </summary>
	IgProgress        operation;
	float             opProgress;
	/// <summary>
	/// Panels still bringing in and still dismissing; isTransition reads both.
	/// </summary>
	int               transitionInCounter;
	int               transitionOutCounter;
	Action<IgMissionDifficulty> onDifficulty;
	Action            onContinue;
	IgGameTips[]      currentTips;
	/// <summary>
	/// Index into currentTips of the tip on screen, or -1 when none.
	/// </summary>
	int               currentHint = -1;
	/// <summary>
	/// Set by PlaceNewHintButton when the button would sit above the bottom of the screen.
	/// </summary>
	bool              canShowNewHintButton;

	public override void OnDestroy()
	{
		base.OnDestroy();
		UnloadArtTexture();
		if(artMaterialClone != null)
		{
			DestroyImmediate(artMaterialClone);
			artMaterialClone = null;
		}
	}

	private void ClockMode(bool show)
	{
	}
	

	/// <summary>
	/// BringIn and SwitchArtMode call this directly, possibly before Unity does, so wasStarted
	/// makes the body run only once.
	/// </summary>
	private void Start()
	{
		if(wasStarted) return;
		wasStarted = true;

		if(premiumOnlyObjects != null && premiumOnlyObjects.Length > 0)
		{
			foreach(GameObject go in premiumOnlyObjects)
			{
				if(go == null) continue;
				DestroyImmediate(go);
			}
		}

		bundleLoadingButton.Clicked    += OnBundleLoadingButton;
		// Both buttons start non-tappable; SetupBundleLoadingButton decides later whether the
		// bundle button responds.
		bundleLoadingButton.Tap         = false;

		errorGameDataButton.Clicked    += OnRetryBundleLoadingButton;
		errorGameDataButton.Tap         = false;

		IgUIUtils.StartSprites(gameObject, selfCamera);
		// The parameterless overload hides every overlay immediately and clears the button
		// handlers, without touching the transition counters.
		DismissPanels();
		SetProgressVisible(true, true);
	}

	
    /// <summary>
    /// Example: Setup(op, 0.3f) puts the bar at 0.3 and wraps op in IgProgressRange spanning 0.3 to
    /// 1. BringIn resets the bar to 0, so call Setup after BringIn if its start value must survive.
    /// </summary>
    public void Setup(IgProgress op = null, float startValue = 0f)
    {
        progress.Value = startValue;
        opProgress     = startValue;
        operation      = op;
        if(operation != null && startValue > 0f)
        {
            operation  = new IgProgressRange(operation, startValue, 1f);
        }
    }

	public void BringIn(IgGameTips[] _tips = null)
	{
		if(isActive) return;

		Start();

		//Stop all sounds
        IgSingletonMonoBehaviourAuto<IgAudioManager>.i.StopSfxSounds();
        // Sound-effect volume stays at 0 while the screen is up; Dismiss restores it from the game
        // options.
        IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.setSfxVolume(0);

		isActive = true;
		Util.SetActiveSafe(selfCamera.gameObject, true);
		selfCamera.enabled = true;

		progress.Value = 0f;
		opProgress     = 0f;
		ActivateTips(IgGameTips.Type.None, false);
		tipsIcon.SetRenderableRecursively(false);
		SetProgressVisible(true, true);
		ClockMode(true);

		// Panels are brought in from a coroutine; isActive is already true, so SetTips inside it
		// is accepted.
		StartCoroutine(BringInInvoke(_tips));
		IgStatistics.EventBgn("GUI Loading");
		// Locked with this as key and unlocked in OnDismissed.
		IgSingletonClassic<IgGameOptions>.i.lockControlFPS.Lock(this);
	}

	private void DismissPanels()
	{
		artPanel.DismissImmediate();
		artBackgroundPanel.DismissImmediate();
		difficulty.DismissImmediate();
		difficultyLabel.DismissImmediate();
		tapToContinue.DismissImmediate();
		newHintPanel.DismissImmediate();
		errorGameData.DismissImmediate();
		bundleLoadingPanel.DismissImmediate();
		
		onBundleLoadingButton      = null;
		onRetryBundleLoadingButton = null;
	}

	/// <summary>
	/// Waits for the end of the frame, then applies the tips and brings in the main panel with the
	/// back panels for the current mode.
	/// </summary>
	private IEnumerator BringInInvoke(IgGameTips[] _tips)
	{
		yield return new WaitForEndOfFrame();
		SetTips(_tips);
		if(artMode)
		{
			LoadArtTexture();
			// Started by name so that OnDismissed can stop it with
			// StopCoroutine("SwitchArtTextures").
			StartCoroutine("SwitchArtTextures");
			BringInPanels(panel, artPanel, artBackgroundPanel);
		}
		else
		{
			BringInPanels(panel, back);
		}
	}

	/// <summary>
	/// Shows or hides panels without touching the transition counters or the onBroughtIn and
	/// onDismissed hooks.
	/// </summary>
	private void ChangePanels(bool show, bool immediate, params UIPanel[] panels)
	{
		foreach(UIPanel p in panels)
		{
			if(show)
			{
				if(!immediate)
				{
					p.BringIn();
				}
				else
				{
					p.BringInImmediate();
				}
			}
			else
			{
				if(!immediate)
				{
					p.Dismiss();
				}
				else
				{
					p.DismissImmediate();
				}
			}
		}
	}

	private void BringInPanels(params UIPanel[] panels)
	{
		// The counter is set to the number of panels, and each OnBroughtIn call lowers it by one
		// until onBroughtIn fires at zero.
		this.transitionInCounter = panels.Length;
		foreach(UIPanel panel in panels)
		{
			panel.onBroughtIn += OnBroughtIn;
			panel.BringIn();
		}
	}

	/// <summary>
	/// Active panels are counted before any is dismissed, so a callback arriving early cannot reach
	/// zero before all are counted; inactive panels are skipped. If none is active, the counter
	/// stays 0 and OnDismissed is not reached from here.
	/// </summary>
	private void DismissPanels(params UIPanel[] panels)
	{
		transitionOutCounter = 0;
		foreach(UIPanel panel in panels)
		{
			if(Util.IsActiveSafe(panel.gameObject))
			{
				transitionOutCounter++;
			}
		}

		foreach(UIPanel panel in panels)
		{
			if(Util.IsActiveSafe(panel.gameObject))
			{
				panel.onDismissed += OnDismissed;
				panel.Dismiss();
			}
		}
	}

	public void SetOneTips(IgGameTips _tips)
	{
		SetTips(new IgGameTips[] { _tips });
	}

	/// <summary>
	/// Ignored while inactive. When the first tip is of Skills type it is always shown first;
	/// otherwise RandomItem picks the index. Null or empty input shows the None layout.
	/// </summary>
	public void SetTips(IgGameTips[] _tips = null)
	{
		if(!isActive) return;
		currentTips   = _tips;
		if(currentTips != null && currentTips.Length > 0)
		{
			if(currentTips[0].type == IgGameTips.Type.Skills)
			{
				currentHint = 0;
			}
			else
			{
				currentHint = IgMath.RandomItem(currentTips);
			}
			SetOneHint(currentTips[currentHint]);
		}
		else
		{
			currentHint = -1;
			SetOneHint(null);
		}
	}

	private void SetTipsIcon(bool show, string id)
	{
		// An icon is shown only when it is requested, the id is non-empty and IgIconsManager
		// exists; otherwise the icon is hidden.
		if(show && !string.IsNullOrEmpty(id) && IgSingletonMonoBehaviour<IgIconsManager>.isInstantiated)
		{
			tipsIcon.SetRenderableRecursively(true);
			IgIconDesc    icon   =  IgSingletonMonoBehaviour<IgIconsManager>.i.GetIcon(id);
			IgIconsTools.SetupIcon(tipsIcon, icon);
		}
		else
		{
			tipsIcon.SetRenderableRecursively(false);
		}
	}

	private void SetOneHint(IgGameTips _tips)
	{
		if(_tips != null)
		{
			ActivateTips(_tips.type, true);
			switch(_tips.type)
			{
			case IgGameTips.Type.Big:
				tipsText.text = IgSingletonClassic<IgLocalization>.i.GetString(_tips.id);
				SetTipsIcon(true, _tips.icon);
				break;

			case IgGameTips.Type.Small:
				tipsText.text = IgSingletonClassic<IgLocalization>.i.GetString(_tips.id);
				SetTipsIcon(true, _tips.icon);
				break;

			// Skill icons are filled in the order SelectSkillIcons returns them, and any slots
			// left over are hidden; with 4 slots and 2 ids returned, slots 2 and 3 are hidden.
			case IgGameTips.Type.Skills:
				skillsTipsText.SetText(skillsTipsText.text);
				int i = 0;
				foreach(string icon in IgSingletonClassic<IgGameTipsManager>.i.SelectSkillIcons(skillsTipsIcons.Length))
				{
					IgIconsTools.SetupIcon(skillsTipsIcons[i++], IgSingletonMonoBehaviour<IgIconsManager>.i.GetIcon(icon));
				}
				while(i < skillsTipsIcons.Length)
				{
					skillsTipsIcons[i++].SetRenderableRecursively(false);
				}
				break;

		case IgGameTips.Type.Items:
				itemsTipsText.SetText(itemsTipsText.text);
				break;
			}

			// Runs after the text is set, because the button position depends on the tipsText
			// mesh.
			PlaceNewHintButton();
		}
		else
		{
			ActivateTips(IgGameTips.Type.None, true);
		}
	}

	/// <summary>
	/// Chooses which balloon renders for a tip type; the help text changes only when includeHelp is
	/// set, and shows for None and Items.
	/// </summary>
	private void ActivateTips(IgGameTips.Type type, bool includeHelp)
	{
		tipsText.SetRenderableRecursively(type == IgGameTips.Type.None || type == IgGameTips.Type.Big);
		if(includeHelp) tipsHelpText.SetRenderableRecursively(type == IgGameTips.Type.None || type == IgGameTips.Type.Items);
		skillsTipsText.SetRenderableRecursively(type == IgGameTips.Type.Skills);
		itemsTipsText.SetRenderableRecursively(type == IgGameTips.Type.Items);
	}

	/// <summary>
	/// The flags are stored so SwitchArtMode can apply them again; artMode decides whether logo or
	/// artLogo carries the logo flag.
	/// </summary>
	public void SetProgressVisible(bool v = true, bool vlogo = true)
	{
		isProgressVisible = v;
		isLogoVisible     = vlogo;

		progress.SetRenderableRecursively(isProgressVisible);
		(logo    ).SetRenderableRecursively(!artMode && isLogoVisible);
		(artLogo ).SetRenderableRecursively(artMode && isLogoVisible);
	}

	public void ShowTapToContinue(Action _btnHandler)
	{
		if(!isActive) return;
		onContinue = _btnHandler;

		EnableUICamera();
		SetProgressVisible(false, false);
		tapToContinue.BringIn();
		PlaySound();
		// A Skills tip is removed here, so a different tip is on screen while the player is asked
		// to continue.
		SkipSkillsHint();
		ShowNewHintButton();
		ClockMode(false);
	}

	/// <summary>
	/// Puts the new-hint panel 57.5 units below the bottom centre of the tip text, keeping its own
	/// x and z. It is allowed only when a point 27.5 units lower still projects above the bottom
	/// edge of the screen.
	/// </summary>
	private void PlaceNewHintButton()
	{
		Vector2 mbr = tipsText.GetMeshCenter() + new Vector2(0, -(tipsText.GetMeshSize().y * 0.5f));
		Vector3 wbr = tipsText.transform.TransformPoint(new Vector3(mbr.x, mbr.y, 0));
		wbr.x = newHintPanel.transform.position.x;
		wbr.z = newHintPanel.transform.position.z;
		newHintPanel.transform.position = wbr + new Vector3(0f, -57.5f, 0f);
		canShowNewHintButton = false;
		if(selfCamera != null)
		{
			Vector3 p = selfCamera.WorldToScreenPoint(newHintPanel.transform.position + new Vector3(0f, -27.5f, 0f));
			canShowNewHintButton = p.y > 0f;
		}
	}

	private void ShowNewHintButton()
	{
		if(!isActive) return;
		if(!canShowNewHintButton) return;
		if(!tipsText.renderer.enabled) return; // "New hint" is only shown when tut is visible.
		// Needs at least two tips and one already on screen, so that there is a different one to
		// switch to.
		if(currentTips == null || currentTips.Length < 2 || currentHint < 0) return;
		EnableUICamera();
		SetProgressVisible(false, false);
		newHintPanel.BringIn();
	}

	private void OnNewHint()
	{
		PlaySound();
		ShowNewHint();
	}

	/// <summary>
	/// Removes the current Skills tip from the array so it cannot come back, then picks another.
	/// </summary>
	private void SkipSkillsHint()
	{
		if(currentHint >= 0 && currentTips[currentHint].type == IgGameTips.Type.Skills)
		{
			IgUtils.ArrayRemoveAt(ref currentTips, currentHint);
			currentHint = -1;
			ShowNewHint();
		}
	}

	private void ShowNewHint()
	{
		if(currentTips == null || currentTips.Length == 0) return;
		// RandomExcept chooses an index in 0 to Length that differs from the current one; a
		// negative result leaves the current tip as it is.
		currentHint   = IgMath.RandomExcept(0, currentTips.Length, currentHint);
		if(currentHint < 0) return;
		SetOneHint(currentTips[currentHint]);
	}

	private void PlaySound()
	{
		RalreVoManager.PlayGUIAudioSource(sound);
	}

	public void ShowGameDataError(Action onButton)
	{
		if(!isActive) return;
		onRetryBundleLoadingButton = onButton;

		EnableUICamera();
		SetProgressVisible(false, false);
		errorGameData.BringIn();
		PlaySound();
		// The retry button is shown only when a handler is given.
		errorGameDataButton.gameObject.SetActiveRecursively(onRetryBundleLoadingButton != null);
	}

	/// <summary>
	/// Ignored unless the error panel is active. The handler runs once, after the panel has
	/// finished dismissing, and is then cleared.
	/// </summary>
	private void OnRetryBundleLoadingButton()
	{
		if(!Util.IsActiveSafe(errorGameData.gameObject)) return;
		errorGameData.onDismissed += () =>
		{
			if(onRetryBundleLoadingButton != null)
			{
				onRetryBundleLoadingButton();
				onRetryBundleLoadingButton = null;
			}
		};
		errorGameData.Dismiss();
	}

	public void ShowBundleLoading(Action onButton)
	{
		if(!isActive) return;
		onBundleLoadingButton = onButton;

		EnableUICamera();
		// Progress stays visible and the logo is hidden; the button label and state text start
		// empty, which hides the button.
		SetProgressVisible(true, false);
		bundleLoadingPanel.BringIn();

		SetupBundleLoadingButton(IgLocalizationTag.empty);
		SetupBundleLoadingState(string.Empty);
	}

	public void DismissBundleLoading()
	{
		if(!isActive) return;
		if(!Util.IsActiveSafe(bundleLoadingPanel.gameObject)) return;
		
		bundleLoadingPanel.Dismiss();
	}

	public bool IsBundleLoading()
	{
		return Util.IsActiveSafe(bundleLoadingPanel.gameObject);
	}

	/// <summary>
	/// An empty tag hides the button's parent. The button is tappable unless the tag is empty or is
	/// the pause tag.
	/// </summary>
	public void SetupBundleLoadingButton(IgLocalizationTag tag)
	{
		bundleLoadingButtonLabel.transform.parent.gameObject.SetRenderableRecursively(!tag.IsEmpty());
		bundleLoadingButtonLabel.Text = IgSingletonClassic<IgLocalization>.i.GetString(tag);
		bundleLoadingButton.Tap       = tag != IgLocTag.GUI_PAUSE_BUNDLES && !tag.IsEmpty();
	}
	
	public void SetupBundleLoadingState(string text)
	{
		bundleLoadingError.Text = text;
	}

	private void OnBundleLoadingButton()
	{
		if(onBundleLoadingButton != null)
		{
			onBundleLoadingButton();
		}
	}

	/// <summary>
	/// Without a mission, every difficulty counts as available and completion is looked up with an
	/// empty id. Bullets get sprite state 1 when available and 0 when not, unavailable buttons are
	/// disabled and rewards are hidden.
	/// </summary>
	public void ShowDifficultySelection(IgMissionParameters missionParams, Action<IgMissionDifficulty> _btnHandler)
	{
		if(!isActive) return;

		string mid = string.Empty;

		if(missionParams != null && missionParams.mission != null)
		{
			mid = missionParams.mission.ident;
			for(int i = 0; i < avlblDiffs.Length; i ++)
			{
				avlblDiffs[i] = IgSingletonClassic<IgPlayerProfile>.i.IsDifficultyAvailable(missionParams.mission, (IgMissionDifficulty)new IgMissionDifficultyIndex(i));
			}
		}
		else
		{
			for(int i = 0; i < avlblDiffs.Length; i ++)
			{
				avlblDiffs[i] = true;
			}
		}

		for(int i = 0; i < avlblDiffs.Length; i ++)
		{
			if(diffBullets[i] != null)
			{
				foreach(PackedSprite ps in diffBullets[i].GetComponentsInChildren<PackedSprite>(true))
				{
					ps.SetState(avlblDiffs[i]?1:0);
				}
			}

			if(diffBtns[i] != null)
			{
				diffBtns[i].SetControlState(avlblDiffs[i] ? UIButton.CONTROL_STATE.NORMAL : UIButton.CONTROL_STATE.DISABLED);
			}

			if(rewards[i] != null)
			{
				rewards[i].SetRenderableRecursively(false);
			}

			if(completeIcons[i] != null)
			{
				completeIcons[i].SetupIcon(IgSingletonClassic<IgPlayerProfile>.i.IsMissionDifficultyVictoried(mid, (IgMissionDifficulty)new IgMissionDifficultyIndex(i))?
					"CHALLENGE_COMPLETE": "CHALLENGE_UNCOMPLETE");
			}
		}
		
		onDifficulty = _btnHandler;

		EnableUICamera();
		SetProgressVisible(false, false);
		difficulty.BringIn();
		difficultyLabel.BringIn();
		SkipSkillsHint();
		ShowNewHintButton();
		ClockMode(false);
	}


	/// <summary>
	/// Back panels for the current mode: the two art panels, or back alone.
	/// </summary>
	UIPanel[] GetBackPanels()
	{
		return artMode ? new UIPanel[]{ artPanel, artBackgroundPanel } : new UIPanel[]{ back };
	}

	/// <summary>
	/// Bundle handlers are cleared before the panels go out so a late click does nothing. Sound
	/// volume is restored at once, without waiting for the transitions to end.
	/// </summary>
	public void Dismiss()
	{
		if(!isActive) return;

		onBundleLoadingButton      = null;
		onRetryBundleLoadingButton = null;

		if(!artMode)
		{
			DismissPanels(panel, back, difficulty, difficultyLabel, tapToContinue, newHintPanel, errorGameData, bundleLoadingPanel);
		}
		else
		{
			DismissPanels(panel, artPanel, artBackgroundPanel, difficulty, difficultyLabel, tapToContinue, newHintPanel, errorGameData, bundleLoadingPanel);
		}
		IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.setSfxVolume(IgSingletonClassic<IgGameOptions>.instance.sfxVolume);
	}
	
	/// <summary>
	/// Eases the bar toward opProgress and never moves it backward. Example: speed 2 with deltaTime
	/// 0.02 gives a step of 0.04; at 0.48 with target 0.5 the bar gains only 0.02.
	/// </summary>
	void Update()
	{
		if(!isActive) return;

		if(operation != null)
		{
			IgProgress set = operation;
			if(set.isDone)
			{
				if(set == operation)
				{
					operation  = null;
					opProgress = 1f;
				}
			}
			else
			{
				opProgress = operation.progress;
			}
		}

		float dif = opProgress - progress.Value;
		float spd = Mathf.Max(Time.deltaTime * speed, 0f);

		if(dif > 0f)
		{
			progress.Value += Mathf.Min(spd, dif);
		}
	}

	void OnBroughtIn()
	{
		transitionInCounter--;
		if(transitionInCounter == 0 && onBroughtIn != null)
		{
			onBroughtIn();
			onBroughtIn = null;
		}
	}

	/// <summary>
	/// When the count reaches zero the screen is fully torn down; the handler is copied and cleared
	/// before it runs, so it can subscribe again or call BringIn.
	/// </summary>
	void OnDismissed()
	{
		transitionOutCounter--;
		if(transitionOutCounter == 0)
		{
			isActive = false;
			DisableUICamera();
			ClockMode(false);
			Util.SetActiveSafe(selfCamera.gameObject, false);
			selfCamera.enabled = false;
			StopCoroutine("SwitchArtTextures");
			UnloadArtTexture();
			IgStatistics.EventEnd("GUI Loading");
			IgSingletonClassic<IgGameOptions>.i.lockControlFPS.Unlock(this);
			if(onDismissed != null)
			{
				Action handler = onDismissed;
				onDismissed = null;
				handler();
			}
		}
	}

	private void OnEasy()
	{
		SelectDifficulty(IgMissionDifficulty.EASY);
	}

	private void OnNormal()
	{
		SelectDifficulty(IgMissionDifficulty.NORMAL);
	}

	private void OnHard()
	{
		SelectDifficulty(IgMissionDifficulty.HARD);
	}

	/// <summary>
	/// The handler runs before Dismiss and is cleared, so a second selection does not reach it.
	/// </summary>
	private void SelectDifficulty(IgMissionDifficulty diff)
	{
		PlaySound();
		if(onDifficulty != null)
		{
			onDifficulty(diff);
		}
		onDifficulty = null;
		Dismiss();
	}

	private void OnContinue()
	{
		PlaySound();
		if(onContinue != null)
		{
			onContinue();
		}
		onContinue = null;
		Dismiss();
	}

	void EnableUICamera()
	{
		// Adds the loading camera after the existing UI cameras, using its own culling mask.
		UIManager.instance.AddCamera(selfCamera, selfCamera.cullingMask, Mathf.Infinity, UIManager.instance.uiCameras.Length);
	}
	void DisableUICamera()
	{
		UIManager.instance.RemoveCamera(selfCamera);
	}

	#region Art Mode
	/// <summary>
	/// While active, the old mode's back panels go out, the mode changes and the new mode's back
	/// panels come in; entering art mode starts from a random texture.
	/// </summary>
	public void SwitchArtMode(bool mode, bool immediate = false)
	{
		if(artMode == mode) return;
		Start();

		if(isActive)
		{
			ChangePanels(false, immediate, GetBackPanels());
		}

		artMode = mode;
		if(artMode)
		{
			currentArtSprite = UnityEngine.Random.Range(0, artTextures.Length);
			LoadArtTexture();
			StartCoroutine("SwitchArtTextures");
		}

		if(isActive)
		{
			SetProgressVisible(isProgressVisible, isLogoVisible);
			ChangePanels(true, immediate, GetBackPanels());
		}
	}

	/// <summary>
	/// Moves to the next texture every artSwitchPeriod seconds; once artMode is false the loop ends
	/// after its current wait.
	/// </summary>
	IEnumerator SwitchArtTextures()
	{
		while(artMode)
		{
			yield return new WaitForSeconds(artSwitchPeriod);
			currentArtSprite ++;
			LoadArtTexture();
		}
	}

	void LoadArtTexture()
	{
		UnloadArtTexture();

		// Wraps the index; with 3 textures, index 3 becomes 0.
		if(currentArtSprite >= artTextures.Length)
		{
			currentArtSprite = 0;
		}
		// Textures are read from a LoadingBackgrounds folder under Resources; if loading fails the
		// material keeps no texture and no resizing takes place.
		string spath = "LoadingBackgrounds/" + artTextures[currentArtSprite];
		artTexture = Resources.Load(spath) as Texture;
			
		if(artTexture == null) return;
		artMaterialClone.mainTexture = artTexture;
		IgArtScreen.ResizeSprite(this.selfCamera, artSprite,     1.6f, true);
		IgArtScreen.ResizeSprite(this.selfCamera, artBackground, 1f,   false);
	}
		
	/// <summary>
	/// Clears the material before unloading the asset and does nothing when no texture is loaded.
	/// </summary>
	void UnloadArtTexture()
	{
		if(artTexture == null) return;
		artMaterialClone.mainTexture = null;
		Resources.UnloadAsset(artTexture);
		artTexture = null;
	}
	#endregion

	/// <summary>
	/// Lists the tags that bundleLoadingButtonLabel can show.
	/// </summary>
	[LocalizationTag] IEnumerator LocalizationTags()
	{
		yield return new IgLocalizationTagInfo(IgLocTag.GUI_PAUSE_BUNDLES,   bundleLoadingButtonLabel);
		yield return new IgLocalizationTagInfo(IgLocTag.GUI_RESUME_BUNDLES,  bundleLoadingButtonLabel);
		yield return new IgLocalizationTagInfo(IgLocTag.GUI_RESTART_BUNDLES, bundleLoadingButtonLabel);
	}

	/// <summary>
	/// Maps the download state to a button label; other states give the empty tag, which hides the
	/// button in SetupBundleLoadingButton.
	/// </summary>
	public static IgLocalizationTag BundleLoadingButtonTag(GooglePlayDownloader.FetchOBBState state)
	{
		switch(state)
		{
		case GooglePlayDownloader.FetchOBBState.Processing: return IgLocTag.GUI_PAUSE_BUNDLES;
		case GooglePlayDownloader.FetchOBBState.Paused:     return IgLocTag.GUI_RESUME_BUNDLES;
		case GooglePlayDownloader.FetchOBBState.Fail:       return IgLocTag.GUI_RESTART_BUNDLES;
		default:                                            return IgLocalizationTag.empty;
		}
	}
}
