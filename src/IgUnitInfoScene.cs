/*
 * Runs a full-screen view of one combat unit, entered from the battle camera and left back to it.
 * ShowInfo checks the unit and starts ShowInfoImpl. That coroutine locks input and hides the
 * combat UI. It then flies a separate character camera from the game camera's pose to a pose
 * beside the unit under a blackout fade, and shows the info arc and the team or enemy icon list.
 * HideInfo runs HideInfoImpl, which undoes these steps in reverse and flies back. The State field
 * guards re-entry, and Start runs lazily so ShowInfo or BackPanel can trigger setup before Unity
 * does. While active, icon clicks swap the shown unit, drags on the centre element turn the
 * camera, and shop buttons hand the screen to a shop until MoneyShopBack restores it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;

public class IgUnitInfoScene : IgSingletonMonoBehaviour<IgUnitInfoScene>
{	
	/// <summary>
	/// Offset from the unit used only when the unit has no UnitInfo anchor, expressed in the unit's
	/// yaw frame. With yaw 0 and no extra angle, the camera sits at unit position + (0, 1.25, 8).
	/// </summary>
	public Vector3 cameraDelta = new Vector3(0.0f, 1.25f, 8.0f);
	
	/// <summary>
	/// These three values are layer indices used as bit positions in culling masks. For example, 1
	/// &lt;&lt; 8 = 256 and 1 &lt;&lt; 17 = 131072.
	/// </summary>
	public int CharacterLayer = 8;
	public int GuiLayer = 9;
	/// <summary>
	/// While shown, unit bodies and skill effects move from CharacterLayer to this layer;
	/// HideUnitInInterface moves them back.
	/// </summary>
	public int CharacterSceneInterfaceLayer = 17;
	/// <summary>
	/// Duration handed to IgCameraFocusOnUnit before the fly-in starts.
	/// </summary>
	public float cameraFocusTime = 0.3f;
	public float fly_in_camera_time = 1.0f;
	private Camera gameCamera;
	private Camera combatCamera;
	public Camera characterCamera;	
	public Camera guiCamera;
	public Camera backCamera;
	public Camera backUnScale;
	public GameObject c_light;
	
	public GameObject[] guiRenderObjects;
	
	public UIPanel backButtonPanel;
	public RalreVoInputHelper backButton;
	
	public Shader deadUnitsShader;
	public Shader replaceUnitsShader;
	public GameObject parentUnitInfo;
	IgUnitInfo unitInfo;
	
	public GameObject parentInfoArc;
	IgInfoArc infoArc;
	
	public GameObject parentShop;
	IgShopInfo shopInfo;
    IgChestStorage storage;
	
	
	public UIButton centerDropElement;
	
	public GameObject parentMessages;
    public GameObject tutorialParent { get; private set; }
        
    [SerializeField]
		GameObject parentBackPanel;
	UIPanel backPanel;
		
	public GameObject parentArc;
	UIPanel arcPanel;
	
	public GameObject parentTeamList;
	UIPanel teamListPanel;	
	IgTeamIconList teamList;

	public GameObject parentEnemiesList;
	UIPanel enemiesListPanel;
	IgTeamIconList enemiesList;
	
	public UIPanel changeListPanel;
	public RalreVoInputHelper changeToTeamBtn;
	public RalreVoInputHelper changeToEnemiesBtn;
	
	public UIPanel blackout;
		
	/// <summary>
	/// The character camera's FOV as set up in the scene, read in Start before it is overwritten.
	/// It is the target FOV of the fly-in.
	/// </summary>
	float characterCameraFOV;
	
	public IgInfoArc InfoArc { get { return infoArc; } }
	public IgShopInfo ShopInfo { get { return shopInfo; } }
	
	/// <summary>
	/// Runs Start on demand, so a caller that arrives before Unity's Start still gets an
	/// initialised, dismissed panel.
	/// </summary>
	public UIPanel BackPanel {
		get {
			if(!wasStarted)
				Start();
			return backPanel;
		}
	}

	/// <summary>
	/// Start can be reached from Unity, from ShowInfo and from BackPanel; this flag makes only the
	/// first call do the setup.
	/// </summary>
	private bool wasStarted = false;
	/// <summary>
	/// UIManager camera entry that pointed at the combat camera. It is redirected to guiCamera
	/// while shown and pointed back on hide.
	/// </summary>
	private EZCameraSettings replacedCamera;
	
	public GameObject notificationLocator;
	/// <summary>
	/// Notification and share dialog poses saved on show and written back on hide.
	/// </summary>
	Vector3 notificationNormalPosition;
	Quaternion notificationNormalRotation;
	
	Vector3 shareNormalPosition;
	Quaternion shareNormalRotation;
	
	/// <summary>
	/// Raised with true before a unit moves onto the interface layer, and with false after it moves
	/// back.
	/// </summary>
	public System.Action<bool, IgUnit> OnShowUnitInInterface;
	
	public override bool Awake()
	{
		base.Awake();
		
		// Registers guiCamera with UIManager to hit only the GUI layer (mask 1 << 9 = 512), with
		// unlimited ray distance, appended after the existing UI cameras.
		UIManager.instance.AddCamera(guiCamera,
		                             1 << GuiLayer, float.PositiveInfinity, UIManager.instance.uiCameras.Length);

		return true;
	}
	
	void Start() 
	{
		if(wasStarted)
		{
			return;
		}
		
		wasStarted = true;		
		
		CreateTutorialParent();
				
		backPanel = Util.GetComponentInChildrenSafe<UIPanel>(parentBackPanel);
		// Every panel starts dismissed so nothing of the view shows until ShowInfoImpl brings it
		// in.
		backPanel.DismissImmediate();
		
		arcPanel = Util.GetComponentInChildrenSafe<UIPanel>(parentArc);
		arcPanel.DismissImmediate();
		
		teamList = Util.GetComponentInChildrenSafe<IgTeamIconList>(parentTeamList);
		teamListPanel = teamList.parentPanel;
		
		enemiesList = Util.GetComponentInChildrenSafe<IgTeamIconList>(parentEnemiesList);
		enemiesListPanel = enemiesList.parentPanel;
						
		unitInfo = Util.GetComponentInChildrenSafe<IgUnitInfo>(parentUnitInfo);
		
		guiCamera.enabled = false;
		characterCamera.enabled = false;
		backCamera.enabled = false;		
		backUnScale.enabled = false;
		
		Util.SetActiveSafe(c_light.gameObject, false);
				
		// Saved before the next lines overwrite it, so the fly-in can end at the scene's own FOV.
		characterCameraFOV = characterCamera.fieldOfView;
		
		gameCamera = IgCamera.instance.camera;
		// Starting from the game FOV means the first frames on the character camera match the view
		// the player already had.
		characterCamera.fieldOfView = gameCamera.fieldOfView;
		combatCamera = IgCombatUI.instance.camera;
		
		backButtonPanel.DismissImmediate();
		
		changeToEnemiesBtn.Clicked += ChangeListToEnemies;
		changeToTeamBtn.Clicked += ChangeListToTeam;
		changeListPanel.DismissImmediate();
		
		
		infoArc = Util.GetComponentInChildrenSafe<IgInfoArc>(parentInfoArc);
		infoArc.NoMoneyMessage = Util.GetComponentInChildrenSafe<IgNoMoneyMessage>(parentMessages);
		
		shopInfo = Util.GetComponentInChildrenSafe<IgShopInfo>(parentShop);
        storage = Util.GetComponentInChildrenSafe<IgChestStorage>(parentShop);
        // Hands the chest storage button the camera and storage only when that singleton exists.
        if (IgChestStorageButton.isInstantiated)
        {
            IgChestStorageButton.i.CharacterCamera = characterCamera;            
            IgChestStorageButton.i.storage = storage;
        }
        
		// shopInfo.Start is called here explicitly rather than left for Unity.
		shopInfo.Start();
		
		// Two delegates sit on the same element. The click one opens the arc's unit button; the
		// input one turns the camera on horizontal drags.
		centerDropElement.AddInputDelegate(CenterClickDelegate);
		
		centerDropElement.AddInputDelegate(CenterInputDelegate);
		
		infoArc.shopInfo = shopInfo;
		infoArc.unitInfo = unitInfo;
		unitInfo.Hide(true);
		infoArc.backButton = backButton;
		
		// Leaving the arc through its back action closes the whole view.
		infoArc.BackFromArc = OnHideInfo;
		
		for(int i=0; i<guiRenderObjects.Length; ++i)
			SetRenderCamera(guiRenderObjects[i], guiCamera);		
				
		// Each object is drawn by the camera whose own GameObject layer it is given, so render
		// camera and layer are always set as a pair.
		SetRenderCamera(backPanel.gameObject, backCamera);
		SetLayerRecursively(parentBackPanel.gameObject, backCamera.gameObject.layer);
		
		SetRenderCamera(arcPanel.gameObject, backUnScale);
		SetLayerRecursively(arcPanel.gameObject, backUnScale.gameObject.layer);
		
		SetRenderCamera(IgNotificationUI.i.gameObject, guiCamera);
		SetLayerRecursively(IgNotificationUI.i.gameObject, guiCamera.gameObject.layer);
		
		infoArc.Hide(true);
		
		Util.SetActiveRecursivelySafe(centerDropElement.gameObject, false);
		
		if(IgMainMenu_Logic_MoneyGemsPanel.isInstantiated)
			IgMainMenu_Logic_MoneyGemsPanel.instance.StandartHide();
		
		teamListPanel.DismissImmediate();
		enemiesListPanel.DismissImmediate();
		
		// Whenever the arc reports a state change, changeListPanel is passed to SetStatePanel with
		// true, whatever the state and flag are.
		infoArc.ChangeState += delegate(IgInfoArc.GUImenu state, bool curr)
		{
			RalreVoManager.SetStatePanel(changeListPanel, true);
		};
	}

    /// <summary>
    /// Reuses a child named TutorialParent under the back panel if one exists. Otherwise it creates
    /// one at zero local position and rotation, so tutorialParent is never null after Start.
    /// </summary>
    void CreateTutorialParent()
    {
        var name = "TutorialParent";

        tutorialParent = IgUtils.FindGameObject(name, parentBackPanel.transform);

        if (tutorialParent == null)
        {
            tutorialParent = new GameObject(name);

            Radical.SetParent(tutorialParent, parentBackPanel);

            tutorialParent.transform.localPosition = Vector3.zero;
            tutorialParent.transform.localEulerAngles = Vector3.zero;
        }
    }

    void ShowTutorialParent(bool show)
    {
        tutorialParent.SetRenderableRecursively(show);
    }

	/// <summary>
	/// True from the moment the bring-in starts until the dismiss finishes, including both
	/// transitions.
	/// </summary>
	public bool isActive
	{
		get { return state != State.INACTIVE; }
	}
		
	/// <summary>
	/// Silently ignores null units, Team1 units that the database does not list as allies, hidden
	/// or out-of-game units, and hostages. It also does nothing while any show or hide is in
	/// progress.
	/// </summary>
	public void ShowInfo(IgUnit curu, IgInfoArc.GUImenu menu = IgInfoArc.GUImenu.NONE)
	{
		if(curu == null || (curu.originalSide == IgUnit.Side.Team1 && !IgDatabase.IsUnitAlly(curu.statId))) 
			return;
	
		if(curu.IsHidden() || !curu.UnitInGame) return;
		
		if(curu.parms.clas == IgUnit.Class.Hostage)
		{
			return;
		}
		
		if(!wasStarted)
			Start();
		
		if(state != State.INACTIVE)
			return;
		
		currentUnit = curu;
		// Resetting the drag step count makes the view open at the default camera angle.
		rotationCount = 0;
		
		// Stops any coroutine still running on this component before starting the sequence.
		StopAllCoroutines();
		this.StartExtendedCoroutine(ShowInfoImpl(menu));
	}
	
	// request to show information about unit
	IEnumerator ShowInfoImpl(IgInfoArc.GUImenu menu)
	{
		// Input stays locked for the whole bring-in and is unlocked only on the last step,
		// together with the switch to ACTIVE.
		UIManager.instance.LockInput();

		
		state = State.BRINGIN;
		
		// Registered here and removed at the very end of HideInfoImpl.
		IgUnit.pauseAimUpdate += this;
		
		// Lights that hit CharacterLayer also get the interface layer during the transition. They
		// are put back once c_light is on.
		var lights = SetupCharacterLights();
		yield return null;
		
		// The team list is taken once per show. It keeps Team1 allies that are dead but not
		// completely dead, while the enemy list keeps only living Team2 units.
		team = IgUnit.units.Where(x => x.originalSide == IgUnit.Side.Team1 && IgDatabase.IsUnitAlly(x.statId) && !x.completelyDead).ToArray();
		enemies = IgUnit.units.Where(x => x.originalSide == IgUnit.Side.Team2 && x.alive).ToArray();
		
		teamList.SetListState(team);
		teamList.SetIconClickDelegate(IconTeamClick);
		SetRenderCamera(teamList.gameObject, guiCamera);
		teamListPanel.DismissImmediate();
		teamList.SetDraggable(false, false);
		
		enemiesList.SetListState(enemies);
		enemiesList.SetIconClickDelegate(IconEnemiesClick);
		SetRenderCamera(enemiesList.gameObject, guiCamera);
		enemiesListPanel.DismissImmediate();
		enemiesList.SetDraggable(false, false);
		
		teamList.ArrowsEnabled = false;
		enemiesList.ArrowsEnabled = false;
		
		// IndexOf returns -1 when the unit is not in that list, for example an enemy looked up in
		// the team list, and Max turns that into index 0.
		teamIndex = Mathf.Max(Array.IndexOf(team, currentUnit), 0);
		enemiesIndex = Mathf.Max(Array.IndexOf(enemies, currentUnit), 0);
		
		// головной интерфейс боя
		IgCombatUI.i.DefeatBox.LockPanel(this);				
		IgCombatUI.i.ShowDebugOptions(false, this);
		IgInput.instance.Disable(this);
		IgCombatUI.i.HideMainPanel(this);
		
		// The true argument also includes inactive placements, so panels that come in later are
		// aligned too.
		var pls = gameObject.GetComponentsInChildren<IgPlacement>(true);
		for (int i = 0; i < pls.Length; ++i)
		{
			pls[i].UpdateAlign();
		}
		
		// The current aim is saved and stopped here; it is re-applied on hide or when switching to
		// another unit.
		currentUnitaimTarget = currentUnit.aimTarget;
		if(currentUnitaimTarget.HasValue)
		{
			currentUnit.StopAiming();
		}
		
		currentUnit.animator.disableSpecialIdle += this;
		
		// Waits until the game camera has finished focusing on the unit, so the fly starts from
		// that focused pose.
		yield return IgCamera.i.StopThreads()
									.AddThread( new IgCameraFocusOnUnit(currentUnit, cameraFocusTime) );
		
		CopyGameCameraToCharacterCamera();
		
		characterCamera.enabled = true;
				
		// Dead units stay on their layer; a contour model shows them later in this coroutine.
		if(currentUnit.alive)
			ShowUnitInInterface(currentUnit);
		
		backCamera.enabled = true;
		backPanel.DismissImmediate();
		
		// The camera and UI swap below happens while the blackout covers the screen.
		blackout.BringIn();
		while(blackout.IsTransitioning)
		{
			yield return new WaitForEndOfFrame();
		}
		
		Util.SetActiveSafe(c_light.gameObject, true);
		
		RestoreCharacterLights(lights);
		
		// скрываем все UI интерфейсы - путаются под ногами
		IgTooltipManager.i.Hide();
		IgCombatUI.i.HideUnitArrows(this);
		IgCombatUI.i.HideUnitStates(this);
		IgCombatUI.i.HideUnitEffectSigns(this);
		IgCombatUI.i.HideUnitActions(this);
		IgCombatUI.i.HideTaskPanel(this);
		IgCombatUI.i.HideCounterPanel(this);
		IgCombatUI.i.HideItemsPanel(this);
		yield return new WaitForEndOfFrame();
		
		// The battle cameras are turned off only after the screen is covered, so no frame shows
		// neither view.
		gameCamera.enabled = false;
		combatCamera.enabled = false;
		
		// UIManager's combat camera entry now serves guiCamera, and rays are cast from guiCamera
		// as well.
		replacedCamera = UIManager.instance.FindCameraSettings(combatCamera);
		if(replacedCamera != null)
		{
			replacedCamera.camera = guiCamera;
		}
		
		UIManager.instance.rayCamera = guiCamera;
		
		// Перенос уведомления на другую камеру
		var nT = IgCombatUI.i.Notification.transform;
		
		notificationNormalPosition = nT.position;
		notificationNormalRotation = nT.rotation;
		nT.position =  notificationLocator.transform.position;
		nT.rotation = notificationLocator.transform.rotation;
		IgCombatUI.i.Notification.Disable(this);
		
		// Перенос shareDialog'a
        var sT = IgShareDialog.instance.gameObject.transform;
        
        shareNormalPosition = sT.position;
        shareNormalRotation = sT.rotation;        
        // The share dialog is placed 10 units in front of guiCamera, facing the same way, so that
        // camera shows it.
        sT.position = guiCamera.gameObject.transform.position + guiCamera.gameObject.transform.forward * 10;
        sT.rotation = guiCamera.gameObject.transform.rotation;

		backPanel.SetDuration(1.0f);
		backPanel.BringInImmediate();
		blackout.Dismiss();
		
        Vector3 targetPos;
        Quaternion targetRot;
        
        // Angle 0 gives the default camera pose beside the unit.
        CalculateUnitCameraLocator(currentUnit, 0, out targetPos, out targetRot);
		
		FlyParams bgn;
		FlyParams end;
		
		// Flies from the game camera's pose and FOV to the locator pose and the saved scene FOV.
		// This call also leaves characterCamera at the start pose.
		CalculateCameraFlyParameters(
			gameCamera.gameObject.transform.position, targetPos,
			gameCamera.transform.rotation, targetRot,
			gameCamera.fieldOfView, 
			characterCameraFOV, out bgn, out end
		);
		
		// The fly lasts as long as the blackout's "Dismiss Forward" transition, or 0.5 s if that
		// transition is missing. This local hides the public field of the same name.
		var trans = blackout.Transitions.Find("Dismiss Forward");
		var fly_in_camera_time = trans != null? trans.Duration(): 0.5f;
		
		//! fade light
		StartCoroutine(SmoothChangeLightFactor(fly_in_camera_time, 0));
		
		var fly_time = 0.0f;
		
		// t is the share of time elapsed before each step. With a 0.5 s flight and 0.2 s frames,
		// the steps are t = 0, 0.4 and 0.8, after which the loop exits and the step at 1 snaps to
		// the exact end pose.
		while(fly_time < fly_in_camera_time)
		{
			yield return new WaitForEndOfFrame();
			
			CameraFlyStep(fly_time / fly_in_camera_time, bgn, end);
			
			fly_time += Time.deltaTime;
		}
		CameraFlyStep(1, bgn, end);
		
		while(blackout.IsTransitioning)
		{
			yield return new WaitForEndOfFrame();
		}
		
		// A dead unit is shown through its contour model, turned on only once the camera has
		// arrived.
		if(currentUnit.dead)
		{
			UpdateModel(currentUnit, true);
		}
		
		PlayCurentUnitSpecialIdle();
		
		guiCamera.enabled = true;	
		backUnScale.enabled = true;
		backButtonPanel.BringIn();
		changeListPanel.BringIn();
		arcPanel.BringIn();
				
		// Allies get the team list; any other unit gets the enemy list and the UNIT button type.
		if(currentUnit.originalSide == IgUnit.Side.Team1 && IgDatabase.IsUnitAlly(currentUnit.statId))
		{
			infoArc.Show(currentUnit, true, IgInfoArc.GUImenu.INFO);
			ChangeListToTeam(false);
		}
		else
		{
			infoArc.Show(currentUnit, true, IgInfoArc.GUImenu.INFO, IgUnitInfo.InfoButtonType.UNIT);
			ChangeListToEnemies(false);
		}
		
		Util.SetActiveRecursivelySafe(centerDropElement.gameObject, true);

		if(IgMainMenu_Logic_MoneyGemsPanel.isInstantiated)
			IgMainMenu_Logic_MoneyGemsPanel.instance.StandartShow();
		
		SetupMoneyGemsPanel();
		ShowButtonPanels(true);
		
		IgDialogUI.i.ReplaceCamera(guiCamera, 5);
		RalreVoDialog.i.ReplaceCamera(guiCamera, 5);
		IgCombatUI.i.Notification.Enable(this);
		
		// Sea animators stay stopped while the view is open; HideInfoImpl calls PlayAll.
		IgSeaAnimatorChecker.StopAll();
		
		UIManager.instance.UnlockInput();
		// Until this point HideInfo can still interrupt, because it rejects only INACTIVE and
		// DISMISS.
		state = State.ACTIVE;
	}

    /// <summary>
    /// Skips registered lights that are destroyed (Unity's bool check), that do not light
    /// CharacterLayer, or that already light the interface layer. The rest gain the interface bit,
    /// for example mask 256 becomes 131328. Only these changed lights are returned, so the restore
    /// removes the bit from no light that had it before.
    /// </summary>
    List<Light> SetupCharacterLights() 
    {
        var changedLights = new List<Light>();

        foreach (var i in IgCharacterLightRegistrator.characterLights)
            // проверка на уничтоженный объект, он не равен просто null
            if (!i || !i.gameObject || (i.cullingMask & (1 << CharacterLayer)) == 0)
                continue;
            else if ((i.cullingMask & (1 << CharacterSceneInterfaceLayer)) != 0)
                continue;
            else
            {
                i.cullingMask |= (1 << CharacterSceneInterfaceLayer);

                changedLights.Add(i);
            }

        return changedLights;
    }

    /// <summary>
    /// Routes the shop close actions and the coin and gem buttons back into this view. HideInfoImpl
    /// clears the same four hooks.
    /// </summary>
    void SetupMoneyGemsPanel()
    {
        if (!IgMainMenu_Logic_MoneyGemsPanel.isInstantiated)
            return;

        IgMoneyShop.i.onClose = MoneyShopBack;
        IgExchangeUI.i.onClose = MoneyShopBack;

        IgMainMenu_Logic_MoneyGemsPanel.instance.onCoinsShopClick = ToCoinsShop;
        IgMainMenu_Logic_MoneyGemsPanel.instance.onGemsShopClick = ToGemsShop;
    }

    void RestoreCharacterLights(List<Light> changedLights) 
    {
        foreach (var i in changedLights)
        {
            // check if isn't destroyed object
            if (!i)
                continue;
            
            // Clears only the interface bit and leaves the rest of the mask unchanged.
            i.cullingMask &= ~(1 << CharacterSceneInterfaceLayer);
        }
    }
	
	private void OnHideInfo()
	{
		HideInfo();
	}
	
	public void HideInfo()
	{
		// Ignores calls while already hidden or already hiding, but can cut a bring-in short.
		if(state == State.INACTIVE || state == State.DISMISS)
			return;
		
		StopAllCoroutines();
		this.StartExtendedCoroutine(HideInfoImpl());
	}
	
	// request to hide information about unit
	IEnumerator HideInfoImpl()
	{
		// The order matters. The UI is taken down and saved poses are written back first. The game
		// camera is then placed on the unit, so its transform becomes the fly-out target. The
		// battle cameras and UI are swapped back only while the blackout covers the screen.
		UIManager.instance.LockInput();
		
		state = State.DISMISS;
		
		// Hides the contour model of a dead unit before the camera leaves.
		if(currentUnit.dead)
		{
			UpdateModel(currentUnit, false);
		}
		
		backButtonPanel.Dismiss();
		ShowTeamList(false);
		
		infoArc.Hide(false);
		
		Util.SetActiveRecursivelySafe(centerDropElement.gameObject, false);
		
		arcPanel.Dismiss();
		
		if(IgMainMenu_Logic_MoneyGemsPanel.isInstantiated)
		{
			IgMainMenu_Logic_MoneyGemsPanel.instance.StandartHide();

            IgMoneyShop.i.onClose = null;
            IgExchangeUI.i.onClose = null;

            IgMainMenu_Logic_MoneyGemsPanel.instance.onCoinsShopClick = null;
            IgMainMenu_Logic_MoneyGemsPanel.instance.onGemsShopClick = null;
		}
		ShowButtonPanels(false);
		
		// Восстановление уведомления
		IgCombatUI.i.Notification.transform.position = notificationNormalPosition;
		IgCombatUI.i.Notification.transform.rotation = notificationNormalRotation;
		IgCombatUI.i.Notification.Disable(this);
		
		// Перенос shareDialog'a
		IgShareDialog.instance.gameObject.transform.position = shareNormalPosition;
		IgShareDialog.instance.gameObject.transform.rotation = shareNormalRotation;

		
		if(currentUnit != null && currentUnit.alive)
			IgCombatUI.instance.SelectUnit(currentUnit);
				
		if(currentUnit != null)
		{
			// The camera thread runs once and is processed immediately, which fixes the game
			// camera's pose before the fly parameters are computed.
			yield return IgCamera.i.StopThreads().AddThread( new IgCameraLookAt(currentUnit, 0) );
			IgCamera.i.ProcessCamera(0, true);
			IgCamera.i.StopThreads();
		}
		
		// Re-applies the aim saved when this unit was shown.
		if(currentUnitaimTarget.HasValue && currentUnit.alive)
		{
			currentUnit.Aim(currentUnitaimTarget.Value, currentUnit.parms.primary);	
		}
		
		// Balances the registration made when this unit became current.
		currentUnit.animator.disableSpecialIdle -= this;
		
		FlyParams bgn;
		FlyParams end;
		
		// The reverse flight goes from the character camera's current pose and FOV to the game
		// camera's.
		CalculateCameraFlyParameters(
			characterCamera.gameObject.transform.position, gameCamera.gameObject.transform.position,
			characterCamera.transform.rotation, gameCamera.gameObject.transform.rotation,
			characterCamera.fieldOfView, 
			gameCamera.fieldOfView, out bgn, out end
		);
		
		blackout.BringIn();
		
		// The flight is timed by the blackout's "Bring In Forward" transition, falling back to 0.5
		// s.
		var trans = blackout.Transitions.Find("Bring In Forward");
		var fly_out_camera_time = trans != null? trans.Duration(): 0.5f;
		
		//! restore light back
		StartCoroutine(SmoothChangeLightFactor(fly_out_camera_time, 1));
		
		var fly_time = 0.0f;
		
		while(fly_time < fly_out_camera_time)
		{
			yield return new WaitForEndOfFrame();
			
			CameraFlyStep(fly_time / fly_out_camera_time, bgn, end);
			
			fly_time += Time.deltaTime;
		}
		CameraFlyStep(1, bgn, end);
		
		while(blackout.IsTransitioning)
		{
			yield return new WaitForEndOfFrame();
		}
		
		backPanel.DismissImmediate();
		
		guiCamera.enabled = false;
		
		backUnScale.enabled = false;
				
		// Dialogs go back to the combat camera before it is re-enabled.
		IgDialogUI.i.ReplaceCamera(IgCombatUI.i.camera, 0.2f);
		RalreVoDialog.i.ReplaceCamera(IgCombatUI.i.camera, 0.2f);
		
		gameCamera.enabled = true;
		combatCamera.enabled = true;
		
		// Points the shared UIManager entry back at the combat camera and forgets it.
		if(replacedCamera != null)
		{
			replacedCamera.camera = combatCamera;
			replacedCamera = null;
		}
		
		UIManager.instance.rayCamera = combatCamera;
		
		IgCombatUI.instance.ShowMainPanel(this);
		IgCombatUI.instance.ShowUnitActions(this);
		IgCombatUI.instance.ShowUnitHUD(this);
		
		IgCombatUI.i.ShowTaskPanel(this);
		IgCombatUI.i.ShowCounterPanel(this);
		IgCombatUI.i.ShowItemsPanel(this);
		
		IgCombatUI.i.ShowDebugOptions(true, this);
		IgCombatUI.i.DefeatBox.UnlockPanel(this);
		 
		// Lights get the interface bit again while the unit still sits on that layer, so it stays
		// lit through the fade until HideUnitInInterface moves it back. The lights are restored
		// after that.
		var lights = SetupCharacterLights();
        Util.SetActiveSafe(c_light.gameObject, false);
		
		blackout.Dismiss();
		while(blackout.IsTransitioning)
		{
			yield return null;
		}
		
		// The notification UI goes back to the combat camera's render camera and layer.
		SetRenderCamera(IgNotificationUI.i.gameObject, combatCamera);
		SetLayerRecursively(IgNotificationUI.i.gameObject, combatCamera.gameObject.layer);
		
		if(currentUnit.alive)
			HideUnitInInterface(currentUnit);
		
		RestoreCharacterLights(lights);
		
		characterCamera.enabled = false;
		
		backCamera.enabled = false;		
		
		// Hands the game camera back to the player.
		IgCamera.i.StopThreads().AddThread( new IgCameraUserControl() );
		
		IgInput.instance.Enable(this);
		
		IgCombatUI.i.Notification.Enable(this);
		IgSeaAnimatorChecker.PlayAll();
		
		IgUnit.pauseAimUpdate -= this;
		
		// State becomes INACTIVE before input is unlocked, so a new ShowInfo is possible as soon
		// as input returns.
		state = State.INACTIVE;
		
		UIManager.instance.UnlockInput();
	}
	
	/// <summary>
	/// Set by ShowInfo and replaced by ChangeActiveUnit; every step of the view reads it.
	/// </summary>
	IgUnit currentUnit;
	/// <summary>
	/// Aim target of the current unit, saved when it is stopped so that it can be re-applied later.
	/// </summary>
	Vector3? currentUnitaimTarget;
	/// <summary>
	/// Snapshots taken at show time; teamIndex and enemiesIndex index into these arrays.
	/// </summary>
	IgUnit[] enemies;
	IgUnit[] team;
	State state = State.INACTIVE;
	
	/// <summary>
	/// Only living non-boss units get a special idle, and only when one is not already playing.
	/// </summary>
	void PlayCurentUnitSpecialIdle()
	{
		if(currentUnit.alive && !currentUnit.isBoss)
		{
			if(!currentUnit.animator.IsPlayingSpecialIdle())
				currentUnit.animator.PlayRandomSpecialIdle();
		}
	}
	
	/// <summary>
	/// Turns both poses into cylinder coordinates around the unit: h is the height offset, a is the
	/// angle in the XZ plane from Atan2(z, x), and r is the horizontal distance. It also records
	/// where the unit's position falls on screen from each pose. characterCamera serves as a
	/// scratch camera, first at the end pose and then at the begin pose, and is left at the begin
	/// pose.
	/// </summary>
	void CalculateCameraFlyParameters(Vector3 bp, Vector3 ep,
		Quaternion bq, Quaternion eq,
	 	float bfov, float efov,
		out FlyParams flyBgn, out FlyParams flyEnd
	)
	{
		var v = ep - currentUnit.position;
		characterCamera.transform.position = ep;
		characterCamera.transform.rotation = eq;
		characterCamera.fieldOfView = efov;
		
		flyEnd = new FlyParams 
		{ 		
			fov = efov,
			position = ep, 
			rotation = eq, 
			h = v.y, 
			a = IgMath.AngleNormalizeRad(Mathf.Atan2(v.z, v.x)), 
			r = v.To2D().magnitude, 
			scrnPt =  (Vector2)characterCamera.WorldToScreenPoint(currentUnit.transform.position)
		};
		
		v = bp - currentUnit.position;
		characterCamera.transform.position = bp;
		characterCamera.transform.rotation = bq;
		characterCamera.fieldOfView = bfov;
		
		flyBgn = new FlyParams 
		{ 
			fov = bfov,
			position = bp, 
			rotation = bq, 
			h = v.y, 
			a = IgMath.AngleNormalizeRad( Mathf.Atan2(v.z, v.x) ), 
			r = v.To2D().magnitude, 
			scrnPt = (Vector2)characterCamera.WorldToScreenPoint(currentUnit.transform.position)
		};
		
		// The end angle is rebuilt as the begin angle plus the normalised difference, so the lerp
		// in CameraFlyStep sweeps through that difference rather than the raw one.
		var da = IgMath.AngleNormalizeRad( flyEnd.a - flyBgn.a );
		flyEnd.a = flyBgn.a + da; // ugly lerp
	}
	
	/// <summary>
	/// Lerps FOV, angle, radius, height and screen point, then places the camera on the cylinder
	/// around the unit. At t = 0.5, with r going from 10 to 8 and h from 4 to 1.25, the camera is 9
	/// out and 2.625 up.
	/// </summary>
	void CameraFlyStep(float t, FlyParams flyBgn, FlyParams flyEnd)
	{
		t = Mathf.Clamp01(t);
		var fov = Mathf.Lerp(flyBgn.fov, flyEnd.fov, t);
		float a = Mathf.Lerp(flyBgn.a, flyEnd.a, t);
		var r = Mathf.Lerp(flyBgn.r, flyEnd.r, t);
		var h = Mathf.Lerp(flyBgn.h, flyEnd.h, t);
		var scrnPt = Vector2.Lerp(flyBgn.scrnPt, flyEnd.scrnPt, t);
		
        var currentOffset = new Vector3( Mathf.Cos(a) * r, h, Mathf.Sin(a) * r );

        var center = currentUnit.transform.position;
		
        characterCamera.transform.position = center + currentOffset;
        characterCamera.fieldOfView = fov;

        var toCenter = -currentOffset;
        toCenter.Normalize();
        
        // Rotation is slerped, then roll is set separately with LerpAngle so that z goes the short
        // way between the two roll values.
        characterCamera.transform.rotation = Quaternion.Slerp(flyBgn.rotation, flyEnd.rotation, t);
        
        var e = characterCamera.transform.eulerAngles;
        e.z = Mathf.LerpAngle(flyBgn.rotation.eulerAngles.z, flyEnd.rotation.eulerAngles.z, t);
        characterCamera.transform.eulerAngles = e;
        
        // Rotates the camera so the ray through the interpolated screen point points at the unit,
        // which keeps the unit at that screen position throughout the flight.
        var ray = characterCamera.ScreenPointToRay(new Vector3(scrnPt.x, scrnPt.y, 0));
        
        var rot = Quaternion.FromToRotation(ray.direction, toCenter);
        
        characterCamera.transform.rotation = rot * characterCamera.transform.rotation;
		
	}

    /// <summary>
    /// angle is in radians. The anchor branch turns the body's rotation by -angle about Y in
    /// degrees, so 0.2 gives about -11.46°. The fallback takes alpha = -yaw in radians + angle;
    /// with yaw 90° and cameraDelta (0, 1.25, 8), the offset is (8, 1.25, 0).
    /// </summary>
    void CalculateUnitCameraLocator(IgUnit unit, float angle, out Vector3 targetPos, out Quaternion targetRot)
    {
        //! try use anchor
        Transform infoAnchor = unit.GetAnchorTransform(IgUnitResources.Anchor.UnitInfo);
        
        if(infoAnchor != null)
        {
            //char pos anchor
            Vector3 posAnchor = unit.resources.bodyResources.transform.position;
                
            //char rot anchor
            Quaternion rotAnchor = unit.resources.bodyResources.transform.rotation
                 * Quaternion.Euler(0, -180 * angle / Mathf.PI, 0);
            
            targetPos = rotAnchor * infoAnchor.localPosition + posAnchor;
            targetRot = rotAnchor * infoAnchor.localRotation;
        }
        else
        {
            var alpha = - Mathf.PI * unit.gameObject.transform.eulerAngles.y / 180 + angle;

	        targetPos = unit.transform.position + 
            		new Vector3(Mathf.Cos(alpha) * cameraDelta.x - Mathf.Sin(alpha) * cameraDelta.z,
                        cameraDelta.y,
                        Mathf.Sin(alpha) * cameraDelta.x + Mathf.Cos(alpha) * cameraDelta.z);
						
	        // Rotates the direction (-cos α, 0, sin α) onto world +X.
	        targetRot = Quaternion.FromToRotation(new Vector3(-Mathf.Cos(alpha),0,Mathf.Sin(alpha)),new Vector3(1,0,0));
        }
    }

    /// <summary>
    /// Called just before the character camera is enabled, so the switch between cameras shows no
    /// jump.
    /// </summary>
    void CopyGameCameraToCharacterCamera()
    {
        characterCamera.transform.position = gameCamera.transform.position;
        characterCamera.transform.rotation = gameCamera.transform.rotation;
        characterCamera.fieldOfView = gameCamera.fieldOfView;
    }
	
	/// <summary>
	/// Sets layer l on every GameObject that IgUtils.ForeachRecursively visits from obj.
	/// </summary>
	private static void SetLayerRecursively(GameObject obj, int l)
	{
		IgUtils.ForeachRecursively(obj, 
			delegate(GameObject o)
			{ 
				o.layer = l;
			}
		);
	}
	
	private void SetRenderCamera(GameObject obj, Camera cam)
	{
		RalreVoManager.SetRenderCamera(obj, cam);
	}
	
	/// <summary>
	/// The last icon chosen in each list. A list switch reopens the unit at that index.
	/// </summary>
	int teamIndex;
	int enemiesIndex;
		
	void IconTeamClick(string id, int index)
	{
		IconTeamClick(id, index, true);
	}
	
	/// <summary>
	/// check is true for real icon clicks, which ignore the unit already shown. List switches pass
	/// false to force the unit to be shown again.
	/// </summary>
	void IconTeamClick(string id, int index, bool check)
	{
		if(check && team[index] == currentUnit)
		{
			return;
		}
		
		teamIndex = index;
		SetTeamTap();
		
		teamListPanel.BringIn();
		
		// The arc is shown after the switch, so it receives the new currentUnit.
		ChangeActiveUnit(currentUnit, team[index]);
		
		infoArc.Show(currentUnit, true, IgInfoArc.GUImenu.INFO);
	}
	
	void SetTeamTap()
	{
		teamList.SetTapIcon(teamIndex);
	}
	
	void IconEnemiesClick(string id, int index)
	{
		IconEnemiesClick(id, index, true);
	}
	
	/// <summary>
	/// The enemy version of the icon click, which also shows the arc with the UNIT button type.
	/// </summary>
	void IconEnemiesClick(string id, int index, bool check)
	{
		if(check && enemies[index] == currentUnit)
		{
			return;
		}
		
		enemiesIndex = index;
		enemiesListPanel.BringIn();
		
		SetEnimiesTap();
		
		ChangeActiveUnit(currentUnit, enemies[index]);
		
		infoArc.Show(currentUnit, true, IgInfoArc.GUImenu.INFO, IgUnitInfo.InfoButtonType.UNIT);
	}
	
	void SetEnimiesTap()
	{
		enemiesList.SetTapIcon(enemiesIndex);
	}
	
	/// <summary>
	/// Body and every skill effect move to the interface layer after the callback fires.
	/// </summary>
	void ShowUnitInInterface(IgUnit u)
	{
		if(OnShowUnitInInterface != null) OnShowUnitInInterface(true, u);
		SetLayerRecursively(u.body, CharacterSceneInterfaceLayer);
		foreach(var i in u.GetSkillFX())
			SetLayerRecursively(i, CharacterSceneInterfaceLayer);
	}
	
	void HideUnitInInterface(IgUnit u)
	{
		SetLayerRecursively(u.body, CharacterLayer);
		foreach(var i in u.GetSkillFX())
			SetLayerRecursively(i, CharacterLayer);
		if(OnShowUnitInInterface != null) OnShowUnitInInterface(false, u);
	}
			
	/// <summary>
	/// The old unit leaves the interface layer if alive, or its contour model is hidden if dead;
	/// the new unit gets the opposite. The old unit's aim is then re-applied and the new unit's aim
	/// is saved and stopped at once. Finally the camera snaps to the new unit at angle 0 without a
	/// flight.
	/// </summary>
	void ChangeActiveUnit(IgUnit oldU, IgUnit newU)
	{
		if(!oldU.dead)
		{
			HideUnitInInterface(oldU);
		}
		else
		{
			UpdateModel(oldU, false);
		}
				
		if(!newU.dead)
		{
			ShowUnitInInterface(newU);
		}
		else
		{
			UpdateModel(newU, true);
		}
		
		currentUnit.animator.disableSpecialIdle -= this;
		
		if(currentUnitaimTarget.HasValue && currentUnit.alive)
		{
			currentUnit.Aim(currentUnitaimTarget.Value, currentUnit.parms.primary);	
		}
		
		currentUnit = newU;
		rotationCount = 0;
		
		currentUnitaimTarget = currentUnit.aimTarget;
		if(currentUnitaimTarget.HasValue)
		{
			currentUnit.StopAimingNow();
		}
		currentUnit.animator.disableSpecialIdle += this;
		
		PlayCurentUnitSpecialIdle();
		
        Vector3 targetPos;
        Quaternion targetRot;
		    
        CalculateUnitCameraLocator(newU, 0, out targetPos, out targetRot);
		
        characterCamera.transform.position = targetPos;
        characterCamera.transform.rotation = targetRot;
	}
	
	void ChangeListToTeam()
	{
		ChangeListToTeam(true);
	}
	
	/// <summary>
	/// notScroll is true for button presses, which are ignored while a list is scrolling;
	/// ShowInfoImpl passes false. When an enemy is shown, this swaps to team[teamIndex]; otherwise
	/// it only brings the team panel in if it is hidden.
	/// </summary>
	void ChangeListToTeam(bool notScroll)
	{
		if(notScroll && RalreVoManager.instance.IsScrollingList())
		{
			return;
		}
		
		changeToEnemiesBtn.Tap = false; 
		changeToTeamBtn.Tap = true;
		
		if(currentUnit.originalSide == IgUnit.Side.Team2)
		{
			enemiesListPanel.Dismiss();
			IconTeamClick(team[teamIndex].statId, teamIndex, false);
		}
		else if(!teamListPanel.gameObject.IsActiveSafe())
		{
			teamListPanel.BringIn();
			teamList.SetTapIcon(teamIndex);
		}
	}
	
	void ChangeListToEnemies()
	{
		ChangeListToEnemies(true);
	}
	
	void ChangeListToEnemies(bool notScroll)
	{
		// With no living enemies the enemy list cannot open.
		if(enemies == null || enemies.Length == 0)
			return;

		if(notScroll && RalreVoManager.instance.IsScrollingList())
		{
			return;
		}
		
		changeToEnemiesBtn.Tap = true; 
		changeToTeamBtn.Tap = false;
		
		if(currentUnit.originalSide == IgUnit.Side.Team1)
		{
			teamListPanel.Dismiss();
			IconEnemiesClick(enemies[enemiesIndex].statId, enemiesIndex, false);
		}
		else if(!enemiesListPanel.gameObject.IsActiveSafe())
		{
			enemiesListPanel.BringIn();
			enemiesList.SetTapIcon(enemiesIndex);
		}
	}
		
	/// <summary>
	/// Turns the camera only while the view is active and UIManager is not blocking input. The
	/// event must be a drag that started on centerDropElement, is not shadowed and has a non-zero
	/// horizontal delta. The delta is negated, so a drag to the right counts one step down.
	/// </summary>
	void CenterInputDelegate(ref POINTER_INFO ptr)
	{
		if(!isActive) return;
		if(!UIManager.IsInstantiated || UIManager.instance.blockInput) return;
		
		if((ptr.evt & POINTER_INFO.INPUT_EVENT.SHADOWED_BY_ANOTHER) != 0)
			return;
		
		if(ptr.pressObject != centerDropElement)
			return;

		if(ptr.evt != POINTER_INFO.INPUT_EVENT.DRAG)
			return;
			
		if(Mathf.Approximately(ptr.inputDelta.x, 0))
			return;
		
		RotateUnitCamera(-ptr.inputDelta.x);
	}

	/// <summary>
	/// Radians per drag step; rotationCount holds the signed number of steps since the last unit
	/// change.
	/// </summary>
	float rotateDeltaAngle = 0.2f;
	int rotationCount = 0;
	
	/// <summary>
	/// Only the sign of delta matters. Three drag events with positive delta give rotationCount 3
	/// and angle 0.6 rad. Stationary units and units without parms or raw data never rotate.
	/// </summary>
	void RotateUnitCamera(float delta)
	{
		if(currentUnit == null || currentUnit.parms == null || currentUnit.parms.raw == null 
			|| currentUnit.isStationary)
		{
			return;
		}

		if(delta > 0)
			rotationCount++;
		else
			rotationCount--;

		delta = rotationCount * rotateDeltaAngle;

        Vector3 targetPos;
        Quaternion targetRot;
        
        CalculateUnitCameraLocator(currentUnit, delta, out targetPos, out targetRot);
		
        characterCamera.transform.position = targetPos;
        characterCamera.transform.rotation = targetRot;
	}
	
	/// <summary>
	/// Undoes ToShop. It shows the arc again with the UNIT button type whatever the unit's side,
	/// and re-wires the shop hooks.
	/// </summary>
	void MoneyShopBack()
	{
		IgNotificationUI.i.Enable(this);
		infoArc.Show(currentUnit, true, IgInfoArc.GUImenu.INFO, IgUnitInfo.InfoButtonType.UNIT);
		Util.SetActiveRecursivelySafe(centerDropElement.gameObject, true);
		arcPanel.BringIn();
		backButtonPanel.BringIn();
		ShowTeamList(true);
		ShowButtonPanels(true);
		characterCamera.enabled = true;
        ShowTutorialParent(true);
		SetupMoneyGemsPanel();
	}
	
	void ToGemsShop()
	{
		ToShop(IgMoneyShop.i.Show);
	}
	
	void ToCoinsShop()
	{
		ToShop(IgExchangeUI.i.Show);
	}
	
	/// <summary>
	/// Does nothing if the items shop is already open, and hands the shop MoneyShopBack as its way
	/// back.
	/// </summary>
	public void ToItemsShop()
	{
		if(IgCombatUI.i.ItemsPanel.shop.isActive)
			return;
            
		ToShop(()=> { IgCombatUI.i.ItemsPanel.shop.StandartShow(null, false, MoneyShopBack, true); });
	}
	
	/// <summary>
	/// Takes down this view's UI and closes whichever currency shop is open before showing the
	/// requested one. The character camera stays off until MoneyShopBack.
	/// </summary>
	void ToShop(Action showAction)
	{
		IgNotificationUI.i.Disable(this);
		infoArc.Hide(false);
		Util.SetActiveRecursivelySafe(centerDropElement.gameObject, false);
		arcPanel.Dismiss();
		backButtonPanel.Dismiss();
		ShowTeamList(false);
		ShowButtonPanels(false);
		if(IgExchangeUI.i.isShow)
		{
			IgExchangeUI.i.Hide(false);
		}
		if(IgMoneyShop.i.isShow)
		{
			IgMoneyShop.i.Hide(false);
		}
		
		showAction();
        ShowTutorialParent(false);
		characterCamera.enabled = false;
	}
	
	/// <summary>
	/// The challenge button appears only when challenges are enabled. Its state callback hides the
	/// unit list while the challenge panel is open.
	/// </summary>
	void ShowButtonPanels(bool show)
	{
		if(show)
		{
			if(IgChestStorageButton.isInstantiated) IgChestStorageButton.i.Show();
			if(IgShopItemButton.isInstantiated) IgShopItemButton.i.StandartShow();
			if(IgChallengePanel.isInstantiated && IgGame.instance.IsChallengesEnabled())
			{
				IgChallengePanel.i.ShowChallengeButton();
				IgChallengePanel.instance.ChangeStateCallBack = ChallengeButtonClick;
			}
		}
		else
		{
			if(IgChestStorageButton.isInstantiated) IgChestStorageButton.i.Hide();
			if(IgShopItemButton.isInstantiated) IgShopItemButton.i.StandartHide();
			if(IgChallengePanel.isInstantiated)
			{
				IgChallengePanel.instance.ChangeStateCallBack = null;
				IgChallengePanel.i.HideChallengeButton();
				IgChallengePanel.i.HideChallengePanel(true);
			}
		}
	}
	
	void ChallengeButtonClick(IgChallengePanel.StateOther state)
	{
		// The list is visible only when the challenge panel reports HIDE.
		ShowTeamList(state == IgChallengePanel.StateOther.HIDE);
	}
		
	/// <summary>
	/// Shows the list matching the current unit's side, while hiding closes both lists.
	/// </summary>
	void ShowTeamList(bool show)
	{
		if(show)
		{
			if(currentUnit.originalSide == IgUnit.Side.Team1)
				teamListPanel.BringIn();
			else
				enemiesListPanel.BringIn();
			changeListPanel.BringIn();
		}
		else
		{
			teamListPanel.Dismiss();
			enemiesListPanel.Dismiss();
			changeListPanel.Dismiss();
		}
	}
	
	/// <summary>
	/// Contour models for dead units, created lazily and reused across shows by statId.
	/// </summary>
	List<ContourModel> cmodels;
	
	/// <summary>
	/// Cylinder coordinates and screen point of one end of a camera flight;
	/// CalculateCameraFlyParameters builds it and CameraFlyStep reads it.
	/// </summary>
	class FlyParams
	{
		public float h;
		public float a;
		public float r;
		public float fov;
		public Vector2 scrnPt;
		public Vector3 position;
		public Quaternion rotation;
	}
	/// <summary>
	/// A dead-unit model drawn by IgUnitResources.CreateDeadModel with the given layer and shaders.
	/// It starts hidden.
	/// </summary>
	class ContourModel
	{
		public string id;
		GameObject dead_model;
		IgUnit unit;
		
		public void CreateCM(IgUnit un, int layer, Shader replaceShader, Shader shader)
		{
			id = un.statId;
			unit = un;
			
			dead_model = IgUnitResources.CreateDeadModel(unit, layer, replaceShader, shader);
			SetView(false);
		}
		
		/// <summary>
		/// Lookup is by statId only, so the model is rebound to whichever instance is passed.
		/// </summary>
		public void SetUnit(IgUnit un)
		{
			unit = un;
		}
		
		public void SetPosition()
		{
			dead_model.transform.position = unit.gameObject.transform.position;
			dead_model.transform.rotation = unit.gameObject.transform.rotation;
		}
		
		public void SetView(bool state)
		{
			dead_model.SetRenderableRecursively(state);
		}
	}
	
	/// <summary>
	/// Finds the model by statId, creating one on the interface layer if none exists. It then
	/// rebinds the model, snaps it to the unit's transform and turns rendering on or off.
	/// </summary>
	void UpdateModel(IgUnit unit, bool state)
	{
		if(cmodels == null)
		{
			cmodels = new List<ContourModel>();
		}
		ContourModel cm = null;
		
		for(int i=0; i<cmodels.Count; i++)
			if(cmodels[i].id == unit.statId)
			{
				cm = cmodels[i];
				break;
			}
		
		if(cm == null)
		{
			cm = new ContourModel();
			cm.CreateCM(unit, CharacterSceneInterfaceLayer, replaceUnitsShader, deadUnitsShader);
			cmodels.Add(cm);
		}
		
		cm.SetUnit(unit);
		cm.SetPosition();
		cm.SetView(state);
	}
    	
	/// <summary>
	/// Uses scaled game time. Going from 1 to 0 over 0.5 s gives 0.5 at t = 0.25, and the last line
	/// writes the exact target even when frames overshoot.
	/// </summary>
	IEnumerator SmoothChangeLightFactor(float duration, float factor)
	{
		float startFactor = IgGame.i.shadowmap.shadowFactor;

		float startTime = Time.time;

		while(true)
		{
			float t = Time.time - startTime;
			
			if(t >= duration)
				break;

			IgGame.i.shadowmap.shadowFactor = Mathf.Lerp(startFactor, factor, t / duration);
			
			yield return null;
		}
		
		IgGame.i.shadowmap.shadowFactor = factor;
	}
	
	/// <summary>
	/// Forwards to the arc's unit button only when RalreVoManager reports a button click on
	/// centerDropElement and the arc exists.
	/// </summary>
	void CenterClickDelegate(ref POINTER_INFO ptr)
	{
		if(!RalreVoManager.isInstantiated)
			return;
			
		if(RalreVoManager.instance.IsButtonClick(RalreVoManager.sinvokes, ref ptr, centerDropElement))
		{
			if(infoArc == null)
			{
				return;
			}
			infoArc.OnUnitButtonClick();
		}
	}
	
	/// <summary>
	/// INACTIVE → BRINGIN → ACTIVE → DISMISS → INACTIVE; only ShowInfoImpl and HideInfoImpl change
	/// it.
	/// </summary>
	enum State
	{
		INACTIVE,
		BRINGIN,
		ACTIVE,
		DISMISS,
	}
}
