/*
 * Runs the in-game pause menu as a small state machine held in state. ShowPauseMenu brings the
 * panels in and sets PAUSE, and the challenges, options and help buttons dismiss the pause panels,
 * hand control to other singletons and record which sub-screen is open. Every back press from the
 * back button or the background goes through BackClick into BackClickCallBack, which Start seeds
 * with back_PAUSE, so the current state decides whether the menu closes through BackToPlay and
 * Hide or only cancels an exit-confirm state. Start wires the handlers and hides all panels, and
 * the restart cost shown is worked out from the mission's free restarts and the energy manager.
 */
using System;
using System.Collections;

using UnityEngine;

public partial class IgGamePauseMenu : IgSingletonMonoBehaviour<IgGamePauseMenu> {
    /// <summary>
    /// Which screen the menu is on: HIDE means closed, and EXIT_GAME, EXIT_APP and RESTART are
    /// confirm states in which the challenges, options and help buttons cancel the confirmation
    /// instead of opening their screens.
    /// </summary>
    public enum StateEnum {
        HIDE,
        PAUSE,
        OPTIONS,
        CHALLENGES,
        DIALOGS,
        HELP,
        EXIT_GAME,
        EXIT_APP,
        RESTART,
        ENERGY
    }

    /// <summary>
    /// Receives the state that was current when back was pressed, so each handler can react to the
    /// screen being left.
    /// </summary>
    public delegate void BackClickDelegate( StateEnum _state );

    [SerializeField]
    private UIPanel[] elements;
    [SerializeField]
    private UIPanel   parentPanel;
    [SerializeField]
    private UIPanel[] parentSmallSizePanels;
    [SerializeField]
    private UIPanel   backbuttonPanel;

    [SerializeField]
    private IgSimpleSpriteResizer backsprite;

    public         bool      isShow { get; private set; }
    public Action onBackToPlay;
    public Action onExitGame;

    [SerializeField]
    private RalreVoInputHelper backButton;

    [SerializeField]
    private IgLocalized missionName;
    [SerializeField]
    private IgLocalized difficulty;

    [SerializeField]
    private RalreVoInputHelper exitGameBtn;
    [SerializeField]
    private RalreVoInputHelper challengesBtn;
    [SerializeField]
    private RalreVoInputHelper optionsBtn;
    [SerializeField]
    private RalreVoInputHelper helpBtn;
    [SerializeField]
    private RalreVoInputHelper exitAppBtn;
    [SerializeField]
    private RalreVoInputHelper restartBtn;

    [SerializeField]
    public UIPanel        challengesTutorSelectedPanel;

    [SerializeField]
    private UIPanel   pauseStatePanel;
    [SerializeField]
    private UIPanel   confirmExitPanel;
    [SerializeField]
    private SpriteText confirmExitTitle;
    [SerializeField]
    private SpriteText confirmExitDesc;

    [LocalizationField("GameExitButton")]
    public SpriteText exitBtnText;
    [LocalizationField("AppExitButton")]
    public SpriteText exitAppBtnText;
    [LocalizationField("RestartButton")]
    public SpriteText restartBtnText;
    [SerializeField]
    private SpriteText energy_count;
    [SerializeField]
    private IgAutoSetupIcon energy_icon;
    [SerializeField]
    private GameObject exitAppBtnIcon;

    public IgInvisibleControl debug;
    [SerializeField]
    private GameObject energy_placement;
    [SerializeField]
    private GameObject energy_prefab;
    private IgEnergyList energyList;

    public BackClickDelegate BackClickCallBack;
    private bool             wasStarted;

    /// <summary>
    /// Starts as PAUSE rather than HIDE, so ShowElements and BackFromBuyEnergy already act before
    /// the first ShowPauseMenu.
    /// </summary>
    private StateEnum        state = StateEnum.PAUSE;

    #region delegate

    private void Start() {
      // wasStarted keeps a second call from subscribing every button handler twice.
      if( wasStarted )
        return;

      wasStarted = true;

      exitGameBtn.Clicked   += ExitGame;
      challengesBtn.Clicked += Challenges;
      optionsBtn.Clicked    += Options;
      helpBtn.Clicked       += HelpClick;

      // back_PAUSE is added to whatever the public delegate already holds, so all subscribed
      // handlers run on each back press.
      BackClickCallBack     += back_PAUSE;
      backButton.Clicked    += BackClick;

      restartBtn.Clicked    += Restart;

      // The exit-application button's object is removed at startup, so nothing in this menu may
      // touch exitAppBtn's object afterwards.
      DestroyObject( exitAppBtn.gameObject );

      // Lets a tap on the bare parent panel cancel an exit or restart confirmation; see
      // ControlPanelInput.
      parentPanel.AddInputDelegate( ControlPanelInput );

      // When energy is not available, energyList stays null.
      if( IgEnergyList.IsAvailable )
        energyList = RalreVoManager.GetComponent<IgEnergyList>( Radical.AddChild( energy_placement, energy_prefab.transform ) );

      // Immediate dismissals put every panel in its hidden state without playing the out
      // animation.
      pauseStatePanel.DismissImmediate();
      confirmExitPanel.DismissImmediate();
      parentPanel.DismissImmediate();

      RalreVoManager.SetStatePanels( elements, false, true );
      RalreVoManager.SetStatePanels( parentSmallSizePanels, false, true );

      if( debug != null ) {
        debug.controlIsEnabled = false;
        RalreVoManager.SetEnableEZGUI( debug.gameObject, false );
      }
    }

    #endregion

    #region buttons

    /// <summary>
    /// Turns the exit button into its confirm step: Tap mode on and the label replaced by the
    /// confirm text; RestoreExitGameButton reverses both.
    /// </summary>
    private void ActivateExitGameButton() {
      exitGameBtn.Tap  = true;
      exitBtnText.Text = IgLocalization.instance.GetString( IgLocTag.GUI_PAUSE_EXITCONFIRM );
    }

    private void RestoreExitGameButton() {
      exitGameBtn.Tap  = false;
      exitBtnText.Text = IgLocalization.instance.GetString( IgLocTag.GUI_PAUSE_EXITGAME );
    }

    private void ActivateExitAppButton() {
    }

    private void RestoreExitAppButton() {
    }

    private void ActivateRestartButton() {
      restartBtn.Tap      = true;
      restartBtnText.Text = IgLocalization.instance.GetString( IgLocTag.GUI_PAUSE_EXITCONFIRM );
    }

    private void RestoreRestartButton() {
      restartBtn.Tap      = false;
      restartBtnText.Text = IgLocalization.instance.GetString( IgLocTag.GUI_PAUSE_RESTARTGAME );
    }

    #endregion

    #region base

    public void ShowBack() {
      // The back button stays blocked until parentPanel finishes coming in, so a back press during
      // the animation is ignored.
      backButton.block = true;
      parentPanel.onBroughtIn += () => backButton.block = false;
      parentPanel.BringIn();

      RalreVoManager.SetStatePanels( parentSmallSizePanels, true, false );
    }
    public void HideBack() {
      parentPanel.Dismiss();
      RalreVoManager.SetStatePanels( parentSmallSizePanels, false, false );
    }

    #endregion

    #region main menu

    private void SetMissionName() {
      // Without a game instance, mission parameters or a mission, plain fallback text is shown
      // instead of localized tags.
      if( !IgGame.isInstantiated || IgGame.i.missionParams == null || IgGame.i.missionParams.mission == null ) {
        missionName.SetText( "Unknown mission" );
        difficulty.SetText( "Unknown difficulty" );
      }
      else {
        missionName.Localize( IgGame.i.missionParams.mission.GetNameTag() );
        difficulty.Localize( GetDifficultyTag( IgGame.i.missionParams.difficulty ) );
      }
    }

    static IgLocalizationTag GetDifficultyTag( IgMissionDifficulty d ) {
      // The tag is built from the enum member's name, so a member X yields the tag GUI_MISS_X;
      // renaming a member changes which string is looked up.
      return new IgLocalizationTag( "GUI_MISS_" + d.ToString() );
    }

    /// <summary>
    /// Each opening resets state to PAUSE and restores all confirm buttons, so the menu never
    /// reopens halfway through a confirmation.
    /// </summary>
    public void ShowPauseMenu() {
      isShow = true;
      state  = StateEnum.PAUSE;

      ShowBack();
      // BackClick is given to the background, so tapping outside the menu acts like the back
      // button.
      IgBackground.i.Show( this, BackClick, false );

      pauseStatePanel.BringIn();
      RalreVoManager.SetStatePanels( elements, true, false );

      SetMissionName();
      RestoreExitGameButton();
      RestoreExitAppButton();
      RestoreRestartButton();

      bool isdisab = ChallengesIsDisabled();

      // A disabled challenges button is locked, made unclickable and its control disabled, all
      // three together.
      challengesBtn.Lock = isdisab;
      challengesBtn.enableClick = !isdisab;
      challengesBtn.Control.controlIsEnabled = !isdisab;

      SpriteText cmp = RalreVoManager.GetComponent<SpriteText>( challengesBtn.gameObject );

      if( cmp != null ) {
        // Greys or whitens the label by replacing only RGB and keeping its current alpha.
        float alpha = cmp.Color.a;

        if( !isdisab ) {
          cmp.SetColor( new Color( 1f, 1f, 1f, alpha ) );
          // The blinking challenge hint is started only while challenges are enabled.
          ShowSelectChallenge();
        }
        else {
          cmp.SetColor( new Color( 0.5f, 0.5f, 0.5f, alpha ) );
        }
      }

      // Help stays locked and grey until the first tutorial is complete.
      bool isacces = IgPlayerProfile.instance.IsFirstTutorialComplete();

      helpBtn.Lock = !isacces;
      helpBtn.enableClick = isacces;
      helpBtn.Control.controlIsEnabled = isacces;

      cmp = RalreVoManager.GetComponent<SpriteText>( helpBtn.gameObject );

      if( cmp != null ) {
        float alpha = cmp.Color.a;

        if( isacces ) {
          cmp.SetColor( new Color( 1f, 1f, 1f, alpha ) );
        }
        else {
          cmp.SetColor( new Color( 0.5f, 0.5f, 0.5f, alpha ) );
        }
      }

      UpdateRestartInfo();
    }

    private bool ChallengesIsDisabled() {
      // True when there is no game instance as well as when the game reports challenges disabled.
      return !( IgGame.isInstantiated && IgGame.instance.IsChallengesEnabled() );
    }

    #endregion

    #region to play

    public void BackToPlay() {
      state  = StateEnum.HIDE;

      // onBackToPlay is hooked to the panel's dismissal, so it runs once the close animation ends
      // rather than immediately.
      if( onBackToPlay != null )
        parentPanel.onDismissed += onBackToPlay;

      Hide();
    }

    #endregion

    #region exit game

    /// <summary>
    /// free gives an empty icon and unblocks the restart button; otherwise the icon shows
    /// GUI_CARS_A when energy will be paid, or the empty tag while counted free restarts remain.
    /// The non-free branch leaves restartBtn.block as it was.
    /// </summary>
    private void UpdateRestartInfo() {
      bool   free, energy;
      int    c, m;

      CheckRestart( out free, out energy, out c, out m );

      if( free ) {
        energy_icon.SetupEmptyIcon();
        energy_count.Text = string.Empty;
        restartBtn.block = false;
      }
      else {
        energy_icon.SetupIcon( energy ? "GUI_CARS_A" : IgAutoSetupIcon.empty_tag );
        energy_count.Text = string.Empty;
      }
    }

    private void CheckRestart( out bool free, out bool energy, out int c, out int m ) {
      // These defaults (free, c 0, m 1) are what every early return hands back.
      free   = true;
      energy = false;
      c      = 0;
      m      = 1;

      if( !IgGame.isInstantiated || IgGame.i.missionParams == null || IgGame.i.missionParams.mission == null )
        return;

      IgMissionParameters p = IgGame.i.missionParams;
      IgDatabase.Mission mis = p.mission;

      // Missions without energy always restart for free.
      if( !mis.energy )
        return;

      int max = mis.GetMaxFreeRestartCount( p.difficulty );

      // A negative maximum is treated like a mission without energy: restarts stay free.
      if( max < 0 )
        return;

      int cur = IgPlayerProfile.i.GetMissionRestarts( mis.ident, p.difficulty );

      // Example: max 3 and cur 1 give free false, energy false, c 1, m 3; once cur reaches 3 the
      // restart costs energy.
      if( cur < max ) {
        free        = false;
        energy      = false;
        c           = cur;
        m           = max;

        return;
      }

      // Past the free limit c and m switch meaning to current and maximum energy.
      m          = IgEnergyManager.i.GetMaxEnergy();
      c          = IgEnergyManager.i.GetCurrentEnergy();

      free       = false;
      energy     = true;
    }

    #endregion

    #region exit application

    private void ApplicationQuit() {
      Application.Quit();
    }

    #endregion

    #region challenges

    private void Challenges() {
      // In a confirm state the tap only cancels the confirmation and no screen opens.
      if( state == StateEnum.EXIT_GAME || state == StateEnum.EXIT_APP || state == StateEnum.RESTART ) {
        RestoreFromExitState();
        return;
      }

      // When no active challenge list exists the click changes nothing, not even state.
      if( IgChallengeActiveList.isInstantiated ) {
        Camera cam = null;

        if( IgCombatUI.isInstantiated ) {
          // The guide dialog gets the combat UI camera when one exists, otherwise null.
          cam = IgCombatUI.instance.camera;
        }

        IgGuideDialog.ShowChallengesInfo( IgChallengeActiveList.i.bar, cam );
        HideSelectChallenge();
        state = StateEnum.CHALLENGES;
        confirmExitPanel.Dismiss();
        pauseStatePanel.Dismiss();
        // ShowChallengeActiveList is handed to SetStatePanels as a callback after the menu
        // elements are turned off.
        RalreVoManager.SetStatePanels( elements, false, false, IgChallengeActiveList.instance.ShowChallengeActiveList );
      }
    }

    #endregion

    #region options

    private void Options() {
      if( state == StateEnum.EXIT_GAME || state == StateEnum.EXIT_APP || state == StateEnum.RESTART ) {
        RestoreFromExitState();
        return;
      }

      if( IgOptionsMenu.isInstantiated ) {
        state = StateEnum.OPTIONS;
        confirmExitPanel.Dismiss();
        pauseStatePanel.Dismiss();
        RalreVoManager.SetStatePanels( elements, false, false, () => IgOptionsMenu.instance.ShowOptions( backsprite ) );
      }

      // Runs even when no options menu exists, so the hint stops either way.
      HideSelectChallenge();
    }

    #endregion

    #region help

    private void HelpClick() {
      if( state == StateEnum.EXIT_GAME || state == StateEnum.EXIT_APP || state == StateEnum.RESTART ) {
        RestoreFromExitState();
        return;
      }

      if( IgGuideTitle.isInstantiated ) {
        // Help takes over the whole screen: the background, small panels and back button are
        // hidden and backsprite switched off, and BackFromHelp restores each of these.
        Util.SetActiveRecursivelySafe( IgBackground.i.gameObject, false );
        state = StateEnum.HELP;
        confirmExitPanel.Dismiss();
        pauseStatePanel.Dismiss();
        RalreVoManager.SetStatePanels( parentSmallSizePanels, false, false );
        backsprite.SetRegim( false );
        backbuttonPanel.Dismiss();
        // The help title calls BackFromHelp as its return action, which brings this menu back.
        IgGuideTitle.instance.mainMenu = BackFromHelp;
        RalreVoManager.SetStatePanels( elements, false, false, IgGuideTitle.instance.StandartShow );
      }
    }

    private void BackFromHelp() {
      // Calls outside HELP are ignored, so a late return from help cannot reopen panels.
      if( state != StateEnum.HELP )
        return;

      Util.SetActiveRecursivelySafe( IgBackground.i.gameObject, true );
      backbuttonPanel.BringIn();
      backsprite.SetRegim( true );
      RalreVoManager.SetStatePanels( parentSmallSizePanels, true, false );

      state = StateEnum.PAUSE;
      RalreVoManager.SetStatePanels( elements, true, false );

      pauseStatePanel.BringIn();

      RestoreExitGameButton();
      RestoreExitAppButton();
      RestoreRestartButton();

      // With back_PAUSE subscribed, HELP is neither PAUSE nor a confirm state, so this only
      // restarts the challenge hint.
      BackClickCallBack( StateEnum.HELP );
    }

    #endregion

    #region control

    private void BackInput( ref POINTER_INFO ptr ) {
      // Only tap events count; presses, drags and releases are ignored.
      if( ptr.evt != POINTER_INFO.INPUT_EVENT.TAP )
        return;

      BackClick();
    }

    private void BackClick() {
      // The delegate is public and can be emptied, hence the null check.
      if( BackClickCallBack != null )
        BackClickCallBack( state );
    }

    /// <summary>
    /// PAUSE closes the menu; a confirm state is cancelled; every state other than PAUSE then
    /// re-arms the challenge hint.
    /// </summary>
    private void back_PAUSE( StateEnum _state ) {
      if( _state == StateEnum.PAUSE ) {
        BackToPlay();
        return;
      }

      if( _state == StateEnum.EXIT_GAME || _state == StateEnum.EXIT_APP || _state == StateEnum.RESTART ) {
        RestoreFromExitState();
      }

      ShowSelectChallenge();
    }

    #endregion

    #region privates

    private void Hide() {
      RalreVoManager.SetStatePanels( elements, false, false );
      // Releases the background claim made in ShowPauseMenu, passing this as the same owner.
      IgBackground.i.Hide( this );
      confirmExitPanel.Dismiss();
      pauseStatePanel.Dismiss();
      HideBack();

      // The active challenge list is closed only if it is currently shown.
      if( IgChallengeActiveList.isInstantiated && IgChallengeActiveList.instance.IsShow ) {
        IgChallengeActiveList.instance.HideChallengeActiveList();
      }

      HideSelectChallenge();
      // isShow is cleared last, after every panel has been told to go.
      isShow = false;
    }

    #endregion

    #region buy energy

    public void BackFromBuyEnergy() {
      // Ignored while the menu is closed, so a late return from the energy shop cannot reopen it.
      if( state == StateEnum.HIDE )
        return;

      state = StateEnum.PAUSE;
      RalreVoManager.SetStatePanels( elements, true, false );
      RestoreExitGameButton();
      RestoreExitAppButton();

      bool isFull = false;

      // Any energy above zero counts, not a full bar: with energy the restart goes ahead at once,
      // without it the pause screen comes back with the restart button reset.
      isFull = IgEnergyManager.i.GetCurrentEnergy() > 0;

      if( isFull )
        Restart();
      else {
        pauseStatePanel.BringIn();
        RestoreRestartButton();
      }
    }

    #endregion

    #region show elements

    /// <summary>
    /// Returns to the pause screen from a sub-screen without touching the background or back
    /// button; ignored while closed.
    /// </summary>
    public void ShowElements()
    {
      if (state == StateEnum.HIDE)
      {
        return;
      }

      state = StateEnum.PAUSE;
      RalreVoManager.SetStatePanels(elements, true, false);
      pauseStatePanel.BringIn();

      RestoreExitGameButton();
      RestoreExitAppButton();
      RestoreRestartButton();
    }

    #endregion

    #region showinput

    private void ControlPanelInput( ref POINTER_INFO ptr ) {
      if( ptr.evt != POINTER_INFO.INPUT_EVENT.TAP )
        return;

      if( state == StateEnum.EXIT_GAME || state == StateEnum.EXIT_APP || state == StateEnum.RESTART ) {
        // Only a tap whose target is the parent panel itself cancels the confirmation, not taps on
        // controls inside it.
        if( ptr.targetObj == parentPanel ) {
          RestoreFromExitState();
        }
      }
    }

    #endregion

    #region ondebug

    private void OnDebug( ref POINTER_INFO ptr ) {
      if( ptr.evt != POINTER_INFO.INPUT_EVENT.TAP )
        return;

      // Flips the debug flag on each tap, when debug options exist.
      if( IgCombatUI.i.DebugOptions != null ) {
        IgCombatUI.i.DebugOptions.enableDebug = !IgCombatUI.i.DebugOptions.enableDebug;
      }
    }

    #endregion

    #region select challenge events

    private void ShowSelectChallenge() {
      if( ChallengesIsDisabled() )
        return;

      // Stops for good once the player has the challenge pause-info hint recorded.
      if( IgPlayerProfile.instance.GetHint( IgPlayerProfile.TutorialHint.CHALLENGE_PAUSEINFO ) )
        return;

      // chal_selected keeps a second call from starting a second blinking coroutine.
      if( chal_selected )
        return;

      chal_selected = true;

      // Started by name so that HideSelectChallenge can stop it with StopCoroutine by the same
      // name.
      StartCoroutine( "ChallengeButtonTutorEffect" );
    }

    void HideSelectChallenge() {
      if( !chal_selected )
        return;

      chal_selected = false;

      StopCoroutine( "ChallengeButtonTutorEffect" );

      // The blink may have left the highlight panel shown, so it is dismissed immediately.
      challengesTutorSelectedPanel.DismissImmediate();
    }

    bool             chal_selected;
    /// <summary>
    /// Whether the highlight panel is currently shown; the blink toggles it.
    /// </summary>
    bool             chbsel        = false;

    /// <summary>
    /// After a half-second delay, toggles the highlight panel every half second until stopped;
    /// while UIManager blocks input, one extra frame passes before each toggle.
    /// </summary>
    private IEnumerator ChallengeButtonTutorEffect() {
      chbsel = false;

      yield return new WaitForSeconds( 0.5f );

      while( true ) {
        if ( UIManager.IsInstantiated && UIManager.instance.blockInput ) {
          yield return null;
        }

        RalreVoManager.SetStatePanel( challengesTutorSelectedPanel, !chbsel, false );
        chbsel = !chbsel;

        yield return new WaitForSeconds( 0.5f );
      }
    }

    #endregion

    #region localization

    [LocalizationTag]
    IEnumerator LocalizationTags() {
      for( int i = 0; i < IgDatabase.i.GetMissionsCount(); ++i ) {
        var mis = IgDatabase.i.GetMissionByIndex( i );

        yield return new IgLocalizationTagInfo( mis.GetNameTag(), missionName );
      }

      IgMissionDifficulty[] diff = Enum.GetValues( typeof( IgMissionDifficulty ) ) as IgMissionDifficulty[];

      foreach( var d in diff ) {
        yield return new IgLocalizationTagInfo( GetDifficultyTag( d ), difficulty );
      }
    }

    #endregion
  }
