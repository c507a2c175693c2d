/*
 * Runs a break-through skirmish in which the player must reach destinationWaypoint while waves
 * spawn. OnMissionInit builds the spawn list with Patrol and Calm defaults and spawns a leader
 * whose start cell is stored. OnMissionStart measures the starting distance to the destination and
 * shows it. Enemies switch from patrolling to hunting when they reach the end of the patrol route,
 * when the leader leaves its cell, or from wave 4 on. The end condition is rechecked on trigger
 * entry, death, turn start and skill use.
 */
using System.Collections;
using UnityEngine;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using LORROTEC.FendeTia.Ai.Units;

[SaveGameCoroutineSerialize]
public class Mex_SkirMission_01_2 : IgMissionScript {

  /// Имя файла со списком расспавна
  [SerializeField]
  [DoNotSerialize]
  string spawnListAsset;

  /// Путевой лист
  [SerializeField]
  IgPatrolRoute patrolRoute;

  /// Точка финиша
  [SerializeField]
  [DoNotSerialize]
  IgWaypoint destinationWaypoint;

  /// Боевая единица босса
  [SerializeField]
  IgSpawn enemyLeaderSpawn;

  /// Синглтон босса
  [Serialize]
  IgUnit enemyLeaderUnit;

  /// Ячейка босса
  [Serialize]
  IgCoord enemyLeaderCell;

  /// Босс сдвинулся с фиксированного положения
  [Serialize]
  bool enemyLeaderMoved;

  /// Триггер конца маршрута патруля
  [SerializeField]
  IgCellTrigger patrolFinishTrigger;

  [Serialize]
  int startDestinationDistance;
  /// Максимальное количество одновременно присутствующих юнитов
  [SerializeField]
  [DoNotSerialize]
  int maxEnemyUnits = 15;

  [Serialize]
  IgSpawnList spawnList = new IgSpawnList();
  [SerializeField]
  IgSpawnList.SpawnPlace[] spawnPlaces = new IgSpawnList.SpawnPlace[0];

  /// <summary>
  /// Выполняется при старте миссии
  /// </summary>
  public override IEnumerator OnMissionInit() {
    IgSpawnList.CheckSpawnPlaces(spawnPlaces);

    var defaultSpawn = new IgSpawnList.SpawnInfo();
    defaultSpawn.behaviour = BehaviourType.Patrol;
    defaultSpawn.perception = PerceptionState.Calm;
    spawnList = new IgSpawnList(spawnListAsset, defaultSpawn, s => IgSpawnList.FindSpawnPlace(spawnPlaces, s) != null);

    IgSingletonMonoBehaviour<IgCombatUI>.i.ShowCounterPanelSkirmish(this);

    spawnList.SetCurrentWave(1);

    enemyLeaderUnit = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(enemyLeaderSpawn);
    // Baseline cell that UnitInCell compares against to detect that the leader has moved.
    enemyLeaderCell = enemyLeaderUnit.coord;

    yield break;
  }

  public override IEnumerator OnMissionStart() {
    SetChallengesPanelTask(IgLocTag.TASK_SkirMission_01_2, "ShowDestination");
    ShowChallengesPanel();
    startDestinationDistance = IgSpawnList.BreakThroughDistance(destinationWaypoint.zone, null);
    destinationWaypoint.Activate();
    using (new Cutscene(false)) {
      yield return Wait(0.5f);
      yield return ShowDestination();
    }
    StartCombat();
  }

  IEnumerator ShowDestination() {
    yield return LookAtTarget(destinationWaypoint);
  }

  /// <summary>
  /// Проверяет пересечение юнитом триггера
  /// </summary>
  public void OnGameEvent(IgGameEvent.Trigger e) {
    // Only units still patrolling that enter the route-end trigger stop and turn into hunters.
    if (e.trigger == this.patrolFinishTrigger && e.enter && e.unit.behaviourType == BehaviourType.Patrol) {
      e.unit.InterruptFollowPath();
      SwitchToHunter(e.unit);
    }
    if (e.trigger == this.destinationWaypoint && e.enter) {
      CheckFinalSkirmishBreakThrough(spawnList, destinationWaypoint);
    }
  }

  public override void OnGameEvent(IgGameEvent.Death e) {
    CheckFinalSkirmishBreakThrough(spawnList, destinationWaypoint);
  }

  public void OnGameEvent(IgGameEvent.StartTurn e) {
    CheckFinalSkirmishBreakThrough(spawnList, destinationWaypoint);
  }

  public void OnGameEvent(IgGameEvent.SkillUse e) {
    CheckFinalSkirmishBreakThrough(spawnList, destinationWaypoint);
  }

  /// <summary>
  /// Проверяет сдвиг босса с базовой ячейки
  /// </summary>
  public void OnGameEvent(IgGameEvent.UnitInCell e) {
    // Any move of the leader off its start cell sets the saved flag and turns every living
    // patrolling enemy into a hunter. The flag also makes later spawns hunters.
    if (e.unit == this.enemyLeaderUnit && e.newCell != enemyLeaderCell) {
      enemyLeaderMoved = true;
      foreach (var u in IgUnit.FindAliveUnits(IgUnit.Side.Team2)) {
        if (u.behaviourType == BehaviourType.Patrol)
          SwitchToHunter(u);
      }
    }
  }


  /// <summary>
  /// Выполняется при начале хода
  /// </summary>
  public override IEnumerator OnTurnStart(int turn, IgUnit.Side side) {
    DoTurn(turn, side);
    StartTurn();
    yield break;
  }

  void DoTurn(int turn, IgUnit.Side side) {
    if (side == IgUnit.Side.Team2) {
      IgSingletonMonoBehaviour<IgGame>.i.pauseByMission += this;
      // The spawn coroutine gets three callbacks. The first gives the round number from the
      // remaining distance. The second turns all living enemies into hunters once the wave reaches
      // 4. The third, per unit, makes the new unit a hunter after the leader moved or from wave 4,
      // and otherwise gives it patrolRoute.
      Exec(spawnList.SpawnFromListInfinity(
        spawnPlaces, maxEnemyUnits, this,
        () => IgSpawnList.BreakThroughRoundNumber(startDestinationDistance, destinationWaypoint.zone, null),
        () => { 
          if (spawnList.GetCurrentWave() >= 4) {
            foreach (var u in IgUnit.FindAliveUnits(IgUnit.Side.Team2)) {
              SwitchToHunter(u);
            }
          }
        },
        u => {
          if (enemyLeaderMoved || spawnList.GetCurrentWave() >= 4) {
            SwitchToHunter(u);
          }
          else {
            u.personalRoute = patrolRoute;
          }
        }
      ));
    }
  }

  /// <summary>
  /// Hunter behaviour is paired with ReadyToFight perception, replacing the Patrol and Calm
  /// defaults.
  /// </summary>
  void SwitchToHunter(IgUnit u) {
    u.behaviourType = BehaviourType.Hunter;
    u.perceptionState = PerceptionState.ReadyToFight;
  }

  protected override void OnDeserialized() {
    OnDeserializeSkirmish(spawnList);
  }

  public override int NumberEnabledChallenges() { return 2; }

  public override bool CanResurrectByPhoenixAnyAlly() { return false; }

  public override IgStats.MissionMode GetMode() { return IgStats.MissionMode.SkirmishOther; }

}
