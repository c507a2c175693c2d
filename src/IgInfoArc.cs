/*
 * Drives a Unity panel that shows one unit's stats, rank and name, and switches between NONE,
 * INFO, BODY and WEAPON modes through its mode buttons. Start wires every button once, and Show
 * calls it lazily until the icon manager and unitInfo are available. Show records the mode and the
 * unit, toggles panels, and hands off to unitInfo or an ammunition list. In BODY and WEAPON modes,
 * items dropped on the unit are tried on through DropToUnit. Leaving those modes through
 * QuitShopMode reverts the unit to its profile ammunition or saves it. Every mode change goes
 * through SetupState, which raises ChangeState and refreshes the lock and tap flags of the mode
 * buttons.
 */
using System;
using System.Collections;
using UnityEngine;

public class IgInfoArc : MonoBehaviour
{
  [SerializeField]
  private Color grayColor = Color.gray;
  public UIPanel generalIconsPanel;
  [SerializeField]
  private RalreVoInputHelper buttonDAMAGE;
  [SerializeField]
  private RalreVoInputHelper buttonARMOR;
  [SerializeField]
  private RalreVoInputHelper buttonHEALTH;
  [SerializeField]
  private SpriteText countDAMAGE;
  [SerializeField]
  private SpriteText countARMOR;
  [SerializeField]
  private SpriteText countHEALTH;
  [SerializeField]
  private IgAutoSetupIcon iconDAMAGE;
  public UIPanel secondaryIconsPanel;
  [SerializeField]
  private RalreVoInputHelper buttonSA;
  [SerializeField]
  private RalreVoInputHelper buttonSB;
  [SerializeField]
  private IgAutoSetupIcon iconSA;
  [SerializeField]
  private IgAutoSetupIcon iconSB;
  [SerializeField]
  private IgAutoSetupIcon iconBackSA;
  [SerializeField]
  private IgAutoSetupIcon iconBackSB;
  [SerializeField]
  private UIPanel charNamePanel;
  private IgUnitRankPrefab rank;
  [SerializeField]
  private GameObject rankPrefab;
  [SerializeField]
  private GameObject rankPlacement;
  [SerializeField]
  private RalreVoInputHelper unitButton;
  [SerializeField]
  private IgLocalized unitName;
  /// <summary>
  /// Holds parms.id of the last unit passed to Show; Show compares the next unit's statId against
  /// it before replacing the unit.
  /// </summary>
  private string unitId = string.Empty;
  [HideInInspector]
  [NonSerialized]
  public bool fixedTeamMode;
  public IgAmmunitionListPanel ammunitionBodyList;
  public IgAmmunitionListPanel ammunitionWeaponList;
  public IgShopInfo shopInfo;
  [SerializeField]
  private UIPanel buttonsPanel;
  [SerializeField]
  private RalreVoInputHelper weaponButton;
  [SerializeField]
  private RalreVoInputHelper bodyButton;
  [SerializeField]
  private RalreVoInputHelper upgradeButton;
  [SerializeField]
  private GameObject closedWeaponButton;
  [SerializeField]
  private GameObject closedBodyButton;
  public IgUnitInfo unitInfo;
  public RalreVoInputHelper backButton;
  private IgInfoArc.GUImenu currentState = IgInfoArc.GUImenu.NONE;
  public IgNoMoneyMessage NoMoneyMessage;
  /// <summary>
  /// Guards Start so its event subscriptions are added only once, even though Show may call Start
  /// repeatedly.
  /// </summary>
  private bool wasStarted;
  /// <summary>
  /// True while the panel runs inside a game; it changes back navigation and stops
  /// RestoreUnitAmmunition from touching the unit.
  /// </summary>
  private bool isGame;
  private IgUnit unit;
  public IgInfoArc.ChangeStateDelegate ChangeState;
  public IgInfoArc.BackFromArcDelegate BackFromArc;
  public Action updateTeamList;

  public IgInfoArc.GUImenu CurrentState
  {
    get
    {
      return this.currentState;
    }
  }

  private void Start()
  {
    // Start bails out without setting wasStarted if the icon manager or unitInfo is missing, so
    // the next Show call tries the whole setup again.
    if (this.wasStarted || !IgSingletonMonoBehaviour<IgIconsManager>.isInstantiated || (UnityEngine.Object) this.unitInfo == (UnityEngine.Object) null)
      return;
    this.wasStarted = true;
    this.buttonDAMAGE.Clicked += (Action) (() => this.Show(this.unit, this.isGame, IgInfoArc.GUImenu.INFO, IgUnitInfo.InfoButtonType.DAMAGE));
    this.buttonHEALTH.Clicked += (Action) (() => this.Show(this.unit, this.isGame, IgInfoArc.GUImenu.INFO, IgUnitInfo.InfoButtonType.HEALTH));
    this.buttonARMOR.Clicked += (Action) (() => this.Show(this.unit, this.isGame, IgInfoArc.GUImenu.INFO, IgUnitInfo.InfoButtonType.ARMOR));
    this.buttonSA.Clicked += (Action) (() => this.Show(this.unit, this.isGame, IgInfoArc.GUImenu.INFO, IgUnitInfo.InfoButtonType.SA));
    this.buttonSB.Clicked += (Action) (() => this.Show(this.unit, this.isGame, IgInfoArc.GUImenu.INFO, IgUnitInfo.InfoButtonType.SB));
    // Instantiates the rank prefab under rankPlacement and registers that placement with
    // charNamePanel.
    this.rank = Radical.AddChild(this.rankPlacement, this.rankPrefab.transform).GetComponentIfExist<IgUnitRankPrefab>();
    this.charNamePanel.AddSubjects(this.rankPlacement);
    this.unitButton.Clicked += new Action(this.OnUnitButtonClick);
    this.unitButton.State = "untap";
    if ((UnityEngine.Object) this.unitInfo != (UnityEngine.Object) null)
    {
      this.unitInfo.Hide(true);
      this.unitInfo.unitButton = this.unitButton;
    }
    // The closed button objects are destroyed with zero delay, and the real buttons are then set
    // untapped and unlocked.
    IgSingletonMonoBehaviour<RalreVoManager>.instance.DestroyGameObject(this.closedWeaponButton, 0.0f);
    IgSingletonMonoBehaviour<RalreVoManager>.instance.DestroyGameObject(this.closedBodyButton, 0.0f);
    this.SetupButton(this.weaponButton, new Action(this.OnWeaponClick));
    this.SetupButton(this.bodyButton, new Action(this.OnBodyClick));
    this.SetupButton(this.upgradeButton, new Action(this.OnUpClick));
    this.UpdateStateButtons();
    if ((UnityEngine.Object) this.ammunitionBodyList != (UnityEngine.Object) null)
      this.ammunitionBodyList.DropToUnit += new IgAmmunitionListPanel.DropToUnitDelegate(this.DropToUnit);
    if ((UnityEngine.Object) this.ammunitionWeaponList != (UnityEngine.Object) null)
      this.ammunitionWeaponList.DropToUnit += new IgAmmunitionListPanel.DropToUnitDelegate(this.DropToUnit);
    // Starts hidden; currentState is still NONE here, so the QuitShopMode call inside Hide does
    // nothing.
    this.Hide(true);
  }

  private void SetupButton(RalreVoInputHelper button, Action onClick)
  {
    if ((UnityEngine.Object) button == (UnityEngine.Object) null)
      return;
    button.Tap = false;
    button.Lock = false;
    button.Clicked += onClick;
  }

  public void SetBack()
  {
    this.backButton.SetClickedAction(new Action(this.OnBackClick));
  }

  private IgUnitInfo.InfoButtonType GetPrefedSelection()
  {
    if ((UnityEngine.Object) this.unitInfo == (UnityEngine.Object) null)
      return IgUnitInfo.InfoButtonType.UNIT;
    return this.unitInfo.GetPreferedSelection();
  }

  /// <summary>
  /// Uses unitInfo's preferred tab as the selection, or UNIT when unitInfo is null.
  /// </summary>
  public void Show(IgUnit _unit, bool _isGame, IgInfoArc.GUImenu state)
  {
    this.Show(_unit, _isGame, state, this.GetPrefedSelection());
  }

  public void Show(IgUnit _unit, bool _isGame, IgInfoArc.GUImenu state, IgUnitInfo.InfoButtonType selection)
  {
    if (!this.wasStarted)
      this.Start();
    if ((UnityEngine.Object) _unit == (UnityEngine.Object) null)
      return;
    this.isGame = _isGame;
    this.SetBack();
    // In a game the requested state is ignored and NONE always becomes INFO; outside a game a
    // requested NONE leaves the current state as it is.
    if (this.isGame)
    {
      if (this.currentState == IgInfoArc.GUImenu.NONE)
        this.SetupState(IgInfoArc.GUImenu.INFO, true);
    }
    else if (state != IgInfoArc.GUImenu.NONE)
      this.SetupState(state, true);
    this.unitButton.Tap = this.currentState != IgInfoArc.GUImenu.NONE;
    // If the previous unit is set and the new unit's statId equals the stored unitId, that
    // previous unit's try-on ammunition is reverted before the reference is replaced.
    if ((UnityEngine.Object) this.unit != (UnityEngine.Object) null && _unit.statId == this.unitId)
      this.RestoreUnitAmmunition(this.unit);
    this.unit = _unit;
    this.unitId = this.unit.parms.id;
    if ((UnityEngine.Object) this.unitInfo != (UnityEngine.Object) null)
    {
      this.unitInfo.onUnitUpgrade = new Action(this.CurrentUnitUpgrade);
      this.unitInfo.SetNoMoneyMessage(this.NoMoneyMessage);
    }
    if ((UnityEngine.Object) this.shopInfo != (UnityEngine.Object) null)
      this.shopInfo.message = this.NoMoneyMessage;
    if ((UnityEngine.Object) this.ammunitionBodyList != (UnityEngine.Object) null)
      this.ammunitionBodyList.TapCallBack = new IgAmmunitionListPanel.TapShopItemDelegate(this.ShopListCallback);
    if ((UnityEngine.Object) this.ammunitionWeaponList != (UnityEngine.Object) null)
      this.ammunitionWeaponList.TapCallBack = new IgAmmunitionListPanel.TapShopItemDelegate(this.ShopListCallback);
    // NONE outside a game is the summary view, which fills damage, armor and health counts and
    // shows all four panels.
    if (this.CurrentState == IgInfoArc.GUImenu.NONE && !this.isGame)
    {
      UIPanel[] panels = new UIPanel[4]{ this.generalIconsPanel, this.secondaryIconsPanel, this.buttonsPanel, this.charNamePanel };
      this.countDAMAGE.Text = this.unit.parms.primary != null ? this.unit.parms.primary.actualTargetDamage.ToString() : string.Empty;
      this.countARMOR.Text = this.unit.maxArmor.ToString();
      this.countHEALTH.Text = this.unit.maxHealth.ToString();
      // The damage icon turns grey whenever there is no primary weapon or it is blocked,
      // independent of fixedTeamMode.
      this.iconDAMAGE.grayRegim = this.unit.parms.primary == null || this.unit.parms.primary.isBlocked;
      this.iconDAMAGE.SetupIcon(this.iconDAMAGE.icontag);
      if (this.iconDAMAGE.grayRegim)
        this.countDAMAGE.SetColor(this.grayColor);
      else
        this.countDAMAGE.SetColor(Color.white);
      if (this.unit.parms.secondaryA == null)
      {
        this.iconSA.SetupEmptyIcon();
        this.iconBackSA.SetupEmptyIcon();
      }
      else
      {
        // A secondary is grey only when fixedTeamMode is on and it is blocked; for example, with
        // fixedTeamMode false it is always in full colour.
        bool fullColour = !this.fixedTeamMode || !this.unit.parms.secondaryA.isBlocked;
        this.iconSA.grayRegim = !fullColour;
        this.iconSA.SetupIcon(this.unit.parms.secondaryA.id);
        this.iconBackSA.grayRegim = !fullColour;
        this.iconBackSA.SetupIcon("BACK_ON_ENEMY");
      }
      if (this.unit.parms.secondaryB == null)
      {
        this.iconSB.SetupEmptyIcon();
        this.iconBackSB.SetupEmptyIcon();
      }
      else
      {
        bool fullColour = !this.fixedTeamMode || !this.unit.parms.secondaryB.isBlocked;
        this.iconSB.grayRegim = !fullColour;
        this.iconSB.SetupIcon(this.unit.parms.secondaryB.id);
        this.iconBackSB.grayRegim = !fullColour;
        this.iconBackSB.SetupIcon("BACK_ON_SELF");
      }
      RalreVoManager.SetStatePanels(panels, true, false);
    }
    else
    {
      UIPanel[] panels;
      // Hides the icon panels and keeps only the name panel. The buttons panel stays visible only
      // outside a game, for a bought unit that is not blocked by missions in fixed team mode.
      if (this.isGame || !IgSingletonClassic<IgPlayerProfile>.i.UnitWasBuy(this.unit.statId) || this.fixedTeamMode && IgSingletonClassic<IgPlayerProfile>.i.IsUnitBlockedByMissions(this.unit.statId))
      {
        panels = new UIPanel[3]{ this.generalIconsPanel, this.secondaryIconsPanel, this.buttonsPanel };
      }
      else
      {
        panels = new UIPanel[2]{ this.generalIconsPanel, this.secondaryIconsPanel };
        RalreVoManager.SetStatePanel(this.buttonsPanel, true, false);
      }
      RalreVoManager.SetStatePanels(panels, false, false);
      panels = new UIPanel[1]{ this.charNamePanel };
      RalreVoManager.SetStatePanels(panels, true, false);
    }
    // SHOP has no branch of its own, so it falls to the default and only hides unitInfo.
    switch (this.currentState)
    {
      case IgInfoArc.GUImenu.INFO:
        if (!((UnityEngine.Object) this.unitInfo != (UnityEngine.Object) null))
          break;
        this.unitInfo.Show(this.unit, selection, this.isGame);
        break;
      case IgInfoArc.GUImenu.BODY:
        if ((UnityEngine.Object) this.ammunitionBodyList != (UnityEngine.Object) null)
          this.ammunitionBodyList.StandartShow(this.unit);
        if (!((UnityEngine.Object) this.unitInfo != (UnityEngine.Object) null) || !this.unitInfo.IsShow)
          break;
        this.unitInfo.Hide(false);
        break;
      case IgInfoArc.GUImenu.WEAPON:
        if ((UnityEngine.Object) this.ammunitionWeaponList != (UnityEngine.Object) null)
          this.ammunitionWeaponList.StandartShow(this.unit);
        if (!((UnityEngine.Object) this.unitInfo != (UnityEngine.Object) null) || !this.unitInfo.IsShow)
          break;
        this.unitInfo.Hide(false);
        break;
      default:
        if (!((UnityEngine.Object) this.unitInfo != (UnityEngine.Object) null) || !this.unitInfo.IsShow)
          break;
        this.unitInfo.Hide(false);
        break;
    }
    // rank and unitName are refreshed in every mode, so the name panel stays current even while
    // the icon panels are hidden.
    this.rank.SetRank(this.unit);
    this.unitName.Localize(IgUnit.GetNameTag(this.unit.statId), new LocalizedCase[0]);
  }

  public void Hide(bool immediate)
  {
    UIPanel[] panels = new UIPanel[4]{ this.secondaryIconsPanel, this.generalIconsPanel, this.charNamePanel, this.buttonsPanel };
    // unitInfo is closed only when it is open and the mode is INFO, there is no unit, or the unit
    // is not bought. currentState itself is not reset here.
    if ((UnityEngine.Object) this.unitInfo != (UnityEngine.Object) null && this.unitInfo.IsShow && (this.currentState == IgInfoArc.GUImenu.INFO || (UnityEngine.Object) this.unit == (UnityEngine.Object) null || !IgSingletonClassic<IgPlayerProfile>.i.UnitWasBuy(this.unit.statId)))
      this.unitInfo.Hide(false);
    // Ammunition is restored only outside a game; a game keeps whatever the unit wears.
    this.QuitShopMode(!this.isGame);
    RalreVoManager.SetStatePanels(panels, false, immediate);
  }

  public void OnUnitButtonClick()
  {
    // NONE opens INFO on the UNIT tab, and INFO only switches unitInfo to that tab. BODY and
    // WEAPON first revert try-on ammunition and then open INFO. SHOP is ignored.
    switch (this.CurrentState)
    {
      case IgInfoArc.GUImenu.NONE:
        this.Show(this.unit, this.isGame, IgInfoArc.GUImenu.INFO, IgUnitInfo.InfoButtonType.UNIT);
        break;
      case IgInfoArc.GUImenu.INFO:
        if (!((UnityEngine.Object) this.unitInfo != (UnityEngine.Object) null))
          break;
        this.unitInfo.Show(this.unit, IgUnitInfo.InfoButtonType.UNIT, this.isGame);
        break;
      case IgInfoArc.GUImenu.BODY:
      case IgInfoArc.GUImenu.WEAPON:
        this.QuitShopMode(true);
        this.Show(this.unit, this.isGame, IgInfoArc.GUImenu.INFO, IgUnitInfo.InfoButtonType.UNIT);
        break;
    }
  }

  /// <summary>
  /// Tries an item on the unit without saving it to the profile. The current animations are stored
  /// first and restored after the rebuild, so the rebuild does not visibly reset playback.
  /// </summary>
  private void DropToUnit(string id)
  {
    IgDatabase.Ammunition ammunitionById = IgSingletonClassic<IgDatabase>.instance.FindAmmunitionById(id);
    if (ammunitionById == null)
      return;
    IgUnitAnimator.StoreData[] animations = this.unit.animator.StoreCurrentAnimations();
    this.unit.RemoveAmmunition();
    this.unit.SetDescAmmunition(ammunitionById.id, ammunitionById.type);
    this.unit.UpdateParams();
    this.unit.ApplyAmmunition();
    this.unit.InitComponents(true);
    this.unit.animator.ForceState(IgUnitAnimator.State.Idle, IgUnitAnimator.AimSide.None, false);
    this.unit.animator.RestoreCurrentAnimations(animations);
    // Makes the slot just filled the active weapon: SA and SB map to the secondary skills, and
    // every other type maps to Primary.
    switch (ammunitionById.type)
    {
      case IgDatabase.Ammunition.AmmunitionType.WEAPON_SA:
        this.unit.resources.SwitchWeapon(IgSkill.Type.SecondaryA);
        break;
      case IgDatabase.Ammunition.AmmunitionType.WEAPON_SB:
        this.unit.resources.SwitchWeapon(IgSkill.Type.SecondaryB);
        break;
      default:
        this.unit.resources.SwitchWeapon(IgSkill.Type.Primary);
        break;
    }
    IgDatabase.AmmunitionSource ammunitionSource = IgSingletonClassic<IgDatabase>.i.FindAmmunitionSource(ammunitionById.id);
    // If the item's source has a usable pose, this component is added to disableSpecialIdle and
    // the pose is cross-faded in over 0.2 s. Otherwise the component is removed again and the unit
    // returns to idle. In both cases the cross-fade is skipped if that clip is already playing.
    if (ammunitionSource != null && ammunitionSource.pose.IsValuable())
    {
      this.unit.animator.disableSpecialIdle += this;
      if (this.unit.animator.animation.IsPlaying(ammunitionSource.pose))
        return;
      this.unit.animator.animation.CrossFade(ammunitionSource.pose, 0.2f, PlayMode.StopAll);
    }
    else
    {
      this.unit.animator.disableSpecialIdle -= this;
      if (this.unit.animator.animation.IsPlaying(IgUnitAnimator.a_idle))
        return;
      this.unit.animator.animation.CrossFade(IgUnitAnimator.a_idle, 0.2f, PlayMode.StopAll);
    }
  }

  /// <summary>
  /// Forwards a tap on a list item to shopInfo together with the current unit, the list state and
  /// the free-list flag.
  /// </summary>
  public void ShopListCallback(string id, bool byUser, bool freeList, IgAmmunitionListPanel.ShopListState _state)
  {
    if ((UnityEngine.Object) this.shopInfo == (UnityEngine.Object) null)
      return;
    this.shopInfo.StandartShow(this.unit, id, _state, freeList);
  }

  private void OnWeaponClick()
  {
    // A repeated click on the active mode does nothing. Otherwise the other shop mode is closed
    // first, so its try-on ammunition is reverted before the weapon list opens.
    if (this.currentState == IgInfoArc.GUImenu.WEAPON)
      return;
    this.QuitShopMode(true);
    this.Show(this.unit, this.isGame, IgInfoArc.GUImenu.WEAPON);
    IgGuideDialog.ShowAmmunitionInfo();
  }

  private void OnBodyClick()
  {
    if (this.currentState == IgInfoArc.GUImenu.BODY)
      return;
    this.QuitShopMode(true);
    this.Show(this.unit, this.isGame, IgInfoArc.GUImenu.BODY);
    IgGuideDialog.ShowAmmunitionInfo();
  }

  /// <summary>
  /// Like the weapon and body handlers, but it switches to INFO and shows no guide dialog.
  /// </summary>
  private void OnUpClick()
  {
    if (this.currentState == IgInfoArc.GUImenu.INFO)
      return;
    this.QuitShopMode(true);
    this.Show(this.unit, this.isGame, IgInfoArc.GUImenu.INFO);
  }

  public void SwitchUpgradeMode()
  {
    this.Show(this.unit, this.isGame, IgInfoArc.GUImenu.INFO);
  }

  /// <summary>
  /// callEvent lets the state change without notifying listeners. Every call in this class passes
  /// true, and listeners always receive false as their second argument.
  /// </summary>
  private void SetupState(IgInfoArc.GUImenu newState, bool callEvent)
  {
    this.currentState = newState;
    if (this.ChangeState != null && callEvent)
      this.ChangeState(this.currentState, false);
    this.UpdateStateButtons();
  }

  private void UpdateStateButtons()
  {
    if ((UnityEngine.Object) this.upgradeButton == (UnityEngine.Object) null || (UnityEngine.Object) this.bodyButton == (UnityEngine.Object) null || (UnityEngine.Object) this.weaponButton == (UnityEngine.Object) null)
      return;
    // The button of the active mode is both tapped and locked so it cannot be pressed again, and
    // the other two are unlocked. For example, in WEAPON mode only weaponButton is locked.
    this.upgradeButton.Lock = this.upgradeButton.Tap = this.currentState == IgInfoArc.GUImenu.INFO;
    this.weaponButton.Lock = this.weaponButton.Tap = this.currentState == IgInfoArc.GUImenu.WEAPON;
    this.bodyButton.Lock = this.bodyButton.Tap = this.currentState == IgInfoArc.GUImenu.BODY;
  }

  /// <summary>
  /// Closes the list and shop info that belong to the current mode but leaves currentState
  /// unchanged, so callers must set the new state afterwards. NONE, INFO and SHOP fall through with
  /// no effect.
  /// </summary>
  private void QuitShopMode(bool restoreAmmunition)
  {
    switch (this.currentState)
    {
      case IgInfoArc.GUImenu.WEAPON:
        if (restoreAmmunition)
          this.RestoreUnitAmmunition(this.unit);
        if ((UnityEngine.Object) this.shopInfo != (UnityEngine.Object) null)
          this.shopInfo.StandartHide();
        if (!((UnityEngine.Object) this.ammunitionWeaponList != (UnityEngine.Object) null))
          break;
        this.ammunitionWeaponList.StandartHide();
        break;
      case IgInfoArc.GUImenu.BODY:
        if (restoreAmmunition)
          this.RestoreUnitAmmunition(this.unit);
        if ((UnityEngine.Object) this.shopInfo != (UnityEngine.Object) null)
          this.shopInfo.StandartHide();
        if (!((UnityEngine.Object) this.ammunitionBodyList != (UnityEngine.Object) null))
          break;
        this.ammunitionBodyList.StandartHide();
        break;
    }
  }

  private void ReturnToNoneState()
  {
    if (!this.isGame)
    {
      this.SetupState(IgInfoArc.GUImenu.NONE, true);
      // For a unit that is not bought the state becomes NONE but Show is not called again, so the
      // panels keep their previous visibility.
      if (!IgSingletonClassic<IgPlayerProfile>.instance.UnitWasBuy(this.unit.statId))
        return;
      this.Show(this.unit, this.isGame, IgInfoArc.GUImenu.NONE);
    }
    else
    {
      if (this.BackFromArc == null)
        return;
      this.BackFromArc();
    }
  }

  public void OnBackClick()
  {
    // In INFO, WEAPON or BODY, back returns to NONE or leaves the panel; in NONE it always leaves
    // the panel. SHOP has no case and does nothing.
    switch (this.currentState)
    {
      case IgInfoArc.GUImenu.INFO:
      case IgInfoArc.GUImenu.WEAPON:
      case IgInfoArc.GUImenu.BODY:
        this.QuitShopMode(true);
        this.ReturnToNoneState();
        break;
      case IgInfoArc.GUImenu.NONE:
        if (this.BackFromArc == null)
          break;
        this.BackFromArc();
        break;
    }
  }

  /// <summary>
  /// Show installs this as unitInfo.onUnitUpgrade. It refreshes the team list and rank, and reveals
  /// the buttons panel only when the rank is shown and the unit's level is 0.
  /// </summary>
  private void CurrentUnitUpgrade()
  {
    if (this.updateTeamList != null)
      this.updateTeamList();
    this.rank.SetRank(this.unit);
    if (!this.rank.IsShow || this.unit.parms.level != 0)
      return;
    RalreVoManager.SetStatePanel(this.buttonsPanel, true, false);
    this.UpdateStateButtons();
  }

  public void RestoreUnitAmmunition(IgUnit _unit)
  {
    this.RestoreUnitAmmunition(_unit, false);
  }

  /// <summary>
  /// Does nothing for a null unit or during a game. The weapon switch and the idle check use the
  /// stored unit, while the rest of the work uses the unit that was passed in.
  /// </summary>
  public void RestoreUnitAmmunition(IgUnit _unit, bool onChange)
  {
    if ((UnityEngine.Object) _unit == (UnityEngine.Object) null || this.isGame)
      return;
    this.unit.resources.SwitchWeapon(IgSkill.Type.Primary);
    // Records whether idle was already playing before the rebuild, so that idle is cross-faded
    // back only when it was not.
    bool notIdling = !this.unit.animator.animation.IsPlaying(IgUnitAnimator.a_idle);
    // When CheckAmmunition reports true, the unit is rebuilt from its profile ammunition with the
    // same sequence DropToUnit uses, and this component is removed from disableSpecialIdle.
    if (_unit.CheckAmmunition())
    {
      IgUnitAnimator.StoreData[] animations = _unit.animator.StoreCurrentAnimations();
      _unit.RemoveAmmunition();
      _unit.SetProfileAmmunition();
      _unit.UpdateParams();
      _unit.ApplyAmmunition();
      _unit.InitComponents(true);
      _unit.animator.disableSpecialIdle -= this;
      _unit.animator.ForceState(IgUnitAnimator.State.Idle, IgUnitAnimator.AimSide.None, false);
      _unit.animator.RestoreCurrentAnimations(animations);
    }
    else
    {
      IgPlayerProfile.UnitInfo unitInfo = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(_unit.statId);
      // Otherwise the current ammunition is written to the profile, but only if profile info
      // exists and its desc differs. Returning here skips the idle cross-fade.
      if (unitInfo == null || _unit.CompareDesc(unitInfo.desc))
        return;
      _unit.SaveAmmunitionToProfile();
    }
    if (!notIdling)
      return;
    this.unit.animator.animation.CrossFade(IgUnitAnimator.a_idle, 0.2f, PlayMode.StopAll);
  }

  [LocalizationTag]
  private IEnumerator LocalizationTags()
  {
    if (LocalizationTag.usedUnits != null)
    {
      SpriteText st = this.unitName.gameObject.GetComponentIfExist<SpriteText>();
      if (!((UnityEngine.Object) st == (UnityEngine.Object) null))
      {
        foreach (string statId in LocalizationTag.usedUnits)
        {
          IgDatabase.Stat statById = IgSingletonClassic<IgDatabase>.i.GetStatById(statId);
          if (statById != null)
          {
            yield return (object) new IgLocalizationTagInfo(IgUnit.GetNameTag(statId), new Component[1]
            {
              (Component) st
            });
          }
        }
      }
    }
  }

  /// <summary>
  /// SHOP has no dedicated branch in Show, OnUnitButtonClick, QuitShopMode or OnBackClick.
  /// </summary>
  public enum GUImenu
  {
    NONE,
    INFO,
    SHOP,
    BODY,
    WEAPON,
  }

  public delegate void BackFromArcDelegate();

  /// <summary>
  /// SetupState raises this on every state change and always passes false as curr.
  /// </summary>
  public delegate void ChangeStateDelegate(IgInfoArc.GUImenu state, bool curr);
}
