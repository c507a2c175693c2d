/*
 * Runs an assault skirmish. OnMissionInit builds the wave spawn list from an asset, and
 * OnMissionStart records the enemies alive at start and shows them before combat. Each Team2 turn
 * launches endless spawning capped at maxEnemyUnits, and every death calls
 * CheckFinalSkirmishAssault to test for the end.
 */
using System.Collections;
using UnityEngine;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using LORROTEC.FendeTia.Ai.Units;

[SaveGameCoroutineSerialize]
public class Mex_SkirMission_01_1 : IgMissionScript {
  /// Имя файла со списком расспавна
  [DoNotSerialize]
  [SerializeField]
  string spawnListAsset;

  /// Точка для размещения врагов в начале зачистки
  [DoNotSerialize]
  [SerializeField]
  GameObject enemiesPoint;

  /// Список врагов для проверки зачистки
  [Serialize]
  IgUnit[] startEnemies;

  /// Максимльное количество одновременно находящихся юнитов
  [DoNotSerialize]
  [SerializeField]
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

    // The predicate accepts a spawn entry only when FindSpawnPlace finds a matching place in
    // spawnPlaces.
    spawnList = new IgSpawnList(spawnListAsset, new IgSpawnList.SpawnInfo(), s => IgSpawnList.FindSpawnPlace(spawnPlaces, s) != null);

    IgSingletonMonoBehaviour<IgCombatUI>.i.ShowCounterPanelSkirmish(this);

    spawnList.SetCurrentWave(1);

    yield break;
  }

  public override IEnumerator OnMissionStart() {
    SetChallengesPanelTask(IgLocTag.TASK_SkirMission_01_1);
    ShowChallengesPanel();
    // Taken before any spawning, so later waves are not in this list. The list feeds
    // AssaultRoundNumber.
    startEnemies = IgUnit.FindAliveUnits(IgUnit.Side.Team2);
    using (new Cutscene(false))
      yield return ShowStartEnemies(enemiesPoint);
    StartCombat();
  }

  public override void OnGameEvent(IgGameEvent.Death e) {
    CheckFinalSkirmishAssault(spawnList);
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
    // Only the Team2 turn spawns. The mission marks itself as pausing the game and passes itself
    // to the spawn coroutine.
    if (side == IgUnit.Side.Team2) {
      IgSingletonMonoBehaviour<IgGame>.i.pauseByMission += this;
      // Запускаем бесконечный спавн
      Exec(spawnList.SpawnFromListInfinity(spawnPlaces, maxEnemyUnits, this, () => spawnList.AssaultRoundNumber(startEnemies)));
    }
  }

  protected override void OnDeserialized() {
    OnDeserializeSkirmish(spawnList);
  }

  public override int NumberEnabledChallenges() { return 2; }

  public override bool CanResurrectByPhoenixAnyAlly() { return false; }

  public override IgStats.MissionMode GetMode() { return IgStats.MissionMode.SkirmishOther; }

}
