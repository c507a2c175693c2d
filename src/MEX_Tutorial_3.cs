/*
 * Scripts a tutorial mission. OnMissionInit spawns the allied trio and two enemies, then
 * OnMissionStart runs Stage0, Stage1 and Stage2 in order, with dialogs, UI locks and
 * IgTutorialHacks restrictions, before handing control to the player. Later scenes start from game
 * events, not from that sequence: crossing trigger_2 runs Stage3, the last enemy's death runs
 * Stage4, reaching waypoint_final runs Final, the last ally's death ends in defeat, and killing
 * patrol_1 can drop a chest that AboutChest explains. needShowBucketSkillsInfo records whether
 * OnChangeActiveAlly is subscribed, and FinishCheckActiveAlly and OnDeserialized keep the
 * subscription in step with that saved flag.
 */
using System.Collections;
using UnityEngine;
using LORROTEC.FendeTia.Ai.Units;

[SaveGameCoroutineSerialize]
public class MEX_Tutorial_3: IgTutorialScript {
  // 1 skip.
  public int skip; ///< debug only

  // 1 prefabs.
  [SerializeField] IgSpawn spawn_teddy;

  // 2 prefabs.
  [SerializeField] IgSpawn spawn_bucket;
  [SerializeField] IgSpawn spawn_cactus;

  // 3 prefab.
  [SerializeField] IgSpawn spawn_sunny;

  // 4 prefab.
  // without prefabs.

  // 5 prefab.
  [SerializeField] IgSpawn spawn_rose;

  // Locators
  [Serialize] [SerializeField] string lootChest = "chest_green";
  [SerializeField] IgSpawn spawn_patrol_1;
  [SerializeField] IgSpawn spawn_guard_1;
  [SerializeField] Transform waypoint_0_teddy;
  [SerializeField] Transform waypoint_0_cactus;
  [SerializeField] public IgCellTrigger trigger_1;
  [SerializeField] public IgCellTrigger trigger_2;
  [SerializeField] IgWaypoint waypoint_final;
  [SerializeField] Animation car_appear;

  // Troupe.
  [Serialize] IgUnit bucket;
  [Serialize] IgUnit cactus;
  [Serialize] IgUnit teddy;
  [Serialize] IgUnit patrol_1;
  [Serialize] IgUnit guard_1;
  //Boolean need for finish script that waiting event OnChangeActiveAlly.
  [Serialize] bool needShowBucketSkillsInfo;

  /// <summary>
  /// The same object is passed when hiding and when showing the notifications and main panel, which
  /// pairs those calls. Unlike the fields around it, it has no [Serialize] attribute.
  /// </summary>
  object disabler = new object();

  // Хранит исходные значения.
  [Serialize] IgTutorialHacks storeTutorialHacks = new IgTutorialHacks();

  // Выполняется при старте миссии
  public override IEnumerator OnMissionInit() {
    // Blocking lose/win conditions of mission stat.
    IgSingletonMonoBehaviour<IgGame>.i.blockStatistics += this;

    // On a replay of a completed mission the chest is dropped, and patrol_1 then falls through to
    // the money branch of the Death handler.
    if (IgSingletonClassic<IgPlayerProfile>.i.IsMissionComplete(IgSingletonMonoBehaviour<IgGame>.i.missionParams.mission.ident)) {
      lootChest = null;
    }

    teddy = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_teddy);
    bucket = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_bucket);
    cactus = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_cactus);
    patrol_1 = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_patrol_1);
    guard_1 = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_guard_1);
    missionStartCameraTask = new IgCameraLookAt(bucket, 0) & new IgCameraZoom(1);
    return null;
  }

  // Выполняется при старте боя (после всех анимаций).
  public override IEnumerator OnMissionStart() {
    IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);
    // Если это перезапуск миссии ломающей 1-ю страницу туториала.
    if (!IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackGeneralCompleted(IgDatabase.MissionPack.Ident.TUTOR)) {
      EnableSkipButton();
    }
    // Блокирем показ всех элментов UI.
    IgSingletonMonoBehaviour<IgCombatUI>.instance.Notification.Disable(this.disabler);
    IgTutorialHacks.SetAll();  

    IgSingletonMonoBehaviour<IgCombatUI>.i.HideMainPanel(this.disabler);

    // skip-- compares before it decrements. With skip = 1, Stage0 is skipped and skip drops to 0,
    // so Stage1 and Stage2 run in full. With skip = 3, Stage2 is also skipped and jumps to Final.
    yield return Stage0(skip-- > 0);

    // Combat starts only after Stage0's walk and dialogs, so Stage1 runs with combat already live.
    StartCombat();
    yield return Stage1(skip-- > 0);

    yield return Stage2(skip-- > 0);

    // The flag and the subscription are set together. FinishCheckActiveAlly clears both, and
    // OnDeserialized re-adds the handler from the saved flag.
    needShowBucketSkillsInfo = true;
    IgSingletonMonoBehaviour<IgCombat>.i.ChangeActiveAllyEvent += this.OnChangeActiveAlly;
    // Looks at the active ally, then hands the camera to the player.
    IgCamera.Script(new IgCameraLookAt(IgSingletonMonoBehaviour<IgCombat>.i.activeAlly, 1), new IgCameraUserControl());
  }

  /// <summary>
  /// Start of mission.
  /// </summary>
  IEnumerator Stage0(bool _skip) {
    // When skipped, the walks still run with the skip flag passed through, and the zoom uses a
    // duration of 0 instead of 1.
    if (!_skip)
    {
      yield return TutorialDialog(IgMissionScript.bucketDlg, IgLocTag.DLG_TUTORIAL3_1);
    }

    IgMissionScript.UnitWalk(teddy, waypoint_0_teddy.position, _skip);

    yield return IgMissionScript.Wait(0.5f);

    IgMissionScript.UnitWalk(cactus, waypoint_0_cactus.position, _skip);
    IgMissionScript.CameraEx(new IgCameraZoom(0.6f, _skip? 0: 1));

    // Waits until movement settles, so the dialogs below play after teddy and cactus have arrived.
    yield return IgMissionScript.WaitForIdle();

    if (!_skip) {
      yield return TutorialDialog(IgMissionScript.teddyDlg, IgLocTag.DLG_TUTORIAL3_2);
      yield return TutorialDialog(IgMissionScript.cactusDlg, IgLocTag.DLG_TUTORIAL3_3);
      yield return TutorialDialog(IgMissionScript.bucketDlg, IgLocTag.DLG_TUTORIAL3_4);
    }
  }

  IEnumerator Stage1(bool _skip) {
    if (!_skip) {
      yield return Wait(1);

      // Даем игроку возможность играть.
      IgSingletonMonoBehaviour<IgCombatUI>.i.ShowMainPanel(this.disabler);

      yield return TutorialDialogWithContinue(IgMissionScript.bucketDlg, IgLocTag.DLG_TUTORIAL3_10);

      ShowTask(IgLocTag.TASK_TUTORIAL3_1);

      IgSingletonClassic<IgPlayerProfile>.i.SetHint(IgPlayerProfile.TutorialHint.UNBLOCKED_SKILL_INFO);

      yield return IgMissionScript.Wait(0.5f);

      yield return TutorialDialog(IgMissionScript.bucketDlg, IgLocTag.DLG_TUTORIAL3_10A);
    }
    // Runs whether or not the stage was skipped. It resets the restrictions set in OnMissionStart
    // but leaves loot blocked. AboutChest calls ResetAll again while the chest waits to be
    // collected and repeats this pair afterwards.
    IgTutorialHacks.ResetAll();
    IgTutorialHacks.blockLoot = true;
  }

  /// <summary>
  /// A played Stage2 does nothing. A skipped Stage2 goes straight to the victory scene with teddy
  /// as the unit.
  /// </summary>
  IEnumerator Stage2(bool _skip) {
    if (_skip)
      yield return Final(teddy);
  }

  /// <summary>
  /// Started by crossing trigger_2. A surviving ally speaks, the camera flies to guard_1, and a
  /// line chosen by who is alive plays before the camera is restored.
  /// </summary>
  IEnumerator Stage3() {
    using (new IgMissionScript.Cutscene(false)) {
      yield return WaitForIdle();

      // The speaker is bucket if alive, otherwise teddy if alive, otherwise cactus.
      yield return TutorialDialogWithContinue(this.bucket.alive? IgMissionScript.bucketDlg: (this.teddy.alive? IgMissionScript.teddyDlg: IgMissionScript.cactusDlg),
        IgLocTag.DLG_TUTORIAL3_12
      );

      // The camera state is saved here and restored through IgCameraChangeState at the end, after
      // the look-at thread is stopped.
      IgCamera.State state = IgSingletonMonoBehaviour<IgCamera>.i.state;
      var thrd = IgMissionScript.CameraEx(new IgCameraLookAt(guard_1, 2) & new IgCameraZoom(0.2f, 2));
      // Bit mask of survivors: bucket 4, teddy 2, cactus 1. Example: bucket dead, teddy and cactus
      // alive gives 0|2|1 = 3, so teddy speaks DLG_TUTORIAL3_13A. A value of 0 matches no case,
      // and no line plays.
      var w = (this.bucket.alive? 4: 0) | (this.teddy.alive? 2: 0) | (this.cactus.alive? 1: 0);
      switch (w) {
        case 4 | 2 | 1:
          yield return TutorialDialog(IgMissionScript.bucketDlg, IgLocTag.DLG_TUTORIAL3_13);
          break;
        case 4 | 0 | 1:
          yield return TutorialDialog(IgMissionScript.bucketDlg, IgLocTag.DLG_TUTORIAL3_13A);
          break;
        case 0 | 2 | 1:
          yield return TutorialDialog(IgMissionScript.teddyDlg, IgLocTag.DLG_TUTORIAL3_13A);
          break;
        case 0 | 0 | 1:
          yield return TutorialDialog(IgMissionScript.cactusDlg, IgLocTag.DLG_TUTORIAL3_13B);
          break;
        case 4 | 2 | 0:
          yield return TutorialDialog(IgMissionScript.bucketDlg, IgLocTag.DLG_TUTORIAL3_13C);
          break;
        case 0 | 2 | 0:
          yield return TutorialDialog(IgMissionScript.teddyDlg, IgLocTag.DLG_TUTORIAL3_13D);
          break;
        case 4 | 0 | 0:
          yield return TutorialDialog(IgMissionScript.bucketDlg, IgLocTag.DLG_TUTORIAL3_13E);
          break;
      }
      thrd.Stop();
      yield return IgMissionScript.CameraEx(new IgCameraChangeState(state));
    }
  }

  /// <summary>
  /// Конец миссии.
  /// </summary>
  IEnumerator Stage4() {
    // Runs after the last enemy dies. It completes the task, activates waypoint_final and shows it
    // with the camera, then looks back at the active ally.
    using (new IgMissionScript.Cutscene(false)) {
      yield return null;
      TaskComplete();
      yield return WaitForIdle();
      this.waypoint_final.Activate();

      // The second argument matches the name of ShowFinalWaypoint.
      ShowTask(IgLocTag.TASK_TUTORIAL3_2, "ShowFinalWaypoint");
      
      yield return IgSingletonMonoBehaviour<IgCamera>.instance.AddThread(
        new IgCameraLookAt(this.waypoint_final, 2) & new IgCameraZoom(0, 2),
        new IgCameraWait(3),
        new IgCameraLookAt(IgSingletonMonoBehaviour<IgCombat>.instance.activeAlly));
    }
  }

  IEnumerator ShowFinalWaypoint() {
    yield return IgMissionScript.LookAtTarget(waypoint_final);
  }


  /// <summary>
  /// Started when patrol_1 dies carrying a chest. Each frame it checks whether IgInput reports
  /// enabled, and it opens its own cutscene only once it does.
  /// </summary>
  IEnumerator AboutChest(IgUnit _victim) {
    // Wait
    while (!IgSingletonMonoBehaviour<IgInput>.i.IsEnabled)
      yield return null;

    // Отключаем игру
    using (var cs = new IgMissionScript.Cutscene(false)) {
      var state = IgSingletonMonoBehaviour<IgCamera>.i.state;
      CameraEx(new IgCameraLookAt(_victim, 0.5f, true) & new IgCameraZoom(0.7f, 0.7f));
      yield return IgMissionScript.Wait(0.7f);
      yield return IgMissionScript.WaitUnitIdle(_victim);

      // The finger prompt is placed at the victim's world position converted to UI space.
      var pref = TutorialPrefab(
        "GuideFinger",
        IgTutorialScript.IntantiatedPrefab.Parent.MainUI,
        "Tutorial_Finger_Tap_single",
        IgSingletonMonoBehaviour<IgCombatUI>.i.WorldToUISpace(_victim.position, 11f)
        );

      IgTutorialHacks.ResetAll();
      // Input is re-enabled inside the cutscene, with the cutscene object passed, so the player
      // can tap the chest. The loop below ends once the victim's loot becomes null.
      IgSingletonMonoBehaviour<IgInput>.instance.Enable(cs);
      while (_victim.loot != null)
        yield return null;
      DestroyTutorialPrefab(pref);

      yield return TutorialDialog(IgMissionScript.bucketDlg, IgLocTag.DLG_TUTORIAL3_0);
  
      yield return CameraEx(new IgCameraChangeState(state));
      IgTutorialHacks.ResetAll();
      IgTutorialHacks.blockLoot = true;
    }
  }

  IEnumerator Defeat() {
    // Unsubscribes the bucket-info handler first, then plays the defeat line and restarts the
    // mission.
    FinishCheckActiveAlly();
    using (new IgMissionScript.Cutscene(false)) {
      yield return TutorialDialog(IgMissionScript.sunnyDlg, IgLocTag.DLG_TUTORIAL3_18);
      yield return IgMissionScript.Wait(1);
      IgSingletonMonoBehaviour<IgGame>.i.RestartMission();
    }
  }

  /// <summary>
  /// Сценка победы в миссии.
  /// </summary>
  IEnumerator Final(IgUnit _unit) {
    // Reached from the waypoint_final trigger and from a skipped Stage2. It unsubscribes the
    // bucket-info handler and stops combat as a victory. If that stop did not succeed, the
    // coroutine exits and the cutscene scope closes.
    FinishCheckActiveAlly();
    using (new IgMissionScript.Cutscene(false)) {
      yield return StopCombat(IgGameState.VICTORY);
      if (!successStopCombat)
        yield break;
      IgCameraThread wait = CameraEx(new IgCameraLookAt(_unit, 1) & new IgCameraZoom(1));
      yield return WaitForIdle();
      yield return wait;

      // Waits on what the unit's use animation returns before the task is completed.
      yield return Wait(_unit.animator.PlayUse());
      TaskComplete();

      // rose and sunny are spawned only here, together with the car animation, for the closing
      // dialogs.
      var rose= IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_rose);
      var sunny = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(spawn_sunny);
      this.car_appear.Play();
      yield return Wait(1);

      yield return TutorialDialog(_unit.statId, IgLocTag.DLG_TUTORIAL3_16);

      yield return CameraEx(new IgCameraLookAt(rose, 2) & new IgCameraZoomFn(new float[] {0, 0.5f}, 2));

      yield return TutorialDialog(IgMissionScript.roseDlg, IgLocTag.DLG_TUTORIAL3_17);
    }
    // Runs after the cutscene scope closes. It re-enables with the same token the notifications
    // disabled in OnMissionStart, then stops the mission. The early exit above skips this.
    IgSingletonMonoBehaviour<IgCombatUI>.instance.Notification.Enable(this.disabler);
    StopMission();
  }

  /// <summary>
  /// При пересечении тригера.
  /// </summary>
  public void OnGameEvent(IgGameEvent.Trigger e) {
    // Only entries count; leaving a trigger is ignored.
    if (!e.enter)
      return;

    if (e.trigger == trigger_2) {
      e.unit.InterruptFollowPath();
      Exec(Stage3());
    }

    // waypoint_final is deactivated before Final runs.
    if (e.trigger == waypoint_final) {
      e.unit.InterruptFollowPath();
      waypoint_final.Deactivate();
      Exec(Final(e.unit));
    }
  }

  /// <summary>
  /// При смерти юнита.
  /// </summary>
  public override void OnGameEvent(IgGameEvent.Death e) {
    // An ally death ends the mission only when it was the last ally. Team2 deaths get loot.
    if (IsLastAllyDied(e.victim))
      DefeatMissionEnd();
    else if (e.victim.side == IgUnit.Side.Team2) {
      // patrol_1 drops the chest while lootChest is set. Every other enemy, and patrol_1 on a
      // replay, drops money that is also added to the mission reward.
      if (e.victim == this.patrol_1 && !string.IsNullOrEmpty(this.lootChest)) {
        e.victim.loot = new IgLootChest(IgSingletonClassic<IgDatabase>.i.GetLootByIndex(this.lootChest));
        IgSingletonMonoBehaviour<IgGame>.i.reward.lootChest = this.lootChest;

        Exec(AboutChest(e.victim));
      }
      else {
        int money = IgSingletonMonoBehaviour<IgGame>.i.LootRandomValue(e.victim.parms.lootBase);
        e.victim.loot = new IgLootMoney(money);
        IgSingletonMonoBehaviour<IgGame>.i.reward.lootMoney += money;
      }
      // Stage4 starts when the last enemy falls and the game state compares at or below VICTORY.
      if (IsLastEnemyDied(e.victim) && IgSingletonMonoBehaviour<IgGame>.i.gameState <= IgGameState.VICTORY)
        Exec(Stage4());
    }
  }

  /// <summary>
  /// Points an arrow at each of three skill buttons in turn: left SecondaryB, right Primary, right
  /// SecondaryA. For each it shows the skill info, waits 0.5 s, then removes the arrow. Unit info
  /// is blocked meanwhile, and the closing FinishCheckActiveAlly makes this a one-time sequence.
  /// </summary>
  IEnumerator BucketSelectedInfo() {
    using (new IgMissionScript.Cutscene(CutsceneMode.WithHUD)) {
      IgTutorialHacks.blockUnitInfo = true;
      var pref = TutorialPrefab(
        "Tutorial_Arrow_Left",
        IgTutorialScript.IntantiatedPrefab.Parent.MainUI,
        "Tutorial_arrow_blinks",
        MakeSkillButtonPointerPosition(true, IgSkill.Type.SecondaryB, Vector3.zero));
      yield return ShowSkillInfo(true, 0, 0);
      yield return Wait(0.5f);
      DestroyTutorialPrefab(pref);

      pref = TutorialPrefab(
        "Tutorial_Arrow_Right",
        IgTutorialScript.IntantiatedPrefab.Parent.MainUI,
        "Tutorial_arrow_blinks",
        MakeSkillButtonPointerPosition(false, IgSkill.Type.Primary, Vector3.zero));
      yield return ShowSkillInfo(false, IgSkill.Type.Primary, 0);
      yield return Wait(0.5f);
      DestroyTutorialPrefab(pref);

      pref = TutorialPrefab(
        "Tutorial_Arrow_Right",
        IgTutorialScript.IntantiatedPrefab.Parent.MainUI,
        "Tutorial_arrow_blinks",
        MakeSkillButtonPointerPosition(false, IgSkill.Type.SecondaryA, Vector3.zero));
      yield return ShowSkillInfo(false, IgSkill.Type.SecondaryA, 0);
      yield return Wait(0.5f);
      DestroyTutorialPrefab(pref);

      FinishCheckActiveAlly();
      IgTutorialHacks.blockUnitInfo = false;
    }
  }

  void OnChangeActiveAlly() {
    // Ignores any active ally other than bucket, and does nothing while the unit info panel is
    // already open.
    if (IgSingletonMonoBehaviour<IgCombat>.i.activeAlly != this.bucket)
    {
      return;
    }
    if (IgSingletonMonoBehaviour<IgCombatUI>.i.IsUnitInfoOpen())
    {
      return;
    }
    Exec(BucketSelectedInfo());
  }

  void FinishCheckActiveAlly() {
    // The flag guard means the handler is removed only once, even though Defeat, Final and
    // BucketSelectedInfo can each call this.
    if (!needShowBucketSkillsInfo)
      return;
    needShowBucketSkillsInfo = false;
    IgSingletonMonoBehaviour<IgCombat>.i.ChangeActiveAllyEvent -= this.OnChangeActiveAlly;
  }

  protected override void OnDeserialized() {
    // After a load, re-adds the handler when the saved flag shows it was subscribed.
    if (needShowBucketSkillsInfo)
      IgSingletonMonoBehaviour<IgCombat>.i.ChangeActiveAllyEvent += this.OnChangeActiveAlly;
    base.OnDeserialized();
  }
}
