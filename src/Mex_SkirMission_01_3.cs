/*
 * Runs a head-hunter skirmish. OnMissionInit spawns one target unit per entry of targetSpawns, and
 * OnMissionStart points the targets out with arrows before combat. Each Team2 turn spawns endless
 * waves whose round number comes from the targets, and every death calls
 * CheckFinalSkirmishHeadHunter against the target list.
 */
using System.Collections;
using UnityEngine;
using LORROTEC.FendeTia.Ai.Units;

[SaveGameCoroutineSerialize]
public class Mex_SkirMission_01_3 : IgMissionScript {
  /// Имя файла со списком расспавна
  [DoNotSerialize]
  [SerializeField]
  string spawnListAsset;

  /// Спавнящиеся цели
  [SerializeField]
  IgSpawn[] targetSpawns;

  /// Список общей информации прогресса миссии
  [Serialize]
  IgUnit[] targetUnits;

  /// Максимальное количество одновременно присутствующих юнитов
  [SerializeField]
  [DoNotSerialize]
  int maxEnemyUnits = 15;

  /// Префаб стрелки
  [SerializeField]
  GameObject contourArrowPrefab;

  [Serialize]
  IgSpawnList spawnList = new IgSpawnList();
  [SerializeField]
  IgSpawnList.SpawnPlace[] spawnPlaces = new IgSpawnList.SpawnPlace[0];

  /// <summary>
  /// Выполняется при старте миссии
  /// </summary>
  public override IEnumerator OnMissionInit() {
    IgSpawnList.CheckSpawnPlaces(spawnPlaces);

    spawnList = new IgSpawnList(spawnListAsset, new IgSpawnList.SpawnInfo(), s => IgSpawnList.FindSpawnPlace(spawnPlaces, s) != null);

    IgSingletonMonoBehaviour<IgCombatUI>.i.ShowCounterPanelSkirmish(this);

    spawnList.SetCurrentWave(1);

    // targetUnits[i] is spawned from targetSpawns[i], so both arrays keep the same order and
    // length. An empty targetSpawns gives an empty array.
    targetUnits = new IgUnit[targetSpawns.Length];
    for (int i = 0; i < targetSpawns.Length; i++) {
      targetUnits[i] = IgSingletonMonoBehaviour<IgCombat>.i.SpawnUnit(targetSpawns[i]);
    }

    yield break;
  }

  public override IEnumerator OnMissionStart() {
    // The second argument matches the name of ShowAliveTargets.
    SetChallengesPanelTask(IgLocTag.TASK_SkirMission_01_3, "ShowAliveTargets");
    ShowChallengesPanel();
    using (new Cutscene(false)) {
      yield return Wait(0.5f);
      yield return ShowAliveTargets();
    }
    StartCombat();
  }

  IEnumerator ShowAliveTargets() {
    return ShowTargetUnits(targetUnits, contourArrowPrefab, 3.0f, 1.0f, 0.0f);
  }

  public override void OnGameEvent(IgGameEvent.Death e) {
    CheckFinalSkirmishHeadHunter(spawnList, targetUnits);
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
      // Only the Team2 turn spawns. The round number is recomputed from targetUnits through
      // HeadHunterRoundNumber.
      IgSingletonMonoBehaviour<IgGame>.i.pauseByMission += this;
      Exec(spawnList.SpawnFromListInfinity(spawnPlaces, maxEnemyUnits, this, () => IgSpawnList.HeadHunterRoundNumber(targetUnits)));
    }
  }

  protected override void OnDeserialized() {
    OnDeserializeSkirmish(spawnList);
  }

  public override int NumberEnabledChallenges() { return 2; }

  public override bool CanResurrectByPhoenixAnyAlly() { return false; }

  public override IgStats.MissionMode GetMode() { return IgStats.MissionMode.SkirmishOther; }

}
