/*
 * Drives the options menu, a singleton with several tabs of panels. Start wires the back button,
 * fills the version labels, initialises each tab and hides every panel; ShowOptions calls Start
 * first if it has not run. ShowOptions shows the background, parent and general panels, forces the
 * GENERAL tab and starts music if none plays. ChangeState shows only the chosen tab's panels and
 * scrolls its list to the top. HideOptions saves the options, hides every panel and runs onClose
 * once, after the first parent panel is dismissed when one exists.
 */
using UnityEngine;

public class IgOptionsMenu : IgSingletonMonoBehaviour<IgOptionsMenu>
{
	public enum OptionState
	{
		GENERAL,
        GAME,
        FACEBOOK,
        TWITTER,
        GAMECENTER,
        SOCIALS,
		GOOGLEPLAY,
		STEAMCENTER
    }

	[System.Serializable]
	public class OptionTab
	{
		public RalreVoInputHelper tabButton;
		public UIPanel[] statePanels;
		public UIScrollList stateList;
		public System.Collections.Generic.List<UIListItemContainer> stateContainers;
		public System.Collections.Generic.List<UIListItemContainer> iosContainers;
		public System.Collections.Generic.List<UIListItemContainer> androidContainers;
		public System.Collections.Generic.List<UIListItemContainer> steamContainers;
		public OptionState state;

		ChangeStateDelegate del;

		IgGuideDialog.ScrollArrows scrollArrows;

		public enum TabPlatform
		{
			ALL,
			IOS,
			ANDROID,
			STEAM
		}
		public TabPlatform tabPlatform = TabPlatform.ALL;

		public void Initial(ChangeStateDelegate d, TabPlatform platform, GameObject scrollArrowsPrefab)
		{
			// A tab limited to another platform is hidden and gets no click handler, list items or
			// scroll arrows.
			if (tabPlatform != TabPlatform.ALL && tabPlatform != platform)
			{
				RalreVoManager.SetEnableEZGUI(tabButton.gameObject, false);
				RalreVoManager.SetStatePanels(statePanels, false, true);
				return;
			}
			del = d;
			if (tabButton != null)
			{
				// The lambda calls del when the tab is clicked, passing this tab's state to the
				// menu's ChangeState.
				tabButton.Clicked += () => del(state);
			}
			if (stateList == null)
			{
				return;
			}

			// The set makes a container listed in both stateContainers and androidContainers go
			// into the scroll list only once; only these two lists are read here.
			var toAdd = new System.Collections.Generic.HashSet<UIListItemContainer>();
			AddStates(stateContainers, toAdd);
			AddStates(androidContainers, toAdd);

            stateList.LateUpdate();

			// Only the GENERAL and GAME tabs get scroll arrows; other tabs keep scrollArrows null,
			// and that value is passed on to SetScrollArrows.
			switch (state)
			{
			    case OptionState.GENERAL:
				scrollArrows = IgGuideDialog.CreateScrollArrows(stateList.slider, scrollArrowsPrefab, IgPlayerProfile.TutorialHint.OPTIONS_SLIDER_GEN);
				break;
			    case OptionState.GAME:
				scrollArrows = IgGuideDialog.CreateScrollArrows(stateList.slider, scrollArrowsPrefab, IgPlayerProfile.TutorialHint.OPTIONS_SLIDER_IND);
				break;
			}
		}

		void AddStates(System.Collections.Generic.List<UIListItemContainer> states, System.Collections.Generic.HashSet<UIListItemContainer> added)
		{
			if (states == null)
			{
				return;
			}

			for (int i = 0; i < states.Count; ++i)
			{
				if (states[i] == null)
				{
					continue;
				}

				if (added.Contains(states[i]))
				{
					continue;
				}

				added.Add(states[i]);

			    // The GameObject that Radical.AddChild returns for the container is what is added
			    // to the scroll list.
			    GameObject go = Radical.AddChild(stateList.gameObject, states[i].transform);
				stateList.AddItem(go);
			}
		}

		public void UpdateState(OptionState current)
		{
			if (tabButton != null)
			{
			    // Tap shows this tab's button as selected only while it is the current tab.
			    tabButton.Tap = state == current;
			}
			IgGuideDialog.SetScrollArrows(scrollArrows, state == current);
		}
	}

	public delegate void ChangeStateDelegate(OptionState state);
	public event System.Action onClose;

	public RalreVoInputHelper backBtn;
	public SpriteText versionNumber;
	public SpriteText buildVersionInfo;
	public UIPanel[] parentPanels;
	public UIPanel[] generalPanels;
	[SerializeField]
	private GameObject scrollArrowsPrefab;

	public OptionTab[] tabs;

    bool wasStarted;
    
    public OptionState currentState { get; private set; }

    void Start()
	{
		if (wasStarted)
		{
			return;
		}
		wasStarted = true;

		backBtn.Clicked += HideOptions;

		// The platform is always ANDROID here, so every tab marked IOS or STEAM is disabled.
		OptionTab.TabPlatform platform = OptionTab.TabPlatform.ANDROID;
		platform = OptionTab.TabPlatform.ANDROID;

        // Any exception while building the version text blanks both labels. Example: info "X",
        // build 12, revision 3 gives "X | BN: 12\n DR: 3"; the DR line appears only when the
        // revision is zero or more.
        try
        {
            versionNumber.Text = "v: " + IgApp.bundleVersion;
            string vers = IgApp.buildVersionInfo;
            if (!string.IsNullOrEmpty(vers))
            {
                vers += " | ";
			}
            vers += "BN: " + IgApp.buildNumber;
            int updateRevision = IgUpdater.GetUpdateRevision();
            if (updateRevision >= 0)
            {
                vers += "\n DR: " + updateRevision.ToString();
			}
            buildVersionInfo.Text = vers;
		}
        catch (System.Exception)
        {
            if (versionNumber != null)
            {
                versionNumber.Text = string.Empty;
			}
            if (buildVersionInfo != null)
            {
                buildVersionInfo.Text = string.Empty;
			}
		}

		for (int i = 0; i < tabs.Length; i++)
		{
			tabs[i].Initial(ChangeState, platform, scrollArrowsPrefab);
			RalreVoManager.SetStatePanels(tabs[i].statePanels, false, true);
		}

		RalreVoManager.SetStatePanels(generalPanels, false, true);
		RalreVoManager.SetStatePanels(parentPanels, false, true);

		// The back callback is hooked only if a pause menu exists when Start runs.
		if (IgSingletonMonoBehaviour<IgGamePauseMenu>.isInstantiated)
		{
			IgSingletonMonoBehaviour<IgGamePauseMenu>.instance.BackClickCallBack += OptionsInGameChangeState;
		}
	}

	public void ChangeState(OptionState state)
	{
		ChangeState(state, false);
	}

	void ChangeState(OptionState state, bool now)
	{
		// now forces a full refresh even for the current tab; ShowOptions uses it so every show
		// resets to GENERAL.
		if (!now && state == currentState)
		{
			return;
		}

		// The hint for the tab being left is recorded while currentState still names it.
		if (currentState != state)
		{
			TutorialHelperSliderMoved(false);
		}
		currentState = state;

		for (int i = 0; i < tabs.Length; i++)
		{
			RalreVoManager.SetStatePanels(tabs[i].statePanels, tabs[i].state == currentState, false);
			tabs[i].UpdateState(currentState);
			if (tabs[i].stateList != null)
			{
				tabs[i].stateList.ScrollPosition = 0.0f;
			}
		}
	}

	public bool IsShow { get; private set; }

	/// <summary>
	/// The object given to ShowOptions is kept so HideOptions passes the same one to the
	/// background's Hide.
	/// </summary>
	UnityEngine.Object _ofset = null;

	public void ShowOptions()
	{
		ShowOptions(this);
	}

	public void ShowOptions(UnityEngine.Object ofset)
	{
		if (!wasStarted)
		{
			Start();
		}

		IsShow = true;

		_ofset = ofset;
		if (IgSingletonMonoBehaviour<IgBackground>.isInstantiated)
		{
			IgSingletonMonoBehaviour<IgBackground>.i.Show(_ofset, HideOptions, false);
		}

		// While a pause menu exists, the parent panels are hidden instead of shown.
		if (!IgSingletonMonoBehaviour<IgGamePauseMenu>.isInstantiated)
		{
			RalreVoManager.SetStatePanels(parentPanels, true, false);
		}
		else
		{
			RalreVoManager.SetStatePanels(parentPanels, false, true);
		}

		RalreVoManager.SetStatePanels(generalPanels, true, false);
		ChangeState(OptionState.GENERAL, true);

		// Music is started only when none plays: menu music on the main menu, the mission's sound
		// type in a game with a mission, and mission music otherwise.
		if (!IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.isPlaying)
		{
			if (IgSingletonMonoBehaviour<IgMainMenu_Logic>.isInstantiated)
			{
				IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.Play(IgAudioManager.TypeSound.Menu, false);
			}
			else if (IgSingletonMonoBehaviour<IgGame>.isInstantiated && IgSingletonMonoBehaviour<IgGame>.instance.missionParams != null && IgSingletonMonoBehaviour<IgGame>.instance.missionParams.mission != null)
			{
				IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.Play(IgSingletonMonoBehaviour<IgGame>.instance.missionParams.mission.sound_type, false);
			}
			else
			{
				IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.Play(IgAudioManager.TypeSound.Mission, false);
			}
		}
	}

	public void HideOptions()
	{
		IsShow = false;
		// With music volume at zero or below, closing the menu stops any audio still playing.
		if (IgSingletonClassic<IgGameOptions>.instance.musicVolume <= 0)
		{
			if (IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.isPlaying)
			{
				IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.StopManager();
			}
		}

		IgSingletonClassic<IgGameOptions>.instance.Save();

		TutorialHelperSliderMoved(true);

		RalreVoManager.SetStatePanels(generalPanels, false, false);
		for (int i = 0; i < tabs.Length; i++)
		{
			RalreVoManager.SetStatePanels(tabs[i].statePanels, false, false);
		}

		// When the first parent panel exists, onClose and the pause menu's ShowElements wait for
		// its dismissal; otherwise they run at once.
		if (parentPanels.Length > 0 && parentPanels[0] != null)
		{
			parentPanels[0].onDismissed += OnCloseAfterDismiss;
			if (IgSingletonMonoBehaviour<IgGamePauseMenu>.isInstantiated)
			{
				parentPanels[0].onDismissed += IgSingletonMonoBehaviour<IgGamePauseMenu>.instance.ShowElements;
			}
		}
		else
		{
			OnCloseAfterDismiss();
			if (IgSingletonMonoBehaviour<IgGamePauseMenu>.isInstantiated)
			{
				IgSingletonMonoBehaviour<IgGamePauseMenu>.instance.ShowElements();
			}
		}

		RalreVoManager.SetStatePanels(parentPanels, false, false);

		if (IgSingletonMonoBehaviour<IgBackground>.isInstantiated)
		{
			IgSingletonMonoBehaviour<IgBackground>.i.Hide(_ofset);
		}

        if (IgSingletonMonoBehaviour<IgCombat>.isInstantiated &&
		    IgSingletonMonoBehaviour<IgCombat>.i.turboMode &&
		    !IgSingletonMonoBehaviour<IgCombat>.i.IsControledByPlayer(IgSingletonMonoBehaviour<IgCombat>.i.side))
		{
			IgSingletonMonoBehaviour<IgCamera>.i.StopThreads().AddThread(new IgCameraLookAt(IgSingletonMonoBehaviour<IgCombat>.i.ActiveAlly(IgUnit.Side.Team1)));
		}
	}

	void OptionsInGameChangeState(IgGamePauseMenu.StateEnum st)
	{
		if (st == IgGamePauseMenu.StateEnum.OPTIONS)
		{
			HideOptions();
		}
	}

	void OnCloseAfterDismiss()
	{
		// onClose is cleared after it runs, so its handlers fire once per close and must subscribe
		// again.
		if (onClose != null)
		{
			onClose();
			onClose = null;
		}
	}

	void BackFadeClick(ref POINTER_INFO ptr)
	{
		// Only a pointer release closes the menu.
		if (ptr.evt != POINTER_INFO.INPUT_EVENT.RELEASE)
		{
			return;
		}
		HideOptions();
	}

	void TutorialHelperSliderMoved(bool onHide)
	{
		// Marks the slider hint for the tab being left or closed; on hide the tab buttons are not
		// refreshed.
		switch (currentState)
		{
			case IgOptionsMenu.OptionState.GAME:
			IgSingletonClassic<IgPlayerProfile>.instance.SetHint(IgPlayerProfile.TutorialHint.OPTIONS_SLIDER_IND);
			break;
			case IgOptionsMenu.OptionState.GENERAL:
			IgSingletonClassic<IgPlayerProfile>.instance.SetHint(IgPlayerProfile.TutorialHint.OPTIONS_SLIDER_GEN);
			break;
		}

		if (!onHide)
		{
			for (int i = 0; i < tabs.Length; i++)
			{
				tabs[i].UpdateState(currentState);
			}
		}
	}
}
